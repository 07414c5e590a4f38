using System.Collections.Generic;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A node of the modification tree holding child groups and modifications; a modification may
    /// be held by several groups.
    /// </summary>
    public class Group : MyItem
    {
        private readonly bool isRoot;
        private string title;

        /// <summary>
        /// A new group (new Id, <see cref="Inclusion.NotIncluded"/>) that appends itself to
        /// <paramref name="parent"/>'s <see cref="Groups"/> and takes its content family.
        /// </summary>
        public Group(string title, Group parent)
            : base(Inclusion.NotIncluded)
        {
            this.title = title;
            Groups.ListChanged += GroupsChanged;
            Modifications.ListChanged += ModificationsChanged;
            if (parent != null)
            {
                GvpContentIdentifier = parent.GvpContentIdentifier;
                parent.Groups.Add(this);
            }
        }

        /// <summary>
        /// The root of a tree (the data storage).
        /// </summary>
        protected internal Group(GvpContentIdentifier gvpContentIdentifier)
            : this(null, null)
        {
            isRoot = true;
            GvpContentIdentifier = gvpContentIdentifier;
        }

        public string Title
        {
            get { return title; }
            set { Set(ref title, value, nameof(Title), nameof(DisplayTitle)); }
        }

        public override string DisplayTitle => title;

        /// <summary>
        /// The group whose <see cref="Groups"/> holds this one; null for the root and for a removed
        /// group.
        /// </summary>
        public Group Parent { get; private set; }

        public EventedList<Group> Groups { get; } = new EventedList<Group>();

        public EventedList<Modification> Modifications { get; } = new EventedList<Modification>();

        /// <summary>
        /// The type of the modifications that may be created in this group (None: no creation).
        /// </summary>
        public ModificationType CanCreate { get; internal set; }

        public GvpContentIdentifier GvpContentIdentifier { get; internal set; }

        /// <summary>
        /// This group and every group below it, each before its own children.
        /// </summary>
        public IEnumerable<Group> Descendents => new[] { this }.Concat(Groups.SelectMany(group => group.Descendents));

        public override DataStorage Storage => Parent == null ? this as DataStorage : Parent.Storage;

        /// <summary>
        /// The nearest own choice (<see cref="Inclusion.Enabled"/> or <see cref="Inclusion.Disabled"/>)
        /// up the parent chain, included when there is none; never included outside a tree.
        /// </summary>
        public override bool IsIncluded
        {
            get
            {
                bool? choice = null;
                for (var group = this; ; group = group.Parent)
                {
                    if (choice == null && group.Inclusion != Inclusion.NotIncluded)
                    {
                        choice = group.Inclusion == Inclusion.Enabled;
                    }
                    if (group.Parent == null)
                    {
                        return group.isRoot && (choice ?? true);
                    }
                }
            }
        }

        internal override IEnumerable<MyItem> InclusionDependents =>
            Descendents.SelectMany(group => group.Modifications.Cast<MyItem>().Prepend(group));

        /// <summary>
        /// Keeps a child's <see cref="Parent"/> in step: an inserted group gets this parent (a group
        /// added elsewhere moves there), a removed one loses it unless it is still listed here.
        /// </summary>
        private void GroupsChanged(object sender, ListChangedEventArgs<Group> e)
        {
            var child = e.Item;
            var newParent = e.Action == ListAction.Insert ? this : null;
            if (child.Parent == newParent || newParent == null && (child.Parent != this || Groups.Contains(child)))
            {
                return;
            }
            var before = TakeIncluded(child.InclusionDependents);
            child.Parent = newParent;
            RaiseIncludedChanges(before);
        }

        private void ModificationsChanged(object sender, ListChangedEventArgs<Modification> e)
        {
            var modification = e.Item;
            if (e.Action == ListAction.Insert ? modification.Groups.Contains(this) : Modifications.Contains(modification))
            {
                return;
            }
            var before = TakeIncluded(new[] { modification });
            if (e.Action == ListAction.Insert)
            {
                modification.Groups.Add(this);
            }
            else
            {
                modification.Groups.Remove(this);
            }
            RaiseIncludedChanges(before);
        }
    }
}
