/*
 * Shows one required voicepack identifier that has no modification yet, listing the aircraft cfg
 * files, and the entries inside them, that ask for it. The constructor subscribes to the
 * identifier's owner list and to each owner, and ReceiveWeakEvent turns every list or property
 * change into a call to Resync. Resync sets a flag and queues a single PerformResync on the UI
 * dispatcher, so a burst of changes leads to one rebuild. PerformResync keeps the
 * hookedAircraftCfgs map and the AircraftCfgFiles rows in step with the current owners and updates
 * each file's Entries. The nested row types carry the values shown for each file and entry.
 */
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    /// <summary>
    /// A leaf item in the missing-items group whose only action is to create a modification named
    /// after the identifier.
    /// </summary>
    public class PModMissingModification : PModMyItem, IWeakEventListener
    {
        public PModMissingModification(RequiredGvpIdentifier requiredGvpIdentifier, PModMissingItemsGroup parent)
            : base(parent)
        {
            this.requiredGvpIdentifier = requiredGvpIdentifier;
            // Drops everything up to and including the first space: an identifier "X Y" becomes
            // "Y". With no space, IndexOf gives -1, so the whole identifier is kept.
            identifierWithoutPrefix = requiredGvpIdentifier.GvpIdentifier.Substring(requiredGvpIdentifier.GvpIdentifier.IndexOf(' ') + 1);

            // The identifier is either file-level or entry-level; any other type makes the
            // constructor throw.
            RequiredGvpIdentifierForAircraftCfg forAircraftCfg = requiredGvpIdentifier as RequiredGvpIdentifierForAircraftCfg;
            RequiredGvpIdentifierForAircraftCfgEntry forAircraftCfgEntry = requiredGvpIdentifier as RequiredGvpIdentifierForAircraftCfgEntry;

            if (forAircraftCfg != null)
            {
                // Inserts and removes on the owner list arrive in ReceiveWeakEvent; the loop then
                // hooks the owners that already exist.
                WeakListChangedEventManager<MonitoredAircraftCfgFile>.AddListener(forAircraftCfg.OwningAircractCfgFiles, this);

                foreach (MonitoredAircraftCfgFile cfgFile in forAircraftCfg.OwningAircractCfgFiles)
                {
                    // Each call may queue a resync, but the pending flag means all of them share
                    // one pass.
                    HookItem(cfgFile);
                }
            }
            else if (forAircraftCfgEntry != null)
            {
                WeakListChangedEventManager<AircraftCfgEntry>.AddListener(forAircraftCfgEntry.OwningAircractCfgEntries, this);

                foreach (AircraftCfgEntry cfgEntry in forAircraftCfgEntry.OwningAircractCfgEntries)
                {
                    // Hooks the entry's owning file as well as the entry itself, so the file gets
                    // a row.
                    HookItem(cfgEntry);
                }
            }
            else
            {
                throw new NotSupportedException("Unsupported gvp identifier type");
            }
        }

        internal override PModMyItemSortOrder SortOrder
        {
            get { return PModMyItemSortOrder.MissingModifications; }
        }

        /// <summary>
        /// Returned by Items, so this node never shows children in the tree.
        /// </summary>
        readonly ObservableCollection<PModMyItem> emptyChildCollection = new ObservableCollection<PModMyItem>();

        /// <summary>
        /// The rows bound for display, rebuilt by PerformResync; a newly hooked file's row appears
        /// here only after the next pass.
        /// </summary>
        public ObservableCollection<PModAircraftCfg> AircraftCfgFiles { get; } = new ObservableCollection<PModAircraftCfg>();
        /// <summary>
        /// Maps every hooked file to its row. Between passes, HookItem can add files whose rows are
        /// not yet listed; PerformResync replaces the whole map.
        /// </summary>
        Dictionary<MonitoredAircraftCfgFile, PModAircraftCfg> hookedAircraftCfgs = new Dictionary<MonitoredAircraftCfgFile, PModAircraftCfg>();

        public override string DisplayTitle
        {
            get { return identifierWithoutPrefix; }
        }

        public override string Description
        {
            get { return "Create a new modification your flight simulator can use."; }
        }

        public override ObservableCollection<PModMyItem> Items
        {
            get { return emptyChildCollection; }
        }

        public override bool IsIncluded
        {
            get { return true; }
        }

        public override bool CanDelete
        {
            get { return false; }
        }

        public override Visibility CheckboxVisibility
        {
            get { return Visibility.Hidden; }
        }

        public override string IconResourceKey
        {
            // Uses the parent group's icon, with the "Missing" overlay below.
            get { return Parent.IconResourceKey; }
        }

        protected override string IconOverlayResourceKey
        {
            get { return "Missing"; }
        }

        ICommand newModificationCommand;
        public override ICommand NewModificationCommand
        {
            get
            {
                if (newModificationCommand == null)
                {
                    // Created on first access and cached; the can-execute check is always true.
                    newModificationCommand = new CommandInnerClass<PModMissingModification>
                    (
                        this,
                        missing => missing.NewModification(),
                        missing => missing.CanCreateChildModifiation
                    );
                }

                return newModificationCommand;
            }
        }

        public bool CanCreateChildModifiation
        {
            get { return true; }
        }

        internal PModModification NewModification()
        {
            // Assumes the parent's parent is a PModGroup; the cast throws otherwise. The new
            // modification is named with the prefix-stripped identifier.
            PModGroup group = (PModGroup)Parent.Parent;

            return group.NewModification(DisplayTitle);
        }

        readonly RequiredGvpIdentifier requiredGvpIdentifier;
        readonly string identifierWithoutPrefix;
        /// <summary>
        /// True from the moment a pass is queued until PerformResync starts.
        /// </summary>
        bool resyncNeeded = false;

        /// <summary>
        /// Routes list changes and property changes to hooking and resync. A removed file is left
        /// to PerformResync, which drops files no longer among the owners and unsubscribes them. A
        /// removed entry is unhooked directly, but its file stays hooked until a pass finds no
        /// owners left in it. Any list action other than insert or remove throws; every other path
        /// returns true.
        /// </summary>
        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (sender is EventedList<MonitoredAircraftCfgFile> && e is ListChangedEventArgs<MonitoredAircraftCfgFile>)
            {
                ListAction action = (e as ListChangedEventArgs<MonitoredAircraftCfgFile>).Action;
                MonitoredAircraftCfgFile cfgFile = (e as ListChangedEventArgs<MonitoredAircraftCfgFile>).Item;

                switch (action)
                {
                    case ListAction.Insert:
                        HookItem(cfgFile);
                        break;

                    case ListAction.Remove:
                        Resync();
                        break;

                    default: throw new NotSupportedException("Unknown list action: " + action.ToString());
                }
            }

            if (sender is EventedList<AircraftCfgEntry> && e is ListChangedEventArgs<AircraftCfgEntry>)
            {
                ListAction action = (e as ListChangedEventArgs<AircraftCfgEntry>).Action;
                AircraftCfgEntry cfgEntry = (e as ListChangedEventArgs<AircraftCfgEntry>).Item;

                switch (action)
                {
                    case ListAction.Insert:
                        HookItem(cfgEntry);
                        break;

                    case ListAction.Remove:
                        UnhookItem(cfgEntry);
                        break;

                    default: throw new NotSupportedException("Unknown list action: " + action.ToString());
                }
            }

            // A hooked file or entry changed a value its rows show, e.g. its ATC model.
            if (e is PropertyChangedEventArgs)
            {
                Resync();
            }

            return true;
        }

        /// <summary>
        /// Ignores files already hooked. Otherwise it subscribes and adds a blank row that
        /// PerformResync fills in. PerformResync passes false because it has already cleared the
        /// pending flag, and a resync here would queue a second, needless pass.
        /// </summary>
        void HookItem(MonitoredAircraftCfgFile cfgFile, bool allowResync = true)
        {
            if (hookedAircraftCfgs.ContainsKey(cfgFile))
            {
                return;
            }

            WeakPropertyChangedEventManager.AddListener(cfgFile, this);

            hookedAircraftCfgs.Add(cfgFile, new PModAircraftCfg());

            if (allowResync)
            {
                Resync();
            }
        }

        void HookItem(AircraftCfgEntry cfgEntry)
        {
            // This may already queue a pass, in which case the Resync below returns at once.
            HookItem(cfgEntry.Owner);

            WeakPropertyChangedEventManager.AddListener(cfgEntry, this);

            Resync();
        }

        void UnhookItem(AircraftCfgEntry cfgEntry)
        {
            // Only the entry is unsubscribed; its file's row goes away only when the rebuilt owner
            // list no longer yields it.
            WeakPropertyChangedEventManager.RemoveListener(cfgEntry, this);

            Resync();
        }

        /// <summary>
        /// Queues PerformResync at DataBind priority. The flag is cleared only when the dispatcher
        /// runs it; until then, further calls return immediately, so a burst of changes is covered
        /// by the one pass that runs after it.
        /// </summary>
        void Resync()
        {
            if (resyncNeeded)
            {
                return;
            }

            resyncNeeded = true;
            // Runs later on the UI thread; Application.Current must exist when this is called.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(PerformResync));
        }

        /// <summary>
        /// Rebuilds AircraftCfgFiles and each file's Entries from the identifier's current owners.
        /// </summary>
        void PerformResync()
        {
            // Returns when no pass is pending.
            if (!resyncNeeded)
            {
                return;
            }

            // Cleared before the rebuild, so changes raised during it queue a fresh pass.
            resyncNeeded = false;

            IEnumerable<MonitoredAircraftCfgFile> cfgFilesToTrack;

            // For entry identifiers, the files are the distinct owners of the entries: two entries
            // in one file give one file.
            if (requiredGvpIdentifier is RequiredGvpIdentifierForAircraftCfg)
            {
                cfgFilesToTrack = (requiredGvpIdentifier as RequiredGvpIdentifierForAircraftCfg).OwningAircractCfgFiles;
            }
            else
            {
                cfgFilesToTrack = (requiredGvpIdentifier as RequiredGvpIdentifierForAircraftCfgEntry).OwningAircractCfgEntries
                  .Select(entry => entry.Owner)
                  .Distinct();
            }

            // Lists the identifier's entries that lie in a given file; for file-level identifiers
            // it is empty, so their rows get no entries.
            Func<MonitoredAircraftCfgFile, IEnumerable<AircraftCfgEntry>> getOwningCfgEntriesInCfgFile =
              cfgFile => requiredGvpIdentifier is RequiredGvpIdentifierForAircraftCfg
              ? Enumerable.Empty<AircraftCfgEntry>()
              : (requiredGvpIdentifier as RequiredGvpIdentifierForAircraftCfgEntry).OwningAircractCfgEntries
                .Where(entry => entry.Owner == cfgFile);

            // Each current file is moved from the old map into this one, so whatever is left in
            // the old map afterwards is stale.
            Dictionary<MonitoredAircraftCfgFile, PModAircraftCfg> allCurrentAircraftCfgs = new Dictionary<MonitoredAircraftCfgFile, PModAircraftCfg>();

            // Decides which column is shown bold below.
            ModificationType modificationType = Modification.GetModificationTypeFromFullIdentifier(requiredGvpIdentifier.GvpIdentifier);

            foreach (MonitoredAircraftCfgFile cfgFile in cfgFilesToTrack)
            {
                // Makes sure a file that is not hooked yet gets a subscription and a row, so the
                // lookup below cannot miss.
                HookItem(cfgFile, false);

                // Create missing cfg/cfg entry, or reuse existing:

                PModAircraftCfg pmodCfgFile = hookedAircraftCfgs[cfgFile];

                allCurrentAircraftCfgs[cfgFile] = pmodCfgFile;
                // Taking the file out of the old map marks it as still current.
                hookedAircraftCfgs.Remove(cfgFile);

                // PModAircraftCfg does not override Equals, so this matches the same row object
                // and keeps it from being added twice.
                if (!AircraftCfgFiles.Contains(pmodCfgFile))
                {
                    AircraftCfgFiles.Add(pmodCfgFile);
                }

                // Update cfg details:

                pmodCfgFile.FolderPath = System.IO.Path.GetDirectoryName(cfgFile.Path);
                // The setters raise PropertyChanged only when a value differs, so rewriting
                // unchanged values on every pass costs no UI update.
                pmodCfgFile.AtcModel = cfgFile.AtcModel;
                pmodCfgFile.AtcType = cfgFile.AtcType;
                // Only the column that matches the modification type is bold; for other types both
                // stay normal.
                pmodCfgFile.AtcModelFontWeight = modificationType == ModificationType.AtcModel ? FontWeights.Bold : FontWeights.Normal;
                pmodCfgFile.AtcTypeFontWeight = modificationType == ModificationType.AtcType ? FontWeights.Bold : FontWeights.Normal;
            }

            // Remaining cfg files in hookedAircraftCfgs no longer exist; remove them.

            foreach (KeyValuePair<MonitoredAircraftCfgFile, PModAircraftCfg> cfgFileTuple in hookedAircraftCfgs)
            {
                // These files are no longer owners, so their subscriptions and rows are dropped.
                WeakPropertyChangedEventManager.RemoveListener(cfgFileTuple.Key, this);

                if (AircraftCfgFiles.Contains(cfgFileTuple.Value))
                {
                    AircraftCfgFiles.Remove(cfgFileTuple.Value);
                }
            }

            // From here on the map holds exactly the current owners.
            hookedAircraftCfgs = allCurrentAircraftCfgs;

            // Without MainForm.Instance, only the file rows are updated and their entries are left
            // as they were.
            if (MainForm.Instance == null)
            {
                return;
            }

            foreach (KeyValuePair<MonitoredAircraftCfgFile, PModAircraftCfg> cfgTuple in hookedAircraftCfgs)
            {
                // Builds fresh wrappers, which are compared by value against the existing ones.
                // Matching rows keep their current objects, and only real differences change the
                // collection.
                List<PModAircraftCfgEntry> newEntries = getOwningCfgEntriesInCfgFile(cfgTuple.Key)
                  .Select(analyzedCfgEntry => new PModAircraftCfgEntry(analyzedCfgEntry))
                  .ToList();

                ObservableCollection<PModAircraftCfgEntry> existingCfgEntries = cfgTuple.Value.Entries;

                // Remove existing items we can't reuse:

                for (int index = existingCfgEntries.Count - 1; index >= 0; index--)
                {
                    // Walks backwards so that RemoveAt does not shift indices still to be visited.
                    if (!newEntries.Contains(existingCfgEntries[index]))
                    {
                        existingCfgEntries.RemoveAt(index);
                    }
                }

                // Add new ones that don't already exist...

                foreach (PModAircraftCfgEntry entryToEnsureExistence in newEntries)
                {
                    if (!existingCfgEntries.Contains(entryToEnsureExistence))
                    {
                        existingCfgEntries.Add(entryToEnsureExistence);
                    }
                }

                // Items aren't sorted, do so now:

                List<PModAircraftCfgEntry> targetSort = new List<PModAircraftCfgEntry>(existingCfgEntries);

                // Sorts by the underlying entry's Index.
                targetSort.Sort();

                foreach (PModAircraftCfgEntry item in targetSort)
                {
                    // Moves each item into its sorted slot in order. For example, [C(3), A(1),
                    // B(2)] becomes [A, C, B] after moving A from 1 to 0, then [A, B, C] after
                    // moving B from 2 to 1, and C needs no move. Items are unique by Equals, so
                    // LastIndexOf finds the same slot as IndexOf would.
                    existingCfgEntries.Move(existingCfgEntries.IndexOf(item), targetSort.LastIndexOf(item));
                }
            }
        }

        /// <summary>
        /// One row per owning file, filled in by PerformResync; each setter notifies only when its
        /// value changes.
        /// </summary>
        public class PModAircraftCfg : INotifyPropertyChanged
        {
            ///////////////////////////////////////////////////////////////////////////
            // Events
            ///////////////////////////////////////////////////////////////////////////

            #region Events

            public event PropertyChangedEventHandler PropertyChanged;

            #endregion

            string folderPath;
            public string FolderPath
            {
                get { return folderPath; }
                set
                {
                    if (value != folderPath)
                    {
                        folderPath = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FolderPath)));
                    }
                }
            }

            string atcType;
            public string AtcType
            {
                get { return atcType; }
                set
                {
                    if (value != atcType)
                    {
                        atcType = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AtcType)));
                    }
                }
            }

            /// <summary>
            /// Starts normal until PerformResync bolds the column that matches the modification
            /// type.
            /// </summary>
            FontWeight atcTypeFontWeight = FontWeights.Normal;
            public FontWeight AtcTypeFontWeight
            {
                get { return atcTypeFontWeight; }
                set
                {
                    if (value != atcTypeFontWeight)
                    {
                        atcTypeFontWeight = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AtcTypeFontWeight)));
                    }
                }
            }

            FontWeight atcModelFontWeight = FontWeights.Normal;
            public FontWeight AtcModelFontWeight
            {
                get { return atcModelFontWeight; }
                set
                {
                    if (value != atcModelFontWeight)
                    {
                        atcModelFontWeight = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AtcModelFontWeight)));
                    }
                }
            }

            string atcModel;
            public string AtcModel
            {
                get { return atcModel; }
                set
                {
                    if (value != atcModel)
                    {
                        atcModel = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AtcModel)));
                    }
                }
            }

            /// <summary>
            /// Kept in Index order by PerformResync; it stays empty for file-level identifiers.
            /// </summary>
            public ObservableCollection<PModAircraftCfgEntry> Entries { get; } = new ObservableCollection<PModAircraftCfgEntry>();
        }

        /// <summary>
        /// Wraps one cfg entry for display. Equality uses the shown values, so a rebuilt wrapper
        /// matches the one already listed, but ordering uses the entry's Index.
        /// </summary>
        public class PModAircraftCfgEntry : IComparable<PModAircraftCfgEntry>
        {
            readonly AircraftCfgEntry cfgEntry;

            public PModAircraftCfgEntry(AircraftCfgEntry cfgEntry)
            {
                this.cfgEntry = cfgEntry;
            }

            public string CategoryName
            {
                // Bracketed and lower-cased, so "Abc" gives "[abc]"; Equals compares this form, so
                // categories that differ only in case count as equal.
                get { return ("[" + cfgEntry.CategoryName + "]").ToLowerInvariant(); }
            }

            public string Title
            {
                get { return cfgEntry.Title; }
            }

            public string AtcAirline
            {
                get { return cfgEntry.AtcAirline; }
            }

            public override bool Equals(object obj)
            {
                PModAircraftCfgEntry other = obj as PModAircraftCfgEntry;

                return
                (
                    other != null &&
                    Title == other.Title &&
                    AtcAirline == other.AtcAirline &&
                    CategoryName == other.CategoryName
                );
            }

            public override int GetHashCode()
            {
                // Equal wrappers give equal concatenations and so equal hashes. Different splits
                // such as "a"+"bc" and "ab"+"c" only collide, which is allowed.
                return (CategoryName + Title + AtcAirline).GetHashCode();
            }

            public int CompareTo(PModAircraftCfgEntry other)
            {
                if (other == null)
                {
                    // A null argument compares as greater, so non-null items sort before it.
                    return -1;
                }
                else
                {
                    // Two wrappers can be equal by value yet have different indices, since the
                    // sort and Equals use different fields.
                    return cfgEntry.Index.CompareTo(other.cfgEntry.Index);
                }
            }
        }
    }
}
