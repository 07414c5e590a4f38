/*
 * Offers a warning fix that overwrites a modification's identifier with its phrase in upper case,
 * and re-announces Description whenever Phrase changes so the previewed value stays current.
 */
using System;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions
{
    public class PModCopyPhraseToIdentifierWarningAction : PModWarningAction
    {
        private readonly PModModification modification;

        internal PModCopyPhraseToIdentifierWarningAction(PModModification modification)
        {
            this.modification = modification;
            modification.PropertyChanged += ModificationPropertyChangedHandler;
        }

        private void ModificationPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(modification.Phrase))
            {
                RaisePropertyChanged(nameof(Description));
            }
        }

        public override string Title => "use phrase";

        public override string Description => "Change the identifier to “" + TargetIdentifier + "”.";

        public override void Execute()
        {
            modification.Identifier = TargetIdentifier;
        }

        /// <summary>
        /// Invariant upper-casing gives the same result whatever the current culture; for example
        /// Speedbird becomes SPEEDBIRD.
        /// </summary>
        private string TargetIdentifier => modification.Phrase.ToUpperInvariant();
    }
}
