/*
 * Offers a bulk toggle for every warning of type T on one item. Execute ignores or re-activates
 * all of those warnings that share the owning warning's current state. The action is shown only
 * when more than one warning shares that state. It listens to CurrentState changes of those
 * warnings so that Title, Description and IsVisible refresh as states move. It subscribes lazily,
 * the first time the list is read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions
{
    public class PModIgnoreAllWarningsAction<T> : PModWarningAction where T : PModWarning
    {
        private readonly T owningWarning;
        private readonly PModMyItem item;
        private bool hookedPropertyChanged;

        internal PModIgnoreAllWarningsAction(T owningWarning, PModMyItem item)
        {
            this.owningWarning = owningWarning;
            this.item = item;
        }

        /// <summary>
        /// Title and Description follow the owning warning: while it is ignored the action offers
        /// to activate, otherwise it offers to ignore.
        /// </summary>
        public override string Title => owningWarning.IsWarningIgnored ? "activate all" : "ignore all";

        public override string Description => owningWarning.IsWarningIgnored ? "Show all warnings of this type at full intensity again." : "Dim all warnings of this type if you do not want to fix the problem.";

        public override bool IsVisible
        {
            get
            {
                var sourceState = owningWarning.CurrentState;
                // Counts the type T warnings that are in the owning warning's state; for example
                // two Active and one Ignored give 2 for an Active owner, which shows the action,
                // but 1 for the Ignored one, which hides it.
                var sameStateCount = AllWarnings.Count(w => w.CurrentState == sourceState);
                return sameStateCount > 1;
            }
        }

        public override void Execute()
        {
            // Toggle ignored of all warnings of the same type that share this warning's state.
            var isIgnored = !owningWarning.IsWarningIgnored;
            // The state is captured before the loop because setting IsWarningIgnored can change
            // the owning warning's own state part way through the loop.
            var sourceState = owningWarning.CurrentState;

            foreach (var warning in AllWarnings.Where(w => w.CurrentState == sourceState))
            {
                warning.IsWarningIgnored = isIgnored;
            }
        }

        private IEnumerable<T> AllWarnings
        {
            get
            {
                // Subscribes only once, on the first read, to the warnings present at that time.
                if (!hookedPropertyChanged)
                {
                    foreach (var warning in item.AllWarnings.OfType<T>())
                    {
                        warning.PropertyChanged += WarningPropertyChanged;
                    }
                    hookedPropertyChanged = true;
                }
                return item.AllWarnings.OfType<T>();
            }
        }

        private void WarningPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PModWarning.CurrentState))
            {
                RaisePropertyChanged(nameof(Title));
                RaisePropertyChanged(nameof(Description));
                RaisePropertyChanged(nameof(IsVisible));
            }
        }
    }
}
