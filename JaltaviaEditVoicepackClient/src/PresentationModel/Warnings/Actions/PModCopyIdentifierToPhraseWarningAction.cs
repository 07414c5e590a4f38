/*
 * Offers a warning fix that overwrites a modification's phrase with a title-cased form of its
 * identifier, and re-announces Description whenever Identifier changes so the previewed text stays
 * current.
 */
using System.ComponentModel;
using System.Globalization;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions
{
    public class PModCopyIdentifierToPhraseWarningAction : PModWarningAction
    {
        private readonly PModModification modification;

        internal PModCopyIdentifierToPhraseWarningAction(PModModification modification)
        {
            this.modification = modification;
            modification.PropertyChanged += ModificationPropertyChangedHandler;
        }

        private void ModificationPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(modification.Identifier))
            {
                RaisePropertyChanged(nameof(Description));
            }
        }

        public override string Title => "use identifier";

        public override string Description => "Change the phrase to “" + TargetPhrase + "”.";

        public override void Execute()
        {
            modification.Phrase = TargetPhrase;
        }

        /// <summary>
        /// The identifier is lowercased first because ToTitleCase leaves all-uppercase words
        /// unchanged; for example SPEEDBIRD becomes speedbird and then Speedbird.
        /// </summary>
        private string TargetPhrase => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(modification.Identifier.ToLowerInvariant());
    }
}
