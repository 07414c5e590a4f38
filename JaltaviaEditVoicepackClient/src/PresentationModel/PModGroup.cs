/*
 * Presents a model Group as a tree node. Its child collection is built lazily and can include a
 * placeholder group for the modification type the group can create. Icons are chosen from the
 * display title, and commands add modifications, add groups or edit group properties. Creating,
 * deleting and editing groups, and the group-assignment checkbox, need FileDataMapper.IsReview and
 * an administrator license. Structural changes are recorded in MainForm.Instance.UndoBuffer
 * together with the item's list index, so they can be undone in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Jaltavia.EditVoicepack.Client.Properties;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using FlightSimulatorDefinitions = Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    public class PModGroup : PModMyItem
    {
        private PModGroupChildItemCollection items;
        private ICommand newModificationCommand;
        private ICommand newGroupCommand;
        private ICommand groupPropertiesCommand;
        /// <summary>
        /// Remembers which MainForm the selection handler was attached to, so the handler is
        /// attached once per form instance.
        /// </summary>
        private MainForm hookedMainForm;
        
        internal PModGroup(Group group, PModMyItem parent)
            : base(group, parent)
        {}

        public new Group Item
        {
            get { return (Group)base.Item; }
        }

        internal override PModMyItemSortOrder SortOrder
        {
            get
            {
                // Ids are compared with the two special groups so that those groups get their own
                // sort positions ahead of ordinary groups.
                if (Item.Storage.GetSpecialGroup(SpecialGroupType.CommunityModifications).Id == Item.Id) {
                    return PModMyItemSortOrder.CommunityModifications;
                } else if (Item.Storage.GetSpecialGroup(SpecialGroupType.MyModifications).Id == Item.Id) {
                    return PModMyItemSortOrder.CustomModifications;
                } else 
                    return PModMyItemSortOrder.Group;
            }
        }

        /// <summary>
        /// If this group is not the requested special group, the parent node is asked, so the check
        /// climbs the tree until a match or a node without a parent.
        /// </summary>
        public override bool IsInSpecialGroupBranch(SpecialGroupType specialGroup)
        {
            if (Item.Storage.GetSpecialGroup(specialGroup).Id == Item.Id) {
                return true;
            } else if (Parent == null) {
                return false;
            } else
                return Parent.IsInSpecialGroupBranch(specialGroup);
        }

        public override ObservableCollection<PModMyItem> Items
        {
            get
            {
                // Created on first access. NewModification and NewGroup rely on it holding a
                // wrapper for a model child right after that child is added to Item.
                if (items == null)
                {
                    items = new PModGroupChildItemCollection(this, ForcedChildNodes);
                }
                return items;
            }
        }

        public virtual IEnumerable<PModMyItem> ForcedChildNodes {
            get {
                // Authored, KeyValue and XmlTree groups get one placeholder group of that type;
                // other types get none. A new array is built on each read.
                switch(Item.CanCreate)
                {
                    case ModificationType.Authored:
                    case ModificationType.KeyValue:
                    case ModificationType.XmlTree:
                        return new PModMissingItemsGroup[] { new PModMissingItemsGroup(Item.CanCreate, this) };
                    default:
                        return new PModMyItem[0];
                }
            }
        }

        public bool CanCreateChildModifiation
        {
            get { return (Item.CanCreate != ModificationType.None); }
        }

        public ModificationType CanCreate
        {
            get { return Item.CanCreate; }
        }

        public override bool CanDelete
        {
            // A node without a parent cannot be deleted, so top-level nodes stay even in review
            // mode.
            get { return FileDataMapper.IsReview && EditVoicepackLicense.Instance.IsAdministrator && Parent != null; }
        }

        public override void Delete()
        {
            if (!CanDelete) return;
            // The index is taken before removal so the undo buffer can put the group back at the
            // same position.
            var group = (Group)Parent.Item;
            int index = group.Groups.IndexOf(Item);
            if (index < 0)
                Debug.Assert(false);
            else
            {
                group.Groups.Remove(Item);
                MainForm.Instance.UndoBuffer.ListItemRemoved(group.Groups, Item, index);
            }
        }

        #region Plugin Modification Handling

		/// <summary>
		/// Uses the group's own identifier, else the nearest ancestor group's; it throws when no
		/// group up the chain has one.
		/// </summary>
		public FlightSimulatorDefinitions.GvpContentIdentifier GvpContentIdentifier => Item?.GvpContentIdentifier ?? (Parent as PModGroup)?.GvpContentIdentifier ?? throw new Exception("Unable to get the GvpContentIdentifier");

		#endregion Plugin Modification Handling

		/// <summary>
		/// Pre-order walk that skips non-group children: children A (holding A1) and B yield A, A1,
		/// B.
		/// </summary>
		public IEnumerable<PModGroup> DescendentGroups
        {
            get { return Items.Where(item => item is PModGroup).
                Cast<PModGroup>().Select(group => new[] {group}.Concat(group.DescendentGroups)).SelectMany(group => group); }
        }

        #region CommunityModifications Assignment

        public override Visibility GroupAssignmentCheckboxVisibility
        {
            get
            {
                // Shown only for administrators in review mode, on groups in the community branch
                // whose content identifier matches the selected modification's.
                var selectedMod = MainForm.Instance.Navigator.SelectedItem as PModModification;
                return selectedMod !=null && FileDataMapper.IsReview && EditVoicepackLicense.Instance.IsAdministrator && 
                    IsInCommunityModificationsBranch && selectedMod.GvpContentIdentifier == GvpContentIdentifier
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public override bool IsGroupAssignmentCheckboxEnabled
        {
            get
            {
                if (!EditVoicepackLicense.Instance.IsAdministrator) return false;
                var selectedMod = MainForm.Instance.Navigator.SelectedItem as PModModification;
                if (selectedMod == null) return false;
                // Disabled in the group whose child is the selected node itself (same reference),
                // so that node cannot be removed through its own checkbox.
                return Items.OfType<PModModification>().All(m => selectedMod != m);
            }
        }

        public override bool IsCurrentModificationAssignedToGroup
        {
            get
            {
                if (!EditVoicepackLicense.Instance.IsAdministrator) return false;
                // The getter attaches the handler lazily, so the three checkbox properties
                // re-notify whenever the tree selection changes.
                if (MainForm.Instance != hookedMainForm) { // subscribe to selection change events
                    MainForm.Instance.Navigator.treeView.SelectedItemChanged += 
                        delegate {
                            RaisePropertyChanged(nameof(GroupAssignmentCheckboxVisibility));
                            RaisePropertyChanged(nameof(IsGroupAssignmentCheckboxEnabled));
                            RaisePropertyChanged(nameof(IsCurrentModificationAssignedToGroup));
                        };
                    hookedMainForm = MainForm.Instance; // keeps track of whether the event subscription has already been assigned.
                }
                var selectedMod = MainForm.Instance.Navigator.SelectedItem as PModModification;
                if (selectedMod == null) return false;
                // Matches by Id, not by reference, so a copy of the selected modification placed
                // in this group counts as assigned.
                return Items.OfType<PModModification>().Any(m => m.Id == selectedMod.Id);
            }
            set
            {
                // Setting the current state again does nothing; a match is therefore certain in
                // the removal branch below.
                if (value == IsCurrentModificationAssignedToGroup) return;
                var selectedMod = MainForm.Instance.Navigator.SelectedItem as PModModification;
                if (selectedMod == null) return;
                if (!value) {
                    var matchingItem = Items.OfType<PModModification>().FirstOrDefault(m => m.Id == selectedMod.Id);
                    // The removal is recorded before Remove, so IndexOf still returns the item's
                    // current position.
                    MainForm.Instance.UndoBuffer.ListItemRemoved(Items, matchingItem, Items.IndexOf(matchingItem));
                    Items.Remove(matchingItem);
                } else
                {
                    // Adds a new wrapper around the selected modification to this group; the
                    // insertion is recorded after Add, so IndexOf finds it.
                    PModModification newPModMod = new PModModification(selectedMod, this);
                    Items.Add(newPModMod);
                    MainForm.Instance.UndoBuffer.ListItemInserted(Items, newPModMod, Items.IndexOf(newPModMod));
                }
                // The selected modification's timestamp is updated on both the assign and the
                // unassign path.
                selectedMod.UpdateTimeStamp();
            }
        }

        #endregion CommunityModifications Assignment

        public override string IconResourceKey
        {
            get
            {
                // Groups without their own icon inherit their parent's, so a subgroup under
                // "Airports" also shows "AirportIcon".
                var iconResourceKey = SpecifiedIconResourceKey;
                if (iconResourceKey == null && Parent != null && Parent is PModGroup)
                    iconResourceKey = ((PModGroup)Parent).IconResourceKey;
                return iconResourceKey;
            }
        }

        private string SpecifiedIconResourceKey
        {
            get
            {
                // Only these exact display titles select an icon; any other title yields null and
                // inherits from the parent.
                switch (DisplayTitle)
                {
                    case "Airports": return "AirportIcon";
                    case "ICAO": return "AirportIcon";
                    case "Aircrafts":
                    case "Models": return "AircraftTypeIcon";
                    case "Manufacturers": return "ManufacturerIcon";
                    case "Agent Names": return "AgentIcon";
                    case "Phraseology": return "PhraseologyIcon";
                    case "Telephony Designators": return "TelephonyIcon";
                    case "My Modifications": return "MyModificationsIcon";
                    case "Community Modifications": return "CommunityModificationsIcon";
                    default: return null;
                }
            }
        }

        public override Thickness IconMargin
        {
            get
            {
                double horizOffset = 0.0;
                switch (IconResourceKey)
                {
                    case "AirportIcon":
                        horizOffset = 1.5;
                        break;
                    case "ManufacturerIcon":
                        horizOffset = 1.0;
                        break;
                    case "MyModificationsIcon":
                        horizOffset = 1.1;
                        break;
                    case "PhraseologyIcon":
                        horizOffset = 0.2;
                        break;
                }
                // The chosen offset is applied to all four sides of the margin; unlisted icons get
                // zero.
                return new Thickness(horizOffset);
            }
        }

        public override ImageSource IconOverlay
        {
            get
            {
                if (IconOverlayResourceKey != null) return base.IconOverlay;
                return null;
            }
        }

        protected override string IconOverlayResourceKey
        {
            // The folder overlay appears on every group without a title-based icon of its own,
            // including groups that inherit one.
            get { return SpecifiedIconResourceKey == null ? "SimpleFolderIcon" : null; }
        }

        /// <summary>
        /// Yields this group (if asked), then each parent upward, stopping at the first parent that
        /// is not a PModGroup.
        /// </summary>
        public IEnumerable<PModGroup> Ancestors(bool includeSelf)
        {
            if (includeSelf) yield return this;
            var parentGroup = Parent as PModGroup;
            if (parentGroup != null)
                foreach (var ancestor in parentGroup.Ancestors(true)) yield return ancestor;
        }

        internal PModModification NewModification()
        {
            return NewModification("NEW");
        }

        /// <summary>
        /// The new modification takes the group's CanCreate type and the last used author. Adding
        /// it to the model makes its wrapper appear in Items, which is then recorded for undo.
        /// Ancestors are expanded so the new node is visible, and it is selected and flagged as
        /// newly created.
        /// </summary>
        internal PModModification NewModification(string identifier)
        {
            if (!CanCreateChildModifiation) throw new NotSupportedException("Unable to add modifications to this type");
            var newMod = new Modification(Item.CanCreate, identifier, Item.Storage, GvpContentIdentifier);
            newMod.Author = Settings.Default.LastUsedModAuther;
            Item.Modifications.Add(newMod);
            var newModWrapper = Items.Where(pModItem => pModItem.Item == newMod).First() as PModModification;
            MainForm.Instance.UndoBuffer.ListItemInserted(Items, newModWrapper, Items.IndexOf(newModWrapper));
            foreach (var ancestor in Ancestors(true))
                ancestor.IsExpanded = true;
            newModWrapper.IsSelected = true;
            newModWrapper.IsNewlyCreated = true;
            return newModWrapper;
        }

        internal PModGroup NewGroup()
        {
            if (!FileDataMapper.IsReview || !EditVoicepackLicense.Instance.IsAdministrator)
                throw new NotSupportedException("Insufficient rights to create a group");
            // The lookup below relies on this constructor attaching the new group under Item, so
            // its wrapper already exists in Items.
            var newGroup = new Group("New Group", Item);
            var newGroupWrapper = Items.Where(pModItem => pModItem.Item == newGroup).First() as PModGroup;
            MainForm.Instance.UndoBuffer.ListItemInserted(Items, newGroupWrapper, Items.IndexOf(newGroupWrapper));
            foreach (var ancestor in Ancestors(true))
                ancestor.IsExpanded = true;
            newGroupWrapper.IsSelected = true;
            return newGroupWrapper;
        }

        public override ICommand NewModificationCommand
        {
            get
            {
                // The command is built on first use and then reused; it can run only while the
                // group can create modifications.
                return newModificationCommand ?? (newModificationCommand = new CommandInnerClass<PModGroup>(this,
                    group => group.NewModification(), group => group.CanCreateChildModifiation));
            }
        }

        public override ICommand NewGroupCommand
        {
            get
            {
                // Without review mode and administrator rights, the base command is returned
                // instead of the group-creation command.
                if (!FileDataMapper.IsReview || !EditVoicepackLicense.Instance.IsAdministrator)
                    return base.NewGroupCommand;
                return newGroupCommand ?? (newGroupCommand = new CommandInnerClass<PModGroup>(this, group => group.NewGroup(), 
                    group => FileDataMapper.IsReview && EditVoicepackLicense.Instance.IsAdministrator));
            }
        }

        public override ICommand GroupPropertiesCommand
        {
            get
            {
                if (!FileDataMapper.IsReview || !EditVoicepackLicense.Instance.IsAdministrator)
                    return base.NewGroupCommand;
                return groupPropertiesCommand ?? (groupPropertiesCommand = new CommandInnerClass<PModGroup>(this, group => SetGroupProperties(),
                    group => FileDataMapper.IsReview && EditVoicepackLicense.Instance.IsAdministrator));
            }
        }

        /// <summary>
        /// The dialog starts with the current title and description; they are written back only
        /// when it returns true, so cancelling leaves the group unchanged.
        /// </summary>
        private void SetGroupProperties()
        {
            var dialog = new GroupProperties();
            dialog.TitleTextBox.Text = Item.Title;
            dialog.DescriptionTextBox.Text = Item.Description;
            var dialogResult = dialog.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                Item.Title = dialog.TitleTextBox.Text;
                Item.Description = dialog.DescriptionTextBox.Text;
            }
        }
    }
}
