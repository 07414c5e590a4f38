/*
 * Warns when a modification forces a variation index that the voice data does not have for its
 * full identifier, and offers a fix action. It re-announces its failure and description whenever
 * Identifier, ForceVariation or Variation changes.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings
{
    public class PModForceVariationUnknownVariationWarning : PModModificationWarning
    {
        internal PModForceVariationUnknownVariationWarning(PModModification modification) : base(modification)
        {
            modification.PropertyChanged += ModificationPropertyChangedHandler;
            Actions.Add(new PModSetVariatonZeroWarningAction(modification));
        }

        private void ModificationPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Modification.Identifier)
                || e.PropertyName == nameof(Modification.ForceVariation)
                || e.PropertyName == nameof(Modification.Variation))
            {
                RaisePropertyChanged(nameof(Description));
                RaisePropertyChanged(nameof(IsWarningValidationFailing));
            }
        }

        public override string WarningIdentifier => "Modification.ReplaceExisting.UnknownVariation";

        /// <summary>
        /// Fails only when the variation count is known and above zero and the index is out of
        /// range; with 3 variations (indices 0 to 2), Variation 3 fails, Variation 2 passes, and a
        /// count of 0 never fails.
        /// </summary>
        public override bool IsWarningValidationFailing => Modification.ForceVariation
            && !string.IsNullOrEmpty(Modification.Identifier) && GetAvailableVariations() > 0 && GetAvailableVariations() <= Modification.Variation;

        public override string WarningText => "“Replace existing” is used with an unknown variation.";

        /// <summary>
        /// A single variation gets its own wording; for 3 variations the text reads: there are 3
        /// variations available with index 0 to 2.
        /// </summary>
        public override string Description => $"Your flight simulator does not have a variation {Modification.Variation} of the entry {Modification.GetFullIdentifier()}; "
            + (GetAvailableVariations() == 1 ? "only a single variation with index 0 is available." : $"there are {GetAvailableVariations()} variations available with index 0 to {GetAvailableVariations()-1}");

        /// <summary>
        /// A null lookup result counts as 0 variations, which keeps the warning from failing.
        /// </summary>
        private int GetAvailableVariations() => Modification.GvpHandler.Identifiers[Modification.GetFullIdentifier()]?.Count ?? 0;
    }
}
