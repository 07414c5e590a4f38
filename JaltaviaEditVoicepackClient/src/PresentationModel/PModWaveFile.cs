/*
 * Wraps a data-model wave file for the UI. Sample rate, raw samples and length are read straight
 * through, and the markers are exposed as a wrapper collection built once in the constructor.
 * Three of the wave file's property-change notifications are relayed to this object's own
 * listeners. The subscription goes through a weak event manager, so the wave file's event does not
 * keep this wrapper alive, and notifications arrive in ReceiveWeakEvent.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	public class PModWaveFile : INotifyPropertyChanged, IWeakEventListener
	{
		private readonly WaveFile waveFile;
		private readonly PModWaveMarkerCollection markers;

		public event PropertyChangedEventHandler PropertyChanged;

		internal PModWaveFile(WaveFile waveFile, object visualParent)
		{
			this.waveFile = waveFile;
			// The marker wrappers share this visual parent, and their undo code later walks upward
			// from it to find the owning modification and voice.
			this.markers = new PModWaveMarkerCollection(waveFile.WaveMarkers, visualParent);

			INotifyPropertyChanged propertyChanged = waveFile as INotifyPropertyChanged;
			// A wave file that raises no change notifications is still wrapped, but this object
			// will then never raise PropertyChanged.
			if (propertyChanged != null)
			{
				WeakEvents.WeakPropertyChangedEventManager.AddListener(propertyChanged, this);
			}
		}

		public int SamplesPerSecond
		{
			get { return (int)this.waveFile.SamplesPerSecond; }
		}

		public short[] RawData
		{
			get { return this.waveFile.RawData; }
		}

		public uint SampleLength
		{
			get { return this.waveFile.SampleLength; }
		}

		public PModWaveMarkerCollection WaveMarkers
		{
			get { return this.markers; }
		}

		public PModWaveFileThreadSafeDataSnapshot GetThreadSafeSnapshot()
		{
			// Each call wraps a fresh data-model snapshot; this wrapper adds no copying of its
			// own.
			return new PModWaveFileThreadSafeDataSnapshot(this.waveFile.GetThreadSafeSnapshot());
		}

		#region IWeakEventListener Members

		bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (managerType == typeof(WeakEvents.WeakPropertyChangedEventManager))
			{
				if (sender == this.waveFile)
				{
					if (this.PropertyChanged != null)
					{
						// The same event args object is passed on, so listeners see the wave
						// file's property name. Names other than the three below are dropped, and
						// the method returns true either way.
						string propertyName = ((PropertyChangedEventArgs)e).PropertyName;
						switch (propertyName)
						{
							case "SamplesPerSecond":
							case "RawData":
							case "SampleLength":
								this.PropertyChanged(this, (PropertyChangedEventArgs)e);
								break;

							default:
								break;
						}
					}
				}
			}

			return true;
		}

		#endregion
	}
}
