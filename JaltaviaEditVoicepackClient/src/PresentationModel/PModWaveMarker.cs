/*
 * Presents one data-model wave marker to the UI. Name and Position read through to the marker, and
 * their setters record an undo entry before writing. Changes on the marker come back through the
 * weak event manager and are re-raised as this object's PropertyChanged. IsSelected and
 * MarkerBrush are view-only state kept here. When Position changes, the visual parent passed in is
 * walked upward to find the modification and voice the marker belongs to.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	public class PModWaveMarker : INotifyPropertyChanged, IWeakEventListener, IHasVisualParent, IWrapDataModelObject<WaveMarker>
	{
		private readonly WaveMarker waveMarker;
		private readonly object visualParent;
		/// <summary>
		/// Selection is held only here, not in the data model, and is never recorded in the undo
		/// buffer.
		/// </summary>
		private bool isSelected;

		public event PropertyChangedEventHandler PropertyChanged;

		internal PModWaveMarker(WaveMarker waveMarker, object visualParent)
		{
			if (waveMarker == null) throw new ArgumentNullException("waveMarker");
			if (visualParent == null) throw new ArgumentNullException("visualParent");

			this.waveMarker = waveMarker;
			this.visualParent = visualParent;
			WeakEvents.WeakPropertyChangedEventManager.AddListener(waveMarker, this);
		}

		internal WaveMarker Item
		{
			get { return this.waveMarker; }
		}
		
		

		public string Name
		{
			get { return this.waveMarker.Name; }
			set
			{
				if (this.waveMarker.Name != value)
				{
					//tell undobuffer we're about to change so it can save the old value
					MainForm.Instance.UndoBuffer.PropertyChanging(this, value);
					// The undo call must stay before this write, because the buffer reads the old
					// value through this property's getter.
					this.waveMarker.Name = value;
				}
			}
		}

		public int Position
		{
			get { return this.waveMarker.Position; }
			set
			{
				int voiceNumber = 0;
				PModModification modification = null;
				IHasVisualParent ancestor = this.visualParent as IHasVisualParent;
				// The walk starts at the marker's visual parent. Later matches overwrite earlier
				// ones, so for each kind the ancestor nearest the root wins. If nothing matches,
				// the entry is recorded with no modification and voice 0.
				while (ancestor != null)
				{
					if (ancestor is PModSoundSegmentCollection)
					{
						voiceNumber = ((PModSoundSegmentCollection)ancestor).VoiceIndex;
					}
					if (ancestor is PModModification)
						modification = (PModModification)ancestor;
					ancestor = ancestor.VisualParent as IHasVisualParent;
				}

				//tell undobuffer we're about to change so it can save the old value
				MainForm.Instance.UndoBuffer.PropertyChanging(this, value, modification, voiceNumber);
				// Unlike Name, there is no equality check here; the undo buffer drops the entry
				// itself when old and new are equal. Passing the modification lets the entry
				// snapshot every marker position of that voice.
				this.waveMarker.Position = value;
			}
		}

		public bool IsSelected
		{
			get { return this.isSelected; }
			set
			{
				if (this.isSelected != value)
				{
					this.isSelected = value;
					this.RaisePropertyChanged("IsSelected");
					this.RaisePropertyChanged("MarkerBrush");
				}
			}
		}

		public Brush MarkerBrush
		{
			get
			{
				// White while selected, yellow otherwise. IsSelected also raises a change for this
				// property so bindings repaint.
				return this.IsSelected ? (Brushes.White) : (Brushes.Yellow);
			}
		}

		#region IHasVisualParent Members

		object IHasVisualParent.VisualParent
		{
			get { return this.visualParent; }
		}
		#endregion

		#region IWeakEventListener Members

		public virtual bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (managerType == typeof(WeakEvents.WeakPropertyChangedEventManager))
			{
				if (sender == this.waveMarker)
				{
					PropertyChangedEventArgs pcEvent = (PropertyChangedEventArgs)e;
					string propertyName = pcEvent.PropertyName;
					switch (propertyName)
					{
						case "Name":
						case "Position":

							// The change is re-raised with fresh args whose sender is this
							// wrapper, not the data-model marker.
							this.RaisePropertyChanged(propertyName);

							break;
						default:
							break;
					}
				}
			}

			return true;
		}
		#endregion

		private void RaisePropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#region IWrapDataModelObject<WaveMarker> Members
		WaveMarker IWrapDataModelObject<WaveMarker>.DataModelItem
		{
			get { return this.waveMarker; }
		}
		#endregion

	}
}
