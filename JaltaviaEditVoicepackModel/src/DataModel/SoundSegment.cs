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
            set { PropertyChange.Set(this, PropertyChanged, ref sampleStart, value); }
        }

        public int SampleEnd
        {
            get { return sampleEnd; }
            set { PropertyChange.Set(this, PropertyChanged, ref sampleEnd, value); }
        }

        public override string ToString() => $"{Identifier} ({Variation}) {sampleStart}-{sampleEnd}";
    }
}
