/*
 * Wraps one SoundSegment in a voice's segment list for binding, exposing its sample range, its
 * wave file and whether it can move or be deleted. Writes to the start or end sample go to the
 * undo buffer first, tagged with the parent's modification and voice index, then to the data
 * model. The model's change events return through ReceiveWeakEvent and are raised as
 * SelectionStartSample and SelectionEndSample. The parent collection's change events make it
 * recompute CanMoveUp and CanMoveDown, raising each only when its value differs from the last one
 * raised.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	internal class PModSoundSegment : IHasVisualParent, INotifyPropertyChanged,
		IWrapDataModelObject<SoundSegment>, IWeakEventListener
	{
		private readonly SoundSegment soundSegment;
		private readonly PModWaveFile waveFile;
		private readonly PModSoundSegmentCollection visualParent;
		/// <summary>
		/// Start as null, so the first collection change after construction raises both move
		/// properties.
		/// </summary>
		private bool? lastRaisedCanMoveDown;
		private bool? lastRaisedCanMoveUp;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Chains with a null wave and then wraps the data-model wave itself, because "this" cannot
		/// be passed in a constructor initializer.
		/// </summary>
		public PModSoundSegment(WaveFile waveFile, SoundSegment soundSegment, PModSoundSegmentCollection parent)
			: this((PModWaveFile)null, soundSegment, parent)
		{
			this.waveFile = new PModWaveFile(waveFile, this);
		}

		/// <summary>
		/// The segment is required; the wave wrapper may be null when the other constructor is
		/// chaining.
		/// </summary>
		public PModSoundSegment(PModWaveFile waveFile, SoundSegment soundSegment, PModSoundSegmentCollection parent)
		{
			if (soundSegment == null) throw new ArgumentNullException(nameof(soundSegment));

			this.waveFile = waveFile;
			this.soundSegment = soundSegment;
			WeakPropertyChangedEventManager.AddListener(soundSegment, this);
			visualParent = parent;
			WeakCollectionChangedEventManager.AddListener(parent, this);
		}

		object IHasVisualParent.VisualParent
		{
			get { return visualParent; }
		}

		public PModSoundSegmentCollection Parent
		{
			get { return visualParent; }
		}

		public SoundSegment Item
		{
			get { return soundSegment; }
		}
 
		public PModWaveFile WaveFile
		{
			get { return waveFile; }
		}

		public int SelectionStartSample
		{
			get { return soundSegment.SampleStart; }
			set
			{
				// The undo entry is recorded before the model changes; the model's change
				// notification then comes back as SelectionStartSample.
				MainForm.Instance.UndoBuffer.PropertyChanging(this, value, true, visualParent.Modification, visualParent.VoiceIndex);
				soundSegment.SampleStart = value;
			}
		}

		public int SelectionEndSample
		{
			get { return soundSegment.SampleEnd; }
			set
			{
				MainForm.Instance.UndoBuffer.PropertyChanging(this, value, true, visualParent.Modification, visualParent.VoiceIndex);
				soundSegment.SampleEnd = value;
			}
		}

		public bool CanMoveUp
		{
			get
			{
				if (IsReadOnly) return false;
				if (Parent.Count == 0) return false;
				// This class does not override Equals, so the first-element test is by reference.
				return !IsReadOnly && !Equals(Parent[0]);
			}
		}

		public bool CanMoveDown
		{
			get
			{
				if (IsReadOnly) return false;
				// Compares against the last element by reference.
				return !Equals(Parent.LastOrDefault());
			}
		}

		public bool CanDelete
		{
			get { return !IsReadOnly; }
		}

		public bool IsReadOnly
		{
			get { return Parent.IsReadOnly; }
		}

		public virtual bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (managerType == typeof(WeakPropertyChangedEventManager))
			{
				if (sender == soundSegment)
				{
					switch (((PropertyChangedEventArgs)e).PropertyName)
					{
						case "SampleEnd":
							RaisePropertyChanged(nameof(SelectionEndSample));
							break;
						case "SampleStart":
							RaisePropertyChanged(nameof(SelectionStartSample));
							break;
					}
				}
			}
			else if (managerType == typeof(WeakCollectionChangedEventManager))
			{
				if (sender == Parent)
				{
					RaiseMoveUpDownChanged();
				}
			}

			return true;
		}

		private void RaiseMoveUpDownChanged()
		{
			// Each property is compared with its last raised value, so a collection change that
			// leaves both unchanged raises nothing.
			var newCanMoveDown = CanMoveDown;

			if (lastRaisedCanMoveDown != newCanMoveDown)
			{
				RaisePropertyChanged(nameof(CanMoveDown));
				lastRaisedCanMoveDown = newCanMoveDown;
			}

			var newCanMoveUp = CanMoveUp;

			if (lastRaisedCanMoveUp != newCanMoveUp)
			{
				RaisePropertyChanged(nameof(CanMoveUp));
				lastRaisedCanMoveUp = newCanMoveUp;
			}
		}

		protected void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#region IWrapDataModelObject<SoundSegment> Members

		SoundSegment IWrapDataModelObject<SoundSegment>.DataModelItem
		{
			get { return soundSegment; }
		}

		#endregion

		#region IHasVisualParent Members

		public object VisualParent
		{
			get { return visualParent; }
		}

		#endregion

		public override string ToString()
		{
			return soundSegment.ToString();
		}
	}
}
