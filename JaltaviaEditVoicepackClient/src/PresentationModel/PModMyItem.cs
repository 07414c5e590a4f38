/*
 * Presentation node for one item in the navigation tree: it wraps a data-model MyItem for WPF
 * binding and exposes selection, expansion, checkbox, icon, warning, search-filter and
 * context-menu command state. Construction walks the Parent chain up to the PModNavigationRoot,
 * and the search applied there stamps the new node so the search filter shows it. Changes on the
 * wrapped item arrive in ReceiveWeakEvent and are raised again under the matching presentation
 * property names. The CheckboxState and Description setters report to the main form's undo buffer
 * before they write to the item. Subclasses supply children, icon keys, sort order and commands;
 * unoverridden commands return one shared inert command, and the *Visible flags test against it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Jaltavia.EditVoicepack.Client.PresentationModel.Search;
using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	public abstract class PModMyItem : INotifyPropertyChanged, IWeakEventListener, IHasVisualParent, IComparable, IComparable<PModMyItem>
	{
		/// <summary>
		/// Shared by all instances and keyed by resource key; it stores the result of the "as
		/// ImageSource" cast, so a key that is missing or not an image caches null and is not
		/// looked up again.
		/// </summary>
		private static readonly Dictionary<string, ImageSource> imageLookup = new Dictionary<string, ImageSource>();

		internal Guid ItemId { get; } = Guid.NewGuid();
		private readonly MyItem item;
		private readonly PModMyItem parent;
		private bool isSelected;
		private bool isExpanded;
		private ICollectionView itemsSearchView;
		private ICommand deleteCommandInstance;

		internal abstract PModMyItemSortOrder SortOrder { get; }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Only the navigation root may have a null item and parent; every other node needs both.
		/// The chained constructor runs first, so the parent walk and the search stamp happen
		/// before these checks.
		/// </summary>
		internal PModMyItem(MyItem item, PModMyItem parent)
			: this(parent)
		{
			if (!(this is PModNavigationRoot))
			{
				if (item == null) throw new ArgumentNullException("item");
				if (parent == null) throw new ArgumentNullException("parent");
			}
			
			if (item != null) {
				this.item = item;
				IgnoredWarnings = new PModIgnoredWarningsCollection(item.IgnoredWarnings);
				// Property changes on the item are delivered to ReceiveWeakEvent, which relays
				// them under this node's property names.
				WeakPropertyChangedEventManager.AddListener(item, this);
			}
		}

		internal PModMyItem(PModMyItem parent)
		{
			this.parent = parent;

			// Get the repeat selection search sequence index from the root
			var root = this;

			// Climbs from this node through Parent until it reaches the PModNavigationRoot; for
			// the root itself the loop does not run.
			while (!(root is PModNavigationRoot))
			{
				root = root.Parent;
			}

			var search = ((PModNavigationRoot)root).PModSearch;

			// With no search object on the root, LastSearchSequenceMatch stays null.
			if (search != null)
			{
				LastSearchSequenceMatch = search.CurrentlyAppliedSearchSequence;
			}

			ChildWarning = new PModChildWarning(this);
		}

		object IHasVisualParent.VisualParent
		{
			get { return parent; }
		}

		protected internal virtual IEnumerable<SearchField> GetSearchFields()
		{
			// The display title is indexed under the field name "Title"; subclasses can override
			// this to add further fields.
			yield return new SearchField("Title", DisplayTitle, SearchFieldOptions.Index);
			yield return new SearchField(nameof(Description), Description, SearchFieldOptions.Index);
		}

		internal MyItem Item
		{
			get { return item; }
		}

		internal PModMyItem Parent
		{
			get { return parent; }
		}

		public virtual IEnumerable<PModWarning> AllWarnings
		{
			get
			{
				// The base node yields only its child-warning aggregate; subclasses can override
				// this to add their own warnings.
				yield return ChildWarning;
			}
		}


		public PModChildWarning ChildWarning { get; }
		public PModIgnoredWarningsCollection IgnoredWarnings { get; }

		internal virtual PModDataStorage PModDataStorage
		{
			get
			{
				var item = this;

				// Has no null stop, so it must only be read on a node that is a PModDataStorage or
				// has one as an ancestor.
				while (!(item is PModDataStorage))
				{
					item = item.Parent;
				}

				return (PModDataStorage)item;
			}
		}

		internal bool IsInCustomModificationsBranch
		{
			get { return IsInSpecialGroupBranch(SpecialGroupType.Custom); }
		}

		internal bool IsInCommunityModificationsBranch
		{
			get { return IsInSpecialGroupBranch(SpecialGroupType.Community); }
		}

		public virtual bool IsInSpecialGroupBranch(SpecialGroupType specialGroup)
		{
			// The base answer comes from the parent chain: a class up the chain that overrides
			// this decides, and reaching a node with no parent gives false.
			if (Parent == null) return false;
			return Parent.IsInSpecialGroupBranch(specialGroup);
		}

		/// <summary>
		/// Walks from child up through its ancestors; the result is also true when child is this
		/// node itself. For A &gt; B &gt; C, A.IsParentOf(C) and C.IsParentOf(C) are true, and
		/// C.IsParentOf(A) is false.
		/// </summary>
		internal bool IsParentOf(PModMyItem child)
		{
			if (child == null) throw new ArgumentNullException("child");

			var result = false;

			while (child != null && result == false)
			{
				if (child == this) result = true;
				child = child.Parent;
			}

			return result;
		}
		
		public bool IsSelected
		{
			get { return isSelected; }
			set
			{
				if (isSelected != value)
				{
					isSelected = value;
					RaisePropertyChanged(nameof(IsSelected));
				}
			}
		}

		public bool IsExpanded
		{
			get { return isExpanded; }
			set
			{
				if (isExpanded != value)
				{
					isExpanded = value;
					RaisePropertyChanged(nameof(IsExpanded));
				}
			}
		}

		public virtual Visibility LoadingIndicatorVisibility => Visibility.Collapsed;

		public virtual Visibility CheckboxVisibility
		{
			get { return Visibility.Visible; }
		}

		public virtual Visibility IconVisibility
		{
			get { return Visibility.Visible; }
		}

		public virtual FontWeight TreeFontWeight
		{
			get { return FontWeights.Normal; }
		}

		public virtual bool? CheckboxState
		{
			get
			{
				// A missing item or NotIncluded maps to null (indeterminate box), Disabled to
				// false and Enabled to true; any other Inclusion value throws.
				switch (item?.Inclusion)
				{
					case null:
					case Inclusion.NotIncluded:
						return null;
					case Inclusion.Disabled:
						return false;
					case Inclusion.Enabled:
						return true;
					default:
						throw new NotImplementedException();
				}
			}
			set
			{
				// Inverse of the getter's mapping. The undo buffer hears only real changes and
				// gets them before the write; the item's resulting change comes back through
				// ReceiveWeakEvent as a CheckboxState notification.
				var newInclusion = !value.HasValue ? Inclusion.NotIncluded : (value.Value ? Inclusion.Enabled : Inclusion.Disabled);
				if (item.Inclusion != newInclusion)
				{
					MainForm.Instance.UndoBuffer.PropertyChanging(this, value);
					item.Inclusion = newInclusion;
				}
			}
		}

		public virtual bool ThreeStateCheckbox
		{
			get
			{
				// Nodes at the top, or directly under a data storage, get a two-state box; deeper
				// nodes get three states.
				if (parent == null || parent is PModDataStorage) return false;
				return true;
			}
		}

		public virtual bool IsIncluded
		{
			get { return item.IsIncluded; }
		}

		internal virtual IEnumerable<PModModification> ExportableModifications
		{
			get
			{
				// Nodes without children contribute nothing. Otherwise each child's set is
				// gathered recursively and duplicates are removed, so a modification reached by
				// two paths is exported once.
				if (Items == null) return Enumerable.Empty<PModModification>();
				return Items.SelectMany(item => item.ExportableModifications, (item, mod) => mod).Distinct();
			}
		}
		 
		public double Opacity => IsIncluded ? 1.0 : 0.5;

		public virtual ObservableCollection<PModMyItem> Items => null;

		public ICollectionView ItemsSearchView
		{
			get
			{
				// The view is built on first use. GetDefaultView returns the collection's shared
				// default view, so this filter applies wherever that default view is bound.
				if (itemsSearchView == null && Items != null)
				{
					itemsSearchView = CollectionViewSource.GetDefaultView(Items);
					itemsSearchView.Filter = o =>
					{
						var item = (PModMyItem)o;
						var appliedSearchSequence = PModSearch.CurrentlyAppliedSearchSequence;
						// With no search applied, every child is shown; otherwise only children
						// stamped with the current sequence are. For example, with sequence 3
						// applied, a child whose LastSearchSequenceMatch is 2 or null is hidden.
						return appliedSearchSequence.HasValue == false || appliedSearchSequence.Value == item.LastSearchSequenceMatch;
					};
					itemsSearchView.Refresh();
				}

				return itemsSearchView;
			}
		}

		/// <summary>
		/// Resolved by asking each parent in turn, until an override higher in the chain returns
		/// the search.
		/// </summary>
		public virtual PModSearch PModSearch => Parent.PModSearch;

		// The wait is necessary for the ItemsSearchView to refresh correctly
		public async Task<bool> RefreshItemsSearchView()
		{
			// If the view has never been built, there is nothing to refresh and false is returned.
			if (itemsSearchView != null)
			{
				// Wait for the new search results to be available before refreshing the items view
				await MainForm.Instance.Dispatcher.InvokeAsync(() => { itemsSearchView.Refresh(); }, DispatcherPriority.Background);
				return true;
			}

			return false;
		}

		public virtual string DisplayTitle
		{
			get { return item.DisplayTitle; }
			// The title is read-only at this level; binding a write to it throws unless a subclass
			// overrides the property.
			set { throw new NotSupportedException(); }
		}

		public virtual string Description
		{
			get { return item.Description; }
			set
			{
				// Skipping unchanged values keeps no-op edits out of the undo buffer.
				if (value != Description)
				{
					MainForm.Instance.UndoBuffer.PropertyChanging(this, value);
					item.Description = value;
				}
			}
		}
		 
		public virtual bool CanDelete
		{
			get { return false; }
		}

		public virtual void Delete()
		{
			throw new NotSupportedException("This item can not be deleted.");
		}

		public virtual ImageSource Icon
		{
			get
			{
				ImageSource icon = null;
				// Each key is resolved from application resources once and cached; a null key
				// yields no icon.
				var key = IconResourceKey;

				if (key != null)
				{
					if (!imageLookup.ContainsKey(key)) imageLookup.Add(key, Application.Current.Resources[key] as ImageSource);
					icon = imageLookup[key];
				}

				return icon;
			}
		}

		public virtual ImageSource IconOverlay
		{
			get
			{
				ImageSource icon = null;
				var key = IconOverlayResourceKey;

				if (key != null)
				{
					if (!imageLookup.ContainsKey(key)) imageLookup.Add(key, Application.Current.Resources[key] as ImageSource);
					icon = imageLookup[key];
				}

				return icon;
			}
		}

		public virtual Thickness IconMargin
		{
			get { return new Thickness(0); }
		}

		public virtual string IconResourceKey
		{
			get { return null; }
		}

		protected virtual string IconOverlayResourceKey
		{
			get { return null; }
		}

		public virtual Thickness TreeItemMargin => new Thickness();
		
		public override string ToString()
		{
			return DisplayTitle;
		}

		protected void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public override bool Equals(object obj)
		{
			// Two wrappers around equal items count as equal even if they are different nodes. A
			// node without an item (the root) falls back to reference equality, and GetHashCode
			// returns 0 for it to match.
			var myItem = obj as PModMyItem;

			if (myItem != null)
				if (item != null) return item.Equals(myItem.Item);

			return base.Equals(obj);
		}

		public override int GetHashCode()
		{
			if (item == null) return 0;
			return item.GetHashCode();
		}

		public virtual bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (managerType == typeof(WeakPropertyChangedEventManager))
			{
				if (sender == item)
				{
					switch (((PropertyChangedEventArgs)e).PropertyName)
					{
						// Inclusion is surfaced as CheckboxState, and IsIncluded also raises
						// Opacity because Opacity is computed from it. Names that are not listed
						// are ignored, and true is returned in every case.
						case nameof(item.Inclusion):
							RaisePropertyChanged(nameof(CheckboxState));
							break;
						case nameof(item.DisplayTitle):
							RaisePropertyChanged(nameof(DisplayTitle));
							break;
						case "Title":
							RaisePropertyChanged("Title");
							break;
						case nameof(item.Description):
							RaisePropertyChanged(nameof(Description));
							break;
						case nameof(item.IsIncluded):
							RaisePropertyChanged(nameof(IsIncluded));
							RaisePropertyChanged(nameof(Opacity));
							break;
					}
				}
			}

			return true;
		}

		public int CompareTo(PModMyItem other)
		{
			// A null other gives 1, so this node sorts after null. Equal items compare as 0;
			// otherwise SortOrder decides first and then a culture-aware title compare. For
			// example, two nodes with the same SortOrder titled "Alpha" and "Beta" sort Alpha
			// first.
			if (other == null) return 1;
			if (other.Equals(this)) return 0;
			var result = SortOrder.CompareTo(other.SortOrder);
			if (result == 0) result = string.Compare(DisplayTitle, other.DisplayTitle, StringComparison.CurrentCulture);
			return result;
		}

		public int CompareTo(object obj)
		{
			return CompareTo(obj as PModMyItem);
		}

		#region Commands

		/// <summary>
		/// Ignores the command parameter and passes the captured instance to both delegates, so one
		/// command object stays tied to one node.
		/// </summary>
		protected class CommandInnerClass<T> : ICommand
		{
			private readonly T instance;
			private readonly ExecuteDelegate execute;
			private readonly CanExecuteDelegate canExecute;

			public delegate void ExecuteDelegate(T item);
			public delegate bool CanExecuteDelegate(T item);

			public CommandInnerClass(T instance, ExecuteDelegate execute, CanExecuteDelegate canExecute)
			{
				this.instance = instance;
				this.execute = execute;
				this.canExecute = canExecute;
			}

			public void Execute(object parameter)
			{
				execute(instance);
			}

			public bool CanExecute(object parameter)
			{
				return canExecute(instance);
			}

			public event EventHandler CanExecuteChanged;
		}

		/// <summary>
		/// Cannot execute and does nothing. Each instance's command properties return this object
		/// unless overridden, and the *Visible flags test for it by reference.
		/// </summary>
		private readonly ICommand dummyCommand = new CommandInnerClass<object>(null, item => { }, item => false);

		public virtual ICommand NewModificationCommand
		{
			get { return dummyCommand; }
		}

		public virtual ICommand NewGroupCommand
		{
			get { return dummyCommand; }
		}

		public virtual ICommand GroupPropertiesCommand
		{
			get { return dummyCommand; }
		}

		public bool NewModificationCommandVisible
		{
			get { return NewModificationCommand != dummyCommand; }
		}

		public bool NewGroupCommandVisible
		{
			get { return NewGroupCommand != dummyCommand; }
		}

		public bool GroupPropertiesCommandVisible
		{
			get { return GroupPropertiesCommand != dummyCommand; }
		}

		public virtual ICommand ExportModificationCommand
		{
			get { return dummyCommand; }
		}

		public bool ExportModificationCommandVisible
		{
			get { return ExportModificationCommand != dummyCommand; }
		}

		public bool UploadModificationCommandVisible
		{
			// Also requires the administrator flag on the license, so non-administrators never see
			// upload even when a subclass supplies the command.
			get { return EditVoicepackLicense.Instance.IsAdministrator && UploadModificationCommand != dummyCommand; }
		}

		public virtual ICommand UploadModificationCommand
		{
			get { return dummyCommand; }
		}

		public bool TopMenuSeparatorVisible
		{
			// Group properties and upload are not counted, so those entries alone don't show the
			// separator.
			get { return ExportModificationCommandVisible || NewModificationCommandVisible || NewGroupCommandVisible; }
		}

		public virtual Visibility GroupAssignmentCheckboxVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual bool IsGroupAssignmentCheckboxEnabled
		{
			get { return false; }
		}

		public virtual bool IsCurrentModificationAssignedToGroup
		{
			get { return false; }
			set
			{
				// Writing false is accepted and ignored; only an attempt to assign membership
				// throws.
				if (value)
				{
					throw new NotSupportedException("Group membership can't be set on this item type");
				}
			}
		}

		#endregion

		public ICommand DeleteCommand
		{
			get
			{
				if (deleteCommandInstance == null)
				{
					// Built once per node; CanExecute reads CanDelete each time WPF asks, so
					// subclass overrides of CanDelete and Delete take effect.
					deleteCommandInstance = new CommandInnerClass<PModMyItem>(this, myItem => myItem.Delete(), myItem => myItem.CanDelete);
				}

				return deleteCommandInstance;
			}
		}

		/// <summary>
		/// Sequence number of the search that last matched this node, or null if none has;
		/// ItemsSearchView's filter compares it with the applied sequence.
		/// </summary>
		internal int? LastSearchSequenceMatch { get; set; }
	}
}
