using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    /// <summary>
    /// The identifiers of a voice pack in file order, found by text ignoring case.
    /// </summary>
    public class GvpIdentifierCollection : IEnumerable<GvpIdentifier>
    {
        private readonly List<GvpIdentifier> identifiers;
        private readonly Dictionary<string, GvpIdentifier> byText;

        internal GvpIdentifierCollection(List<GvpIdentifier> identifiers)
        {
            this.identifiers = identifiers;
            this.byText = identifiers.ToDictionary(i => i.Text, StringComparer.OrdinalIgnoreCase);
        }

        public int Count => this.identifiers.Count;

        /// <summary>
        /// The identifier with this text, or null when the voice pack has none.
        /// </summary>
        public GvpIdentifier this[string identifier] => this.byText.TryGetValue(identifier, out var result) ? result : null;

        public IEnumerator<GvpIdentifier> GetEnumerator() => this.identifiers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
