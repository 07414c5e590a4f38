/*
 * Builds and keeps the top of the navigation tree. An asynchronous initializer waits for flight
 * simulator info and data storages, creates one child per storage, folds a lone storage into its
 * children, expands the top level, and appends a review group when modifications are pending
 * review. A flat AllItems list with a Guid lookup mirrors every descendant; CollectionChanged
 * hooks on each Items collection keep it current, and a Reset rebuilds it in full. AllItems feeds
 * the search engine and the CSV export, while ImportFiles places parsed modifications into
 * matching groups and hands them to the undo buffer. Dispose cancels loading and disposes the
 * storage children once initialization has stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Jaltavia.EditVoicepack.Client.BasicUI;
using Jaltavia.EditVoicepack.Client.ModificationDistribution;
using Jaltavia.EditVoicepack.Client.PresentationModel.Search;
using Jaltavia.EditVoicepack.Client.Services;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    // A node in the tree structure.
    public class PModNavigationRoot : PModMyItem, IDisposable
    {
        /// <summary>
        /// Initialize checks this token between steps, and Dispose cancels it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Holds only the storage children created in Initialize, not the review group; Dispose
        /// disposes them after initializeTask ends.
        /// </summary>
        private readonly List<IDisposable> disposableItems = new List<IDisposable>();
        /// <summary>
        /// Maps ItemId to every node currently in AllItems. AddToAllItems overwrites an entry with
        /// the same id, and RemoveFromAllItems uses the result of Remove to decide whether a
        /// subtree is still tracked.
        /// </summary>
        private readonly Dictionary<Guid, PModMyItem> itemLookup = new Dictionary<Guid, PModMyItem>();
        private readonly ObservableCollection<PModMyItem> items = new ObservableCollection<PModMyItem>();

        /// <summary>
        /// Flat pre-order copy of the tree: each node comes before its children, recursively. The
        /// search engine is built over this collection.
        /// </summary>
        public ObservableCollection<PModMyItem> AllItems { get; } = new ObservableCollection<PModMyItem>();

        private Task initializeTask;

        private IList<PModDataStorage> dataStoragesBackingField;

        private string loadStatusText;

        internal PModNavigationRoot(Task loadCompleted,
                                    Task<IEnumerable<DataStorage>> dataStorages,
                                    Task<DownloadUpdatesForReviewResult> downloadUpdatesForReviewResult,
                                    Task<IEnumerable<PModFlightSimInfo>> flightSimInfo)
            : base(null, null)
        {
            // Starts as an empty, writable list so that Initialize can add to it; Initialize later
            // swaps it for a read-only copy.
            this.DataStorages = new List<PModDataStorage>();
            // An async method runs synchronously until it awaits an incomplete task. If every
            // input task has already completed, the whole tree is built here, before the search
            // engine below exists.
            this.initializeTask = this.Initialize(loadCompleted, dataStorages, downloadUpdatesForReviewResult, flightSimInfo);
            this.MyItemSearchEngine = new SearchEngine<PModMyItem, Guid>(
                this.AllItems,
                item => item.ItemId,
                item => item.GetSearchFields());
            this.PModSearch = new PModSearch(this);
        }

        private async Task Initialize(Task loadCompleted, Task<IEnumerable<DataStorage>> dataStorages, Task<DownloadUpdatesForReviewResult> downloadUpdatesForReviewResultTask, Task<IEnumerable<PModFlightSimInfo>> flightSimInfo)
        {
            // This is awaited first. The later await inside the loop then just returns the
            // completed result.
            await flightSimInfo;

            // Data storages.
            foreach (var dataStorage in await dataStorages)
            {
                this.cancellationTokenSource.Token.ThrowIfCancellationRequested();

                // Each storage receives only the flight sim infos whose definition has the same
                // content identifier as the storage. The Where is a deferred query, so it is
                // evaluated whenever the child enumerates it.
                var child = new PModDataStorage(dataStorage, this, (await flightSimInfo).Where(fsi => fsi.FlightSimInfo.FlightSimulatorDefinition.GvpContentIdentifier == dataStorage.GvpContentIdentifier));

                // Add item to the list used by XAML.
                items.Add(child);

                // Keep track of all created items so they can be disposed.
                disposableItems.Add(child);

                this.DataStorages.Add(child);
            }

            // Freezes the storage list once every child has been added.
            this.DataStorages = this.DataStorages.ToList().AsReadOnly();

            // Subscribed only after the storage children were added, so those adds bypass the
            // handler; the resync below indexes them instead. From here on, changes to the top
            // level flow through the handler.
            this.items.CollectionChanged += this.DescendantItemsCollectionChangedHandler;

            this.ResyncAllItemsList();

            // Auto-collapse single items.
            if (this.items.Count == 1)
            {
                // With exactly one storage, its children take its place at the top. For example, a
                // single storage holding groups A and B leaves items as [A, B], while the storage
                // stays in DataStorages and disposableItems. Clear raises Reset, which resyncs,
                // and each Add then indexes a grandchild.
                var onlyItem = this.items.First();
                this.items.Clear();
                foreach (var grandChild in onlyItem.Items)
                {
                    this.items.Add(grandChild);
                }
            }

            foreach (var item in this.items)
            {
                // Expands every top-level node; after a fold these are the former grandchildren.
                item.IsExpanded = true;
            }

            // Full rebuild from the final top level before search is announced as available.
            this.ResyncAllItemsList();
            // IsSearchEnabled depends on Items, so listeners re-read it now.
            // InvalidateRequerySuggested makes WPF re-query command CanExecute states.
            this.RaisePropertyChanged(nameof(PModNavigationRoot.IsSearchEnabled));
            CommandManager.InvalidateRequerySuggested();

            // Checked again before waiting for the review downloads.
            this.cancellationTokenSource.Token.ThrowIfCancellationRequested();

            // A null result means there is nothing to review, so no review group is added.
            var downloadUpdatesForReviewResult = await downloadUpdatesForReviewResultTask;
            if (downloadUpdatesForReviewResult != null)
            {
                // Pending modifications are computed against the same storages used to build the
                // tree.
                var modificationsForReview = downloadUpdatesForReviewResult.GetModificationsPendingReview(await dataStorages).ToArray();
                if (modificationsForReview.Any())
                {
                    // This Add goes through the collection handler, which indexes the review group
                    // and its children into AllItems.
                    items.Add(new PModReviewGroup(modificationsForReview, this));
                }
            }

            // The indicator stays visible until Items has content, so it is raised only after the
            // top level has its final form.
            this.RaisePropertyChanged(nameof(PModNavigationRoot.LoadingIndicatorVisibility));

            this.ResyncAllItemsList();
        }

        /// <summary>
        /// Pre-order walk over groups. Only items that are a PModGroup are yielded and descended
        /// into; other top-level items and their subtrees are skipped here.
        /// </summary>
        public IEnumerable<PModGroup> DescendentGroups
        {
            get
            {
                foreach (var item in this.Items)
                {
                    if (item is PModGroup group)
                    {
                        yield return group;
                        foreach (var downstreamGroup in group.DescendentGroups)
                        {
                            yield return downstreamGroup;
                        }
                    }
                }
            }
        }

        public override ObservableCollection<PModMyItem> Items
        {
            get
            {
                // Rethrows the failure of the initialization, if any.
                if (this.initializeTask.IsFaulted)
                {
                    // Wait on a faulted task throws an AggregateException that wraps the original
                    // failure. A cancelled initialization ends as Canceled, not Faulted, so no
                    // exception is thrown. While loading is still running, the collection returns
                    // as it is and may be partly filled.
                    this.initializeTask.Wait();
                }
                return this.items;
            }
        }

        public SearchEngine<PModMyItem, Guid> MyItemSearchEngine { get; }

        public override PModSearch PModSearch { get; }

        internal IList<PModDataStorage> DataStorages
        {
            get
            {
                // Same reasoning as Items.
                if (this.initializeTask.IsFaulted)
                {
                    // Before initialization finishes, this can still be the writable list that
                    // Initialize is filling.
                    this.initializeTask.Wait();
                }
                return this.dataStoragesBackingField;
            }

            private set
            {
                this.dataStoragesBackingField = value;
            }
        }

        internal override PModMyItemSortOrder SortOrder => PModMyItemSortOrder.Group;

        public string LoadStatusText
        {
            get { return this.loadStatusText; }
            set
            {
                // Raises PropertyChanged only when the text actually changes, comparing by ordinal
                // string equality.
                if (this.loadStatusText != value)
                {
                    this.loadStatusText = value;
                    this.RaisePropertyChanged(nameof(this.LoadStatusText));
                }
            }
        }

        /// <summary>
        /// Visible while Items is empty. That covers loading, and also a load that produced no
        /// items. Reading Items also rethrows an initialization failure.
        /// </summary>
        public override Visibility LoadingIndicatorVisibility => this.Items.Any() ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Search is enabled once the top level holds at least one item.
        /// </summary>
        public bool IsSearchEnabled => this.Items.Any();

        #region IDisposable

        public void Dispose()
        {
            // Initialize stops at its next token check and ends as Canceled.
            this.cancellationTokenSource.Cancel();

            // Disposing inside a continuation waits until Initialize can add no more children. The
            // continuation runs whatever the outcome, and a failure in one item is tracked without
            // stopping the others.
            this.initializeTask.ContinueWith(
                t =>
                {
                    foreach (var item in this.disposableItems)
                    {
                        try
                        {
                            item.Dispose();
                        }
                        catch (Exception exception)
                        {
                            Telemetry.TrackException(exception);
                        }
                    }
                });
        }
        #endregion IDisposable

        /// <returns>Report of the import.</returns>
        public string ImportFiles(string[] fileNames)
        {
            // Failures are collected per file, or per result for validation errors. A file that
            // throws part-way keeps the modifications it had already added.
            var failureReport = new List<string>();
            var successfulModifications = new List<Modification>();
            var modificationsImportedFromOtherVersion = new List<string>();
            var modificationsImportedFromSameVersion = new List<string>();
            var modifications = new List<PModModification>();

            var mapper = new FileDataMapper();
            foreach (var fileName in fileNames)
            {
                try
                {
                    // Build pool of root modification levels
                    var groupsByModificationType = new Dictionary<string, PModGroup>();
                    // Rebuilt for each file. Keys join the creatable type and the content
                    // identifier with a pipe, and when two groups share a key, the later one in
                    // walk order wins.
                    foreach (var descendentGroup in this.DescendentGroups)
                    {
                        if (descendentGroup.CanCreate == ModificationType.Unspecified)
                        {
                            // Most likely the data storage root. No applicable levels here.
                            continue;
                        }

                        var key = descendentGroup.CanCreate.ToString() + "|" + descendentGroup.GvpContentIdentifier.ToString();
                        groupsByModificationType[key] = descendentGroup;
                    }

                    // Attempt to import it
                    var importResults = mapper.Import(
                        this.DataStorages.Select(ds => ds.DataStorage),
                        fileName, false, GvpContentIdentifier.Unknown);

                    // Each result is either a validation failure, which is reported and skipped,
                    // or a modification to place.
                    foreach (var result in importResults)
                    {
                        if (!string.IsNullOrEmpty(result.ValidationError))
                        {
                            // Placeholder 2 comes before 1, so the line reads: file name, the
                            // identifier in parentheses, then the error.
                            failureReport.Add(string.Format("{0} ({2}): {1}", Path.GetFileName(fileName), result.ValidationError, result.Modification.Identifier));
                            continue;
                        }

                        var mod = result.Modification;
                        // Every imported modification gets a fresh Id, even when the file is
                        // imported again.
                        mod.Id = Guid.NewGuid();
                        successfulModifications.Add(mod);

                        var importString = mod.Identifier + ": " + mod.Description;

                        var key = mod.ModificationType.ToString() + "|" + mod.GvpContentIdentifier.ToString();
                        PModGroup destinationGroup;
                        if (!groupsByModificationType.TryGetValue(key, out destinationGroup))
                        {
                            // This is caught below and becomes one failure line for the file;
                            // modifications added earlier from the same file stay.
                            throw new NotSupportedException("Unknown modification type: " + mod.ModificationType.ToString());
                        }

                        // Adding to the model collection is what makes the group's Items gain the
                        // matching presentation item.
                        destinationGroup.Item.Modifications.Add(mod);
                        // Found by reference to the model object. First throws if no item matches,
                        // and that also becomes a file failure.
                        var newItem = destinationGroup.Items.Where(item => item.Item == mod).Select(item => (PModModification)item).First();
                        modifications.Add(newItem);

                        if (mod.ImportedFromUnknownFsVersion)
                        {
                            modificationsImportedFromOtherVersion.Add(importString);
                        }
                        else
                        {
                            modificationsImportedFromSameVersion.Add(importString);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // GetBaseException reports the innermost exception's message.
                    failureReport.Add(Path.GetFileName(fileName) + ": " + exception.GetBaseException().Message);
                }
            }

            // Called once after all files, with every presentation item collected, even when the
            // list is empty.
            MainForm.Instance.UndoBuffer.ImportModifications(modifications);

            var resultReport = new StringBuilder(512);

            if (failureReport.Count > 0)
            {
                // Each section is sorted and followed by a blank line. The final Trim removes the
                // trailing blank line, and an import with no results returns an empty string.
                failureReport.Sort();
                resultReport.AppendLine("Files not imported:");
                foreach (var failure in failureReport) resultReport.AppendLine("  " + failure);
                resultReport.AppendLine();
            }
            
            if (modificationsImportedFromOtherVersion.Count > 0)
            {
                modificationsImportedFromOtherVersion.Sort();
                resultReport.AppendLine("These modifications have been imported from another version of Flight Simulator.");
                foreach (var modInfo in modificationsImportedFromOtherVersion) resultReport.AppendLine("  " + modInfo);
                resultReport.AppendLine("Please check each voice of the modifications for errors.");
                resultReport.AppendLine("They might not sound correct due to changes in the flight simulator data files.");
                resultReport.AppendLine();
            }

            if (modificationsImportedFromSameVersion.Count > 0)
            {
                modificationsImportedFromSameVersion.Sort();
                resultReport.AppendLine("Imported:");
                foreach (var modInfo in modificationsImportedFromSameVersion) resultReport.AppendLine("  " + modInfo);
            }

            return resultReport.ToString().Trim();
        }

        public void ExportToCsv(Window parentWindow)
        {
            try
            {
                var dialog = new SaveFileDialog()
                {
                    AddExtension = true,
                    DefaultExt = ".csv",
                    FileName = "EditVoicepack Modification List.csv",
                    Filter = "Comma Separated Values (*.csv)|*.csv|All Files (*.*)|*.*"
                };

                // ShowDialog returns a bool?, and only true, meaning the user confirmed, writes
                // the file.
                if (dialog.ShowDialog(parentWindow) == true)
                {
                    var csvExporter = new CsvExporter();
                    csvExporter.GenerateCsvList(dialog.FileName, this.ExportableModifications, this.ExportableVariations);
                }
            }
            catch (Exception exception)
            {
                // Errors from the dialog or the CSV writing are handed to ApplicationWindow
                // instead of propagating.
                ApplicationWindow.OnException(exception);
            }
        }

        /// <summary>
        /// Lists every variation of every identifier in the GVP handlers used by exportable
        /// modifications. A variation counts as included (it stays in the voice pack) unless some
        /// included modification forces that exact identifier and index, replacing it.
        /// </summary>
        private IEnumerable<CsvExportableVariation> ExportableVariations
        {
            get
            {
                // Pairs of full identifier and variation index from included modifications that
                // force a variation. Matching below is by exact string equality with id.Text.
                var includedModifications = new HashSet<Tuple<string, int>>(this.AllItems.OfType<PModModification>().Where(mod => mod.IsIncluded && mod.ForceVariation).Select(mod => new Tuple<string, int>(mod.GetFullIdentifier(), (int)mod.Variation)));
                // Distinct lists each GVP handler once, even when many modifications share it.
                foreach (var gvp in this.ExportableModifications.Select(m => m.GvpHandler).Distinct())
                {
                    foreach (var id in gvp.Identifiers)
                    {
                        for (var variationIndex = 0; variationIndex < id.Count; variationIndex++)
                        {
                            var isIncluded = !includedModifications.Contains(new Tuple<string, int>(id.Text, variationIndex));
                            // For example, with three variations where an included modification
                            // forces index 1, indexes 0 and 2 are included and 1 is not. An
                            // identifier with a single variation gets a null index.
                            yield return new CsvExportableVariation(id, id[variationIndex], (id.Count > 1) ? variationIndex : (int?)null, isIncluded);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Indexes the item and then its subtree in pre-order.
        /// </summary>
        private void AddToAllItems(PModMyItem item)
        {
            this.itemLookup[item.ItemId] = item;
            this.AllItems.Add(item);
            // Items without a child collection end the recursion here.
            if (item.Items == null) return;
            // Removing before adding keeps the handler attached at most once, even if the item is
            // indexed again.
            item.Items.CollectionChanged -= this.DescendantItemsCollectionChangedHandler;
            item.Items.CollectionChanged += this.DescendantItemsCollectionChangedHandler;
            foreach (var child in item.Items)
            {
                AddToAllItems(child);
            }
        }

        /// <summary>
        /// One handler serves every Items collection in the tree, and the sender is not needed. A
        /// Move changes no membership, so it is ignored. A Replace removes the old items before
        /// adding the new ones, so an item replaced by one with the same ItemId ends up tracked.
        /// </summary>
        private void DescendantItemsCollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            switch (notifyCollectionChangedEventArgs.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    this.ResyncAllItemsList();
                    break;

                case NotifyCollectionChangedAction.Move:
                    break;

                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    if (notifyCollectionChangedEventArgs.OldItems != null)
                    {
                        foreach (PModMyItem item in notifyCollectionChangedEventArgs.OldItems)
                        {
                            this.RemoveFromAllItems(item);
                        }
                    }
                    if (notifyCollectionChangedEventArgs.NewItems != null)
                    {
                        foreach (PModMyItem item in notifyCollectionChangedEventArgs.NewItems)
                        {
                            this.AddToAllItems(item);
                        }
                    }
                    break;

                default:
                    throw new NotSupportedException("Unsupported list operation: " + notifyCollectionChangedEventArgs.Action.ToString());
            }
        }

        private void RemoveFromAllItems(PModMyItem item)
        {
            // Remove returns false for an untracked item, so its subtree is left alone. Children
            // are removed before the parent leaves AllItems.
            if (this.itemLookup.Remove(item.ItemId))
            {
                if (item.Items != null)
                {
                    item.Items.CollectionChanged -= this.DescendantItemsCollectionChangedHandler;
                    foreach (var child in item.Items)
                    {
                        RemoveFromAllItems(child);
                    }
                }
                this.AllItems.Remove(item);
            }
        }

        private void ResyncAllItemsList()
        {
            // Items that left with the reset are unhooked and forgotten; the rest are added again.
            foreach (var item in this.itemLookup.Values.Where(item => item.Items != null))
            {
                // Every known collection is unhooked before the lookup is cleared, so no
                // collection stays subscribed unnoticed.
                item.Items.CollectionChanged -= this.DescendantItemsCollectionChangedHandler;
            }
            this.itemLookup.Clear();
            this.AllItems.Clear();
            // Reading Items here rethrows an initialization failure.
            foreach (var item in this.Items)
            {
                this.AddToAllItems(item);
            }
        }

        #region Overrides

        public override string DisplayTitle
        {
            get { return "Root"; }
            // The title is fixed, so assignments are ignored.
            set { /* Intentionally blank */ }
        }

        public override string Description
        {
            get { return "Navigation root"; }
            set { /* Intentionally blank */ }
        }

        /// <summary>
        /// The root counts as included and can never be deleted.
        /// </summary>
        public override bool IsIncluded => true;

        public override bool CanDelete => false;

        /// <summary>
        /// Always reports checked, and the checkbox is hidden.
        /// </summary>
        public override bool? CheckboxState { get { return true; } set { /* Intentionally blank */ } }

        public override Visibility CheckboxVisibility => Visibility.Collapsed;

        public override Visibility GroupAssignmentCheckboxVisibility => Visibility.Collapsed;

        public override ImageSource Icon => null;

        public override Visibility IconVisibility => Visibility.Collapsed;

        public override bool ThreeStateCheckbox => false;

        /// <summary>
        /// The root belongs to no data storage.
        /// </summary>
        internal override PModDataStorage PModDataStorage => null;

        #endregion Overrides
    }
}
