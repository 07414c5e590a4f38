/*
 * Keeps an observable list of presentation wrappers in two-way sync with a group's underlying
 * child groups and modifications. The constructor subscribes to both source lists and to its own
 * CollectionChanged, then builds the list: forced children first, then wrapped groups and
 * modifications, sorted together. Additions and removals in the source lists are mirrored into
 * this list, and edits to this list are written back to the source. Contains checks on each side
 * keep an item that is already present from being added or removed twice.
 */
namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;

    using DataModel;
    using DataModel.Collections;

    internal class PModGroupChildItemCollection : ObservableCollection<PModMyItem>, IHasVisualParent
    {
        private readonly PModGroup group;
        private readonly IEnumerable<PModMyItem> forcedChildItems;

        public PModGroupChildItemCollection(PModGroup group)
            : this(group, null)
        {
        }

        public PModGroupChildItemCollection(PModGroup group, IEnumerable<PModMyItem> forcedChildItems)
        {
            this.group = group;
            // A null argument becomes an empty array, so ResetList can enumerate the forced
            // children without a null check.
            this.forcedChildItems = forcedChildItems ?? new PModMyItem[] { };

            var underlyingGroup = group.Item;
            underlyingGroup.Modifications.ListChanged += ModificationSourceCollectionChangedHandler;
            underlyingGroup.Groups.ListChanged += GroupSourceCollectionChangedHandler;
            CollectionChanged += PModCollectionChangedHandler;

            this.ResetList();
        }

        private void ResetList()
        {
            // The handler is detached while rebuilding because Clear raises a Reset, which the
            // handler rejects by throwing, and the re-adds would otherwise be written back into
            // the source lists. The finally block reattaches it even if wrapping or sorting
            // throws.
            this.CollectionChanged -= this.PModCollectionChangedHandler;

            try
            {
                this.Clear();

                var items = new List<PModMyItem>();

                foreach (var forcedChild in this.forcedChildItems)
                {
                    items.Add(forcedChild);
                }

                foreach (var g in this.group.Item.Groups)
                {
                    items.Add(new PModGroup(g, this.group));
                }

                foreach (var m in this.group.Item.Modifications)
                {
                    items.Add(new PModModification(m, this.group));
                }

                // Only this initial build is sorted; items added later by the source handlers are
                // appended at the end.
                items.Sort();

                foreach (var item in items)
                    Add(item);
            }
            finally
            {
                this.CollectionChanged += this.PModCollectionChangedHandler;
            }
        }

        private void ModificationSourceCollectionChangedHandler(object sender, ListChangedEventArgs<Modification> e)
        {
            this.SourceCollectionChangedHandler(e.Action, e.Item);
        }

        private void GroupSourceCollectionChangedHandler(object sender, ListChangedEventArgs<Group> e)
        {
            this.SourceCollectionChangedHandler(e.Action, e.Item);
        }

        private void SourceCollectionChangedHandler(ListAction action, MyItem item)
        {
            if (action == ListAction.Remove)
            {
                // ToList takes a snapshot first, so the collection is not modified while Where is
                // still enumerating it.
                var toRemove = this.Items.Where(child => item == child.Item).ToList();
                foreach (var r in toRemove) this.Remove(r);
            }

            if (action == ListAction.Add)
            {
                // Wrappers with a null Item, such as forced children, are left out. Two wrappers
                // sharing the same Item would make ToDictionary throw.
                var existing = this.Where(it => it.Item != null).ToDictionary(it => it.Item);

                // A single-element sequence filtered against the existing items, so an item that
                // is already wrapped is not added again.
                var newItems = (new[] { item })
                    .Where(newItem => !existing.ContainsKey(newItem));

                foreach (var newItem in newItems)
                {
                    PModMyItem wrapped;

                    // Anything that is not a Group is cast to Modification, so any other MyItem
                    // subtype would throw here.
                    var group = newItem as Group;
                    if (group != null)
                        wrapped = new PModGroup(group, this.group);
                    else
                        wrapped = new PModModification((Modification)newItem, this.group);

                    this.Add(wrapped);
                }
            }
        }

        private void PModCollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
                throw new NotImplementedException();

            var gr = this.group.Item;

            // Removed wrappers are removed from the source only while the source still contains
            // their item, which skips removals that started in the source.
            if (e.OldItems != null)
            {
                var oldModItems =
                    from item in e.OldItems.Cast<object>()
                    where item is PModModification
                    select new { item, mod = ((PModModification)item).Item }
                    into a
                    where gr.Modifications.Contains(a.mod)
                    select a.mod;

                foreach (var mod in oldModItems)
                {
                    gr.Modifications.Remove(mod);
                }

                var oldGroupItems =
                    from item in e.OldItems.Cast<object>()
                    where item is PModGroup
                    select new { item, grp = ((PModGroup)item).Item }
                    into a
                    where gr.Groups.Contains(a.grp)
                    select a.grp;

                foreach (var grp in oldGroupItems)
                    gr.Groups.Remove(grp);
            }

            // New wrappers are added to the source only if their item is missing. A wrapper that
            // is neither a PModGroup nor a PModModification is ignored.
            if (e.NewItems != null)
            {
                foreach (PModMyItem item in e.NewItems)
                {
                    var asGroup = item as PModGroup;

                    if (asGroup != null)
                    {
                        if (!gr.Groups.Contains(asGroup.Item))
                            gr.Groups.Add(asGroup.Item);
                    }

                    var asMod = item as PModModification;

                    if (asMod != null)
                    {
                        if (!gr.Modifications.Contains(asMod.Item))
                            gr.Modifications.Add(asMod.Item);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the owning group wrapper passed to the constructor.
        /// </summary>
        public object VisualParent
        {
            get { return this.group; }
        }
    }
}
