/*
 * Read-only view over a data-model wave snapshot, created by PModWaveFile.GetThreadSafeSnapshot.
 * Each property reads through to the wrapped snapshot, and this class keeps no other state.
 */
using System.Windows;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	public class PModWaveFileThreadSafeDataSnapshot
	{
		private readonly WaveFileThreadSafeDataSnapshot snapshot;

		internal PModWaveFileThreadSafeDataSnapshot(WaveFileThreadSafeDataSnapshot snapshot)
		{
			this.snapshot = snapshot;
		}

		public short[] RawData
		{
			get { return this.snapshot.RawData; }
		}

		public int LengthEstimate
		{
			get { return this.snapshot.LengthEstimate; }
		}

		public int SamplesPerSecond
		{
			get { return this.snapshot.SamplesPerSecond; }
		}
	}
}
