using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The markers of a recording or of one voice of a modification.
    /// </summary>
    public class WaveMarkerCollection : EventedList<WaveMarker>
    {
        /// <param name="owner">The recording the markers belong to; null for a modification's voice.</param>
        public WaveMarkerCollection(WaveFile owner)
        {
        }
    }
}
