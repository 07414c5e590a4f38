/*
 * Offers a warning fix that switches off a modification's ForceVariation flag; it keeps no
 * subscriptions because its Title and Description are fixed text.
 */
namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions
{
    public class PModDisableForceVariationForUnknownIdentifierWarningAction : PModWarningAction
    {
        private readonly PModModification modification;

        internal PModDisableForceVariationForUnknownIdentifierWarningAction(PModModification modification)
        {
            this.modification = modification;
        }

        public override string Title => "Uncheck “Replace existing”";

        public override string Description => "Clears the checkbox and disables it, preventing it from being accidentally set in the future.";

        public override void Execute()
        {
            // Clearing the flag is the whole effect; the owning warning's own change handling
            // decides whether it stops failing.
            modification.ForceVariation = false;
        }
    }
}
