/*
 * Offers a warning action that resets a modification's Variation to zero, shown with a fixed title
 * and description.
 */
using System;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions
{
    public class PModSetVariatonZeroWarningAction : PModWarningAction
    {
        private readonly PModModification modification;

        internal PModSetVariatonZeroWarningAction(PModModification modification)
        {
            this.modification = modification;
        }

        public override string Title => "Set the “variation” to 0";
        public override string Description => "The first variation defined in your flight simulator will be replaced with this modification.";

        public override void Execute()
        {
            // Title and Description are constant, so this action raises no change notification of
            // its own.
            modification.Variation = Decimal.Zero;
        }
    }
}
