/*
 * Rolls the active warnings of an item and its whole subtree into one warning that cannot be
 * ignored, whose text reports how many items and warnings are affected. It listens to the item's
 * other warnings and to each child's own roll-up warning, so a change deep in the tree travels
 * upward one level at a time. Incoming notifications are batched into a single refresh on the
 * application dispatcher at idle priority. The initial subscription is deferred the same way. The
 * counts are never cached: each read recurses through every descendant.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings
{
    public class PModChildWarning : PModWarning
    {
        private readonly PModMyItem item;
        /// <summary>
        /// Children whose ChildWarning this instance is subscribed to; it prevents double
        /// subscription and lets each child be unsubscribed exactly once.
        /// </summary>
        private readonly HashSet<PModMyItem> hookedChildren = new HashSet<PModMyItem>();
        /// <summary>
        /// True while a refresh is queued on the dispatcher and has not yet run; notifications
        /// arriving in the meantime only add to that pending refresh.
        /// </summary>
        private bool alreadyDispatched;
        /// <summary>
        /// Set when the queued refresh must also re-announce the two descendant counts, which
        /// happens only when a child roll-up reported the change.
        /// </summary>
        private bool descendantCountsChanged;

        internal PModChildWarning(PModMyItem item)
            : base(item)
        {
            this.item = item ?? throw new ArgumentNullException(nameof(item));
            // Runs later at idle priority, so Items and AllWarnings are read after construction
            // has returned; the notifications at the end of the Items branch let bindings pick up
            // counts that already exist.
            void subscribe()
            {
                if (item.Items != null)
                {
                    item.Items.CollectionChanged += ItemsCollectionChangedHandler;
                    Hook(item.Items);

                    RaisePropertyChanged(nameof(IsWarningValidationFailing));
                    RaisePropertyChanged(nameof(WarningText));
                }

                // Only the warnings present at this moment are subscribed to, so an observable
                // warning collection, whose members could change later, is rejected outright.
                if (item.AllWarnings is INotifyCollectionChanged)
                {
                    throw new NotSupportedException("No dynamic warning collections for now");
                }

                // This instance is excluded so it does not react to its own notifications.
                foreach (PModWarning warning in item.AllWarnings.Where(w => w != this))
                {
                    warning.PropertyChanged += PropertyChangedHandler;
                }
            }
            Application.Current.Dispatcher.BeginInvoke(new Action(subscribe), DispatcherPriority.ApplicationIdle);
        }

        public override string WarningIdentifier => "Item.Children.ActiveWarning";

        /// <summary>
        /// Failing whenever this item has a local active warning or any descendant has one.
        /// </summary>
        public override bool IsWarningValidationFailing => NumberOfDescendantsWithWarningsIncludingSelf > 0;

        /// <summary>
        /// Because this is false, PModWarning's constructor adds no ignore action, and setting
        /// IsWarningIgnored to true throws.
        /// </summary>
        public override bool CanIgnore => false;

        public override string WarningText
        {
            get
            {
                // Local warnings take precedence: with 2 local warnings the text is "This item has
                // 2 active warnings." whatever the descendants hold.
                if (NumberOfLocalWarnings > 0)
                {
                    if (NumberOfLocalWarnings == 1)
                    {
                        return "This item has an active warning.";
                    }
                    else
                    {
                        return $"This item has {NumberOfLocalWarnings} active warnings.";
                    }
                }
                else
                {
                    // With no local warning this item adds nothing to either count, so the numbers
                    // describe descendants only; 3 items with 5 warnings reach the last branch and
                    // 3 items with 3 reach the one-each branch; both at 0 also reach the one-each
                    // branch, but IsWarningValidationFailing is then false.
                    if (NumberOfDescendantsWithWarningsIncludingSelf == 1)
                    {
                        if(NumberOfDescendantWarningsIncludingSelf == 1)
                        {
                            return "An item in this branch has an active warning.";
                        }
                        else
                        {
                            return $"An item in this branch has {NumberOfDescendantWarningsIncludingSelf} active warnings.";
                        }
                    }
                    else if (NumberOfDescendantsWithWarningsIncludingSelf == NumberOfDescendantWarningsIncludingSelf)
                    {
                        return $"{NumberOfDescendantsWithWarningsIncludingSelf} items in this branch have one active warning each.";
                    }
                    else
                    {
                        return $"{NumberOfDescendantsWithWarningsIncludingSelf} items in this branch have a total of {NumberOfDescendantWarningsIncludingSelf} active warnings.";
                    }
                }
            }
        }

        private string ToNumberString(int number)
        {
            switch (number)
            {
                case 1: return "One";
                case 2: return "Two";
                case 3: return "Three";
                case 4: return "Four";
                case 5: return "Five";
                default: return number.ToString();
            }
        }
        private void ItemsCollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // Reset copies hookedChildren with ToList because Unhook removes from that set
                // while iterating, then hooks the whole current Items list afresh; Move has no
                // case because it does not change membership.
                case NotifyCollectionChangedAction.Reset: Unhook(hookedChildren.ToList()); Hook(item.Items); break;
                case NotifyCollectionChangedAction.Add: Hook(e.NewItems.Cast<PModMyItem>()); break;
                case NotifyCollectionChangedAction.Remove: Unhook(e.OldItems.Cast<PModMyItem>()); break;
                case NotifyCollectionChangedAction.Replace: Unhook(e.OldItems.Cast<PModMyItem>()); Hook(e.NewItems.Cast<PModMyItem>()); break;
            }

            // Collection changes raise all four properties at once, not through the idle batching
            // used for warning notifications.
            RaisePropertyChanged(nameof(IsWarningValidationFailing));
            RaisePropertyChanged(nameof(WarningText));
            RaisePropertyChanged(nameof(NumberOfDescendantsWithWarningsIncludingSelf));
            RaisePropertyChanged(nameof(NumberOfDescendantWarningsIncludingSelf));
        }

        private void Hook(IEnumerable<PModMyItem> items)
        {
            foreach (var child in items)
            {
                // A child that is already hooked is skipped so the handler is never attached
                // twice; with a debugger attached the code breaks first to flag the duplicate.
                if (!hookedChildren.Add(child))
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    continue;
                }
                child.ChildWarning.PropertyChanged += PropertyChangedHandler;
            }
        }

        private void Unhook(IEnumerable<PModMyItem> items)
        {
            foreach (PModMyItem child in items)
            {
                // Mirror of Hook: a child that was never hooked is skipped rather than detached.
                if (!hookedChildren.Remove(child))
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    continue;
                }
                child.ChildWarning.PropertyChanged -= PropertyChangedHandler;
            }
        }

        private void PropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NumberOfDescendantsWithWarningsIncludingSelf)
                || e.PropertyName == nameof(NumberOfDescendantWarningsIncludingSelf)
                || e.PropertyName == nameof(CurrentState))
            {
                // Many changes in one pass are coalesced into a single idle-time refresh instead
                // of a cascade of notifications up the tree; a child roll-up among them is
                // remembered for it.
                descendantCountsChanged |= sender is PModChildWarning;
                if (alreadyDispatched)
                {
                    return;
                }
                alreadyDispatched = true;
                void raiseValidationPropertyWithDispatching()
                {
                    // The flag is cleared before raising, so notifications caused by this refresh
                    // queue a new one instead of being dropped.
                    alreadyDispatched = false;
                    RaisePropertyChanged(nameof(IsWarningValidationFailing));
                    RaisePropertyChanged(nameof(WarningText));
                    if (descendantCountsChanged)
                    {
                        descendantCountsChanged = false;
                        // When our child changes state, we can too 🤷‍♂️
                        RaisePropertyChanged(nameof(NumberOfDescendantsWithWarningsIncludingSelf));
                        RaisePropertyChanged(nameof(NumberOfDescendantWarningsIncludingSelf));
                    }
                }
                Application.Current.Dispatcher.BeginInvoke(new Action(raiseValidationPropertyWithDispatching), DispatcherPriority.ApplicationIdle);
            }
        }

        public int NumberOfDescendantsWithWarningsIncludingSelf
        {
            get
            {
                // Sums each child's own recursive count, so one read walks the whole subtree; null
                // Items contribute 0.
                int sum = item.Items?.Sum(i => i.ChildWarning.NumberOfDescendantsWithWarningsIncludingSelf) ?? 0;
                // Adds one for this item if it has any local active warning, however many there
                // are.
                if (NumberOfLocalWarnings > 0)
                {
                    sum++;
                }
                return sum;
            }
        }

        public int NumberOfDescendantWarningsIncludingSelf
        {
            get
            {
                int sum = item.Items?.Sum(i => i.ChildWarning.NumberOfDescendantWarningsIncludingSelf) ?? 0;
                // Adds every local active warning, unlike the item count; for example 2 local
                // warnings and children totalling 3 give 5.
                sum += NumberOfLocalWarnings;
                return sum;
            }
        }

        private int NumberOfLocalWarnings
        {
            get
            {
                // Counts the item's other warnings that are failing, not hidden and not ignored;
                // unlike CurrentState, it does not consider the branch or review mode.
                return item.AllWarnings.Where(w => w != this).Where(w => w.IsWarningValidationFailing && !w.IsWarningHidden && !w.IsWarningIgnored).Count();
            }
        }
    }
}
