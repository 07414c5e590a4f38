using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The segments of one voice of a modification, in playback order.
    /// </summary>
    public class SoundSegmentCollection : EventedList<SoundSegment>
    {
        internal SoundSegmentCollection(Modification modification)
        {
            Modification = modification;
        }

        public Modification Modification { get; }
    }
}
