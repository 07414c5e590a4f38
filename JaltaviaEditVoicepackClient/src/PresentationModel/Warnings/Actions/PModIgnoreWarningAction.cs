/*
 * Offers a toggle for a warning's ignored flag, with wording that follows the flag's state. The
 * constructor subscribes to the warning's change events. When IsWarningIgnored changes, Title and
 * Description are announced again so bound views reread them.
 */
using System;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions
{
    public class PModIgnoreWarningAction : PModWarningAction
    {
        private readonly PModWarning warning;

        public PModIgnoreWarningAction(PModWarning warning)
        {
            warning.PropertyChanged += WarningPropertyChangedHandler;
            this.warning = warning ?? throw new ArgumentNullException(nameof(warning));
        }

        private void WarningPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PModWarning.IsWarningIgnored))
            {
                RaisePropertyChanged(nameof(Title));
                RaisePropertyChanged(nameof(Description));
            }
        }

        public override string Title => warning.IsWarningIgnored ? "activate" : "ignore";
        public override string Description => warning.IsWarningIgnored
            ? "Show the warning at full intensity again."
            : "Dim the warning if you do not want to fix the problem.";

        public override void Execute()
        {
            // Inverting the flag, rather than setting it, makes repeated executions alternate
            // between ignore and activate; the flag's own notification then refreshes the texts.
            warning.IsWarningIgnored = !warning.IsWarningIgnored;
        }
    }
}
