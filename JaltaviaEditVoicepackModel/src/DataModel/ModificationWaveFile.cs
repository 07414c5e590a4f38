using System.Collections.Generic;
using System.ComponentModel;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The audio of one voice of a modification: the sample ranges of its sound segments, taken
    /// from the voice pack's recordings of that voice and joined in order, at the rate of the first
    /// one. The markers are the modification's own collection for that voice. While someone
    /// listens to <see cref="PropertyChanged"/>, a change of the segments rebuilds the audio and
    /// raises RawData and SampleLength.
    /// </summary>
    public class ModificationWaveFile : WaveFile, INotifyPropertyChanged
    {
        private readonly Modification modification;
        private readonly int voice;
        private readonly SoundSegmentCollection soundSegments;
        private PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// The editor passes false for <paramref name="unknownBool"/>; its meaning is unknown and
        /// it is ignored.
        /// </summary>
        public ModificationWaveFile(Modification modification, int voice, bool unknownBool = false)
        {
            this.modification = modification;
            this.voice = voice;
            this.soundSegments = modification.GetSoundSegments(voice);
            this.WaveMarkers = modification.GetWaveMarkers(voice);
            this.Splice();
        }

        /// <summary>
        /// Subscribes to the segments only while it has handlers, so that the many short-lived
        /// instances are not kept alive by the modification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                if (this.propertyChanged == null)
                {
                    this.soundSegments.ListChanged += this.SoundSegmentsChanged;
                    this.Listen(this.soundSegments, true);
                }
                this.propertyChanged += value;
            }

            remove
            {
                this.propertyChanged -= value;
                if (this.propertyChanged == null)
                {
                    this.soundSegments.ListChanged -= this.SoundSegmentsChanged;
                    this.Listen(this.soundSegments, false);
                }
            }
        }

        private void Splice()
        {
            var chunks = new List<short[]>();
            uint samplesPerSecond = 0;
            foreach (var segment in this.soundSegments)
            {
                var identifier = this.modification.GvpHandler.Identifiers[segment.Identifier];
                if (identifier == null || segment.Variation >= identifier.Count)
                {
                    continue;
                }
                var source = identifier[segment.Variation][this.voice].GetWaveFile();
                if (samplesPerSecond == 0)
                {
                    samplesPerSecond = source.SamplesPerSecond;
                }
                chunks.Add(source.GetRawData((uint)segment.SampleStart, (uint)segment.SampleEnd));
            }
            this.SamplesPerSecond = samplesPerSecond;
            this.RawData = CombineRawWaveData(chunks.ToArray(), false);
        }

        private void Listen(IEnumerable<SoundSegment> segments, bool listen)
        {
            foreach (var segment in segments)
            {
                segment.PropertyChanged -= this.SoundSegmentChanged;
                if (listen)
                {
                    segment.PropertyChanged += this.SoundSegmentChanged;
                }
            }
        }

        private void SoundSegmentsChanged(object sender, ListChangedEventArgs<SoundSegment> e)
        {
            this.Listen(new[] { e.Item }, e.Action != ListAction.Remove);
            this.SoundSegmentChanged(sender, null);
        }

        private void SoundSegmentChanged(object sender, PropertyChangedEventArgs e)
        {
            this.Splice();
            this.propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.RawData)));
            this.propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.SampleLength)));
        }
    }
}
