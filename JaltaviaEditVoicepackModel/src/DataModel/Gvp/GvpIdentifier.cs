using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    /// <summary>
    /// One token of a voice pack (e.g. "AIRLINE SPEED BIRD", "AGNT_AC_IFR_CLEARANCE") with its
    /// alternative recordings (variations). Identifiers sort by their text.
    /// </summary>
    public class GvpIdentifier : IComparable
    {
        private readonly GvpVariation[] variations;

        public GvpIdentifier(uint id, string text, IEnumerable<GvpVariation> variations)
        {
            this.Id = id;
            this.Text = text;
            this.variations = variations.ToArray();
        }

        /// <summary>
        /// The number of the identifier in its voice pack, unique there.
        /// </summary>
        public uint Id { get; }

        public string Text { get; }

        /// <summary>
        /// The number of variations.
        /// </summary>
        public int Count => this.variations.Length;

        public GvpVariation this[int variation] => this.variations[variation];

        public int CompareTo(object obj) => string.Compare(this.Text, (obj as GvpIdentifier)?.Text, StringComparison.CurrentCulture);
    }
}
