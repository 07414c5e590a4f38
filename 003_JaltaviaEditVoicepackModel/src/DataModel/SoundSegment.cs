using System.ComponentModel;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A fragment of one of the voice pack's recordings used in a modification's voice: samples
    /// [SampleStart, SampleEnd) of the recording of <see cref="Identifier"/>'s variation
    /// <see cref="Variation"/> in that voice.
    /// </summary>
    public class SoundSegment : INotifyPropertyChanged
    {
        private int sampleStart;
        private int sampleEnd;

        public SoundSegment(string identifier, int variation, string waveFileHash)
        {
            Identifier = identifier;
            Variation = variation;
            Hash = waveFileHash;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The voice pack identifier whose recording is used.
        /// </summary>
        public string Identifier { get; }

        public int Variation { get; }

        /// <summary>
        /// The recording's hash when the segment was made.
        /// </summary>
        internal string Hash { get; }

        public int SampleStart
        {
            get { return sampleStart; }
            set { Set(ref sampleStart, value, nameof(SampleStart)); }
        }

        public int SampleEnd
        {
            get { return sampleEnd; }
            set { Set(ref sampleEnd, value, nameof(SampleEnd)); }
        }

        /// <summary>
        /// <see cref="SampleStart"/> under its other name.
        /// </summary>
        internal int StartSample
        {
            get { return SampleStart; }
            set { SampleStart = value; }
        }

        /// <summary>
        /// <see cref="SampleEnd"/> under its other name.
        /// </summary>
        internal int EndSample
        {
            get { return SampleEnd; }
            set { SampleEnd = value; }
        }

        public override string ToString() => $"{Identifier} ({Variation}) {sampleStart}-{sampleEnd}";

        private void Set(ref int field, int value, string propertyName)
        {
            if (field != value)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
