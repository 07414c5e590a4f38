/*
 * Base for all item warnings. Subclasses supply the identifier, the failure test and the texts,
 * and this class derives the displayed state, the ignore flag and the change notifications from
 * them. Ignoring is stored as the warning's identifier in the item's IgnoredWarnings list, so
 * warnings on one item with the same identifier share one ignore flag. RaisePropertyChanged also
 * raises the properties that depend on the named one, so subclasses need raise only the property
 * that changed.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings
{
    public abstract class PModWarning : INotifyPropertyChanged
    {
        public enum CurrentStateEnum
        {
            Hidden,
            Ignored,
            Active
        }

        private readonly PModMyItem item;
        public abstract string WarningIdentifier { get; }
        public abstract bool IsWarningValidationFailing { get; }
        public abstract string WarningText { get; }
        public IList<PModWarningAction> Actions { get; } = new ObservableCollection<PModWarningAction>();

        public PModWarning(PModMyItem item)
        {
            if (item.IgnoredWarnings != null)
            {
                // Any change to the ignored list re-announces the ignore state and CurrentState of
                // this warning, whichever identifier changed.
                item.IgnoredWarnings.CollectionChanged += IgnoredWarningsCollectionChangedHandler;
            }

            this.item = item;
            // CanIgnore is virtual and is read before any derived constructor body runs, so an
            // override must not depend on fields those bodies set; PModChildWarning's constant
            // false keeps the ignore action off.
            if (CanIgnore)
            {
                Actions.Add(new PModIgnoreWarningAction(this));
            }
        }

        private void IgnoredWarningsCollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(IsWarningIgnored));
            RaisePropertyChanged(nameof(CurrentState));
        }

        public CurrentStateEnum CurrentState
        {
            get
            {
                // Checks run in order and the first match wins: outside the custom modifications
                // branch everything is Hidden unless in review mode; then hidden warnings, then
                // passing ones; a failing, visible warning is Ignored, otherwise Active.
                if (!item.IsInCustomModificationsBranch && !DataModel.FileDataMapper.IsReview) { return CurrentStateEnum.Hidden; }
                if (IsWarningHidden) { return CurrentStateEnum.Hidden; }
                if (!IsWarningValidationFailing) { return CurrentStateEnum.Hidden; }
                if (IsWarningIgnored) { return CurrentStateEnum.Ignored; }
                return CurrentStateEnum.Active;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual bool IsWarningHidden => false;

        public virtual bool IsWarningIgnored
        {
            // With no ignored list the warning is never ignored.
            get => item.IgnoredWarnings?.Contains(WarningIdentifier) ?? false;
            set
            {
                // Setting the current value does nothing, so no duplicate entry or undo step is
                // created.
                if (IsWarningIgnored == value)
                {
                    return;
                }
                else if (value)
                {
                    if (!CanIgnore)
                    {
                        // Ignoring a warning that cannot be ignored throws, while clearing goes
                        // through Remove.
                        throw new System.NotSupportedException(GetType().FullName + " can't be ignored.");
                    }
                    item.IgnoredWarnings.Add(WarningIdentifier);
                }
                else
                {
                    item.IgnoredWarnings.Remove(WarningIdentifier);
                }
            }
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            switch (propertyName)
            {
                // A failure change also raises Visibility and CurrentState, and an ignore change
                // raises IgnoreLabel and CurrentState; any other name raises only itself.
                case nameof(IsWarningValidationFailing): PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Visibility")); break;
                case nameof(IsWarningIgnored): PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IgnoreLabel))); break;
                default: return;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentState)));
        }

        public virtual string Description { get; }

        public virtual bool CanIgnore => item.IgnoredWarnings != null;

        public string IgnoreLabel => IsWarningIgnored ? "activate" : "ignore";
    }
}
