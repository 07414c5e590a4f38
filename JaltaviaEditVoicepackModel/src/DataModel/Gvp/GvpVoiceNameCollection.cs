using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    /// <summary>
    /// The voice names of a voice pack in voice-number order. A name carries its voice number
    /// counted from 1 ("Voice 1 (...)" is voice number 0), so VoiceNumberFromName(Voices[i]) == i.
    /// </summary>
    public class GvpVoiceNameCollection : List<string>
    {
        internal GvpVoiceNameCollection(IEnumerable<string> voiceNames)
            : base(voiceNames)
        {
        }

        /// <summary>
        /// The voice number of a voice name: the first number in the name, less one.
        /// </summary>
        public static int VoiceNumberFromName(string voiceName)
        {
            var digits = voiceName.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray();
            return int.Parse(new string(digits), CultureInfo.InvariantCulture) - 1;
        }
    }
}
