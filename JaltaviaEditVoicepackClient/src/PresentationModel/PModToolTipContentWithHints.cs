/*
 * Pairs a main tooltip text with hint lines. With no hints passed, params yields an empty array,
 * so Hints is empty rather than null.
 */
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    public class PModToolTipContentWithHints
    {
        public PModToolTipContentWithHints(string main, params string[] hints)
        {
            this.Main = main;
            this.Hints = hints;
        }

        public string Main { get; }

        public IEnumerable<string> Hints { get; }
    }
}
