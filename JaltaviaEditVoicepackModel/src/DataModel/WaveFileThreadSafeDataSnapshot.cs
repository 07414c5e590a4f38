namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// An unchanging copy of a recording's state that a drawing thread may read while the
    /// recording changes.
    /// </summary>
    public class WaveFileThreadSafeDataSnapshot
    {
        internal WaveFileThreadSafeDataSnapshot(short[] rawData, int samplesPerSecond)
        {
            this.RawData = rawData;
            this.SamplesPerSecond = samplesPerSecond;
        }

        public short[] RawData { get; }

        public int LengthEstimate => this.RawData.Length;

        public int SamplesPerSecond { get; }
    }
}
