/*
 * Warns when a telephony-designator modification has a phrase that differs from its identifier
 * beyond letter case, and offers two fixes that copy either side onto the other. Subscriptions and
 * actions are set up only if the modification has that type at construction; the failure check
 * re-tests the type on every read.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions;
using Jaltavia.EditVoicepack.DataModel;
using System;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings
{
    public class PModTelephonyDesignatorPhraseNotAsIdentifierWarning : PModWarning
    {
        private readonly PModModification modification;

        internal PModTelephonyDesignatorPhraseNotAsIdentifierWarning(PModModification modification) : base(modification)
        {
            this.modification = modification ?? throw new ArgumentNullException(nameof(modification));
            if (modification.ModificationType == ModificationType.TelephonyDesignator)
            {
                modification.PropertyChanged += ItemPropertyChangedHandler;

                Actions.Add(new PModCopyPhraseToIdentifierWarningAction(modification));
                Actions.Add(new PModCopyIdentifierToPhraseWarningAction(modification));
            }
        }

        private void ItemPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(modification.Identifier):
                case nameof(modification.Phrase):
                    // Only the failure state is re-announced, since the text and description are
                    // fixed.
                    RaisePropertyChanged(nameof(IsWarningValidationFailing)); break;
            }
        }

        public override string WarningIdentifier => "Modification.Phrase.TelephonyDesignatorPhraseNotMatchingIdentifier";

        public override string WarningText => "The phrase does not match the identifier.";

        public override string Description => $"Using the same identifier and phrase is a standard established by Microsoft when ATC was introduced in" +
            $" Flight Simulator. Keeping this convention makes it easier to manage modifications." ;

        public override bool IsWarningValidationFailing
        {
            get
            {
                if (modification.ModificationType != ModificationType.TelephonyDesignator) { return false; }
                // A blank identifier or phrase is never reported by this warning.
                if (string.IsNullOrWhiteSpace(modification.Identifier)) { return false; }
                if (string.IsNullOrWhiteSpace(modification.Phrase)) { return false; }
                // Values equal apart from case pass, so SPEEDBIRD with Speedbird is fine while
                // SPEEDBIRD with Speed Bird fails; invariant and current-culture comparisons are
                // both tried and either match passes.
                if (string.Equals(modification.Identifier, modification.Phrase, StringComparison.InvariantCultureIgnoreCase)) { return false; }
                if (string.Equals(modification.Identifier, modification.Phrase, StringComparison.CurrentCultureIgnoreCase)) { return false; }
                return true;
            }
        }
    }
}
