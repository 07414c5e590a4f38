using System.Collections.Generic;
using System.Linq;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    /// <summary>
    /// One variation of an identifier: its phrase and recording for every voice, indexed by voice
    /// number.
    /// </summary>
    public class GvpVariation
    {
        public GvpVariation(IEnumerable<GvpSoundAndPhrase> voices)
        {
            this.Voices = voices.ToArray();
        }

        internal GvpSoundAndPhrase[] Voices { get; }

        public GvpSoundAndPhrase this[int voiceIndex] => this.Voices[voiceIndex];
    }
}
