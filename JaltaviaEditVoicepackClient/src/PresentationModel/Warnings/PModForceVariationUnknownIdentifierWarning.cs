/*
 * Warns when a modification asks to replace an identifier that GvpHandler.Identifiers, looked up
 * by the full identifier, returns null for. The warning re-announces its text and state whenever
 * Identifier or ForceVariation changes, and it starts with one attached action.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings
{
    /// <summary>
    /// Flags "Replace existing" on an identifier the simulator does not have, so nothing would be
    /// replaced.
    /// </summary>
    public class PModForceVariationUnknownIdentifierWarning : PModModificationWarning
    {
        internal PModForceVariationUnknownIdentifierWarning(PModModification modification) : base(modification)
        {
            modification.PropertyChanged += ModificationPropertyChangedHandler;
            Actions.Add(new PModDisableForceVariationForUnknownIdentifierWarningAction(modification));
        }

        private void ModificationPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            // Only these two properties feed the check and the text, so all other property changes
            // are ignored.
            if (e.PropertyName == nameof(Modification.Identifier) || e.PropertyName == nameof(Modification.ForceVariation))
            {
                RaisePropertyChanged(nameof(Description));
                RaisePropertyChanged(nameof(IsWarningValidationFailing));
            }
        }

        /// <summary>
        /// This key identifies the warning kind, separate from the text the user sees.
        /// </summary>
        public override string WarningIdentifier => "Modification.ReplaceExisting.UnknownIdentifier";

        /// <summary>
        /// An empty identifier is left out so a modification being typed in does not warn.
        /// </summary>
        public override bool IsWarningValidationFailing => Modification.ForceVariation
            && !string.IsNullOrEmpty(Modification.Identifier)
            && Modification.GvpHandler.Identifiers[Modification.GetFullIdentifier()] == null;

        public override string WarningText => "“Replace existing” is used with a new identifier.";

        /// <summary>
        /// The text is built on each read, so it always shows the current full identifier.
        /// </summary>
        public override string Description => "Replacing the existing entry will remove the original recording from your flight simulator"
                + " and use this modification instead. But there is no recording with the identifier “"+Modification.GetFullIdentifier()+"”"
                + "  in your flight simulator.";
    }
}
