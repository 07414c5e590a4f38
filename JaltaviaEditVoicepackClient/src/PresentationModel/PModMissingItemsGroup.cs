/*
 * Shows which identifiers the flight simulator requires for one modification type but that nothing
 * covers: no included modification and no entry in the GVP handler. Three dictionaries hold the
 * state: included modifications by key, every required entry by GVP identifier, and the child
 * items created so far. Two list-change streams feed them, the simulator's required list and a
 * monitor of included modifications. Adding an included modification removes a child, and removing
 * one re-evaluates the matching required entry. The constructor attaches all handlers, picks the
 * required list and runs one initial sync; Dispose detaches them again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;


namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    /// <summary>
    /// A non-selectable folder node whose inclusion state and opacity are derived only from whether
    /// it has children.
    /// </summary>
    public class PModMissingItemsGroup : PModMyItem, IDisposable
    {
        /// <summary>
        /// Kept in ascending DisplayTitle order, because EvaluateNewRequired is the only place that
        /// inserts children and it inserts them at the sorted position.
        /// </summary>
        public override ObservableCollection<PModMyItem> Items { get; } = new ObservableCollection<PModMyItem>();

        /// <summary>
        /// Keyed by Modification.FullIdentifier, as GetGroupKey returns it. This key is compared
        /// directly against RequiredGvpIdentifier.GvpIdentifier, so both must use the same spelling
        /// for an included modification to hide a missing item.
        /// </summary>
        readonly Dictionary<string, ModificationGroupMonitorEntry<string>> includedLookup = new Dictionary<string, ModificationGroupMonitorEntry<string>>();
        /// <summary>
        /// Holds every required entry, including ones that are currently covered, so that removing
        /// a modification later can bring its missing item back.
        /// </summary>
        readonly Dictionary<string, RequiredGvpIdentifier> requiredLookup = new Dictionary<string, RequiredGvpIdentifier>();
        /// <summary>
        /// Contains one entry for each PModMissingModification currently in Items, keyed by GVP
        /// identifier, so removals need no search of Items.
        /// </summary>
        readonly Dictionary<string, PModMyItem> childItemLookup = new Dictionary<string, PModMyItem>();

        readonly IdentiferPrefixModMonitor includedModMonitor;
        readonly EventedList<RequiredGvpIdentifier> requiredIdentifiers;

        public PModMissingItemsGroup(ModificationType modificationType, PModGroup parent) : base(parent)
        {
            if (parent == null) { throw new ArgumentNullException("parent"); }

            // Watches only modifications of this type whose IsIncluded is true, taken from the
            // parent's storage.
            includedModMonitor = new IdentiferPrefixModMonitor(modificationType, true, parent.Item.Storage);
            includedModMonitor.List.ListChanged += IncludedModListChangedHandler;
            Items.CollectionChanged += ChildItemCollectionChanged;

            FlightSimMonitor.Instance.PropertyChanged += FlightSimMonitorPropertyChanged;

            switch (modificationType)
            {
                // Each supported type reads its own required list, scoped to the parent's
                // GvpContentIdentifier.
                case ModificationType.AircraftManufacturer: requiredIdentifiers = FlightSimMonitor.Instance.RequiredGvpIdentifiers.GetAtcTypes(parent.GvpContentIdentifier); break;
                case ModificationType.AircraftModel: requiredIdentifiers = FlightSimMonitor.Instance.RequiredGvpIdentifiers.GetAtcModels(parent.GvpContentIdentifier); break;
                case ModificationType.Telephony: requiredIdentifiers = FlightSimMonitor.Instance.RequiredGvpIdentifiers.GetAirlines(parent.GvpContentIdentifier); break;
                default: throw new NotSupportedException("Monitored type not expected: " + modificationType);
            }

            requiredIdentifiers.ListChanged += RequiredIdentifiersListChangedHandler;

            // The subscription is made only while third party modifications are still loading;
            // Dispose detaches it.
            if (!parent.PModDataStorage.AreThirdPartyModificationsLoaded)
            {
                parent.PModDataStorage.PropertyChanged += DataStoragePropertyChanged;
            }

            // Runs last because it reads both includedModMonitor and requiredIdentifiers, which
            // must already be assigned.
            PerformInitialSync();
        }


        internal override PModMyItemSortOrder SortOrder { get { return PModMyItemSortOrder.MissingModifications; } }

        void FlightSimMonitorPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // The loading indicator depends on this flag as well as on the storage flag, so either
            // change must re-raise it.
            if (propertyChangedEventArgs.PropertyName == "IsLoadingAircraftCfgFiles") { RaisePropertyChanged("LoadingIndicatorVisibility"); }
        }

        void DataStoragePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AreThirdPartyModificationsLoaded") { RaisePropertyChanged("LoadingIndicatorVisibility"); }
        }

        void ChildItemCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // IsIncluded is computed as Items.Any(), so any add or remove can flip it from false
            // to true or back.
            RaisePropertyChanged("IsIncluded");
            RaisePropertyChanged("Opacity");
        }

        public new PModGroup Parent { get { return (PModGroup)base.Parent; } }
        public GvpHandler GvpHandler { get { return Parent.PModDataStorage.DataStorage.GvpHandler; } }

        public override Visibility CheckboxVisibility { get { return Visibility.Collapsed; } }
        /// <summary>
        /// The result is Hidden only when the simulator is not loading cfg files and third-party
        /// modifications are loaded; in every other case it is Visible.
        /// </summary>
        public override Visibility LoadingIndicatorVisibility { get { return !FlightSimMonitor.Instance.IsLoadingAircraftCfgFiles && this.PModDataStorage.AreThirdPartyModificationsLoaded ? Visibility.Hidden : Visibility.Visible; } }
        public override string DisplayTitle { get { return "Missing " + Parent.DisplayTitle; } }
        public override string Description { get { return Parent.DisplayTitle + " your flight simulator would use if they where available."; } }
        public override Boolean CanDelete { get { return false; } }
        public override Boolean IsIncluded { get { return Items.Any(); } }
        public override string IconResourceKey { get { return Parent.IconResourceKey; } }
        protected override string IconOverlayResourceKey { get { return "SimpleFolderIconMissing"; } }


        /// <summary>
        /// The state is always null and the setter ignores the value, so the user cannot toggle the
        /// group.
        /// </summary>
        public override bool? CheckboxState { get { return null; } set { return; } }


        /// <summary>
        /// Detaches the handlers held by the shared FlightSimMonitor instance, the data storage and
        /// the required list; otherwise those long-lived sources would keep this group alive and
        /// updating.
        /// </summary>
        public void Dispose()
        {
            FlightSimMonitor.Instance.PropertyChanged -= FlightSimMonitorPropertyChanged;
            // Removing a handler that was never added has no effect on a C# event, so this line is
            // harmless when the constructor skipped the subscription.
            Parent.PModDataStorage.PropertyChanged -= DataStoragePropertyChanged;
            Items.CollectionChanged -= ChildItemCollectionChanged;
            requiredIdentifiers.ListChanged -= RequiredIdentifiersListChangedHandler;
            includedModMonitor.Dispose();
        }


        void PerformInitialSync()
        {
            // Filled before any required entry is evaluated, so identifiers that are already
            // included produce no missing item.
            foreach (var includedMod in includedModMonitor.List) { includedLookup[includedMod.Key] = includedMod; }
            // ToList takes a snapshot, so the loop does not enumerate the live list while items
            // are being evaluated.
            foreach (var required in requiredIdentifiers.ToList()) { EvaluateNewRequired(required); }
        }

        void RequiredIdentifiersListChangedHandler(object sender, ListChangedEventArgs<RequiredGvpIdentifier> listChangedEventArgs)
        {
            switch (listChangedEventArgs.Action)
            {
                case ListAction.Add: EvaluateNewRequired(listChangedEventArgs.Item); break;
                case ListAction.Remove: EvaluateRemovedRequired(listChangedEventArgs.Item); break;
                default: throw new NotSupportedException("Unknown list action: " + listChangedEventArgs.Action);
            }
        }

        void IncludedModListChangedHandler(object sender, ListChangedEventArgs<ModificationGroupMonitorEntry<string>> listChangedEventArgs)
        {
            switch (listChangedEventArgs.Action)
            {
                case ListAction.Add: EvaluateNewModification(listChangedEventArgs.Item); break;
                case ListAction.Remove: EvaluateRemovedModification(listChangedEventArgs.Item); break;
                default: throw new NotSupportedException("Unknown list action: " + listChangedEventArgs.Action);
            }
        }

        void EvaluateNewRequired(RequiredGvpIdentifier required)
        {
            // Recorded before the coverage check, so covered entries are remembered too.
            requiredLookup[required.GvpIdentifier] = required;

            // The GVP handler is consulted only here, when an entry is added or re-evaluated;
            // later changes to its identifiers are not watched.
            if (includedLookup.ContainsKey(required.GvpIdentifier) || GvpHandler.Identifiers[required.GvpIdentifier] != null) { return; }

            var missingMod = new PModMissingModification(required, this);
            childItemLookup[required.GvpIdentifier] = missingMod;

            int i;
            var missingModDisplayTitle = missingMod.DisplayTitle;
            // A linear scan finds the first item whose title is not less than the new one, keeping
            // Items in ascending culture-sensitive title order; equal titles go before existing ones.
            // Example: inserting "B" into ["A","C"] stops at i = 1.
            for (i = 0; i < Items.Count && missingModDisplayTitle.CompareTo(Items[i].DisplayTitle) > 0; i++) { }

            Items.Insert(i, missingMod);
        }

        void EvaluateRemovedRequired(RequiredGvpIdentifier required)
        {
            requiredLookup.Remove(required.GvpIdentifier);

            PModMyItem mod;
            // No child means the identifier was covered, so there is nothing to remove from Items.
            if (!childItemLookup.TryGetValue(required.GvpIdentifier, out mod)) { return; }

            childItemLookup.Remove(required.GvpIdentifier);
            Items.Remove(mod);
        }

        void EvaluateNewModification(ModificationGroupMonitorEntry<string> modGroupEntry)
        {
            // Recorded even when no child exists, so a required entry added later is recognised as
            // covered.
            includedLookup[modGroupEntry.Key] = modGroupEntry;

            PModMyItem mod;
            if (!childItemLookup.TryGetValue(modGroupEntry.Key, out mod)) { return; }

            // The child is removed from Items here, which raises IsIncluded and Opacity through
            // ChildItemCollectionChanged.
            Items.Remove(mod);
            childItemLookup.Remove(modGroupEntry.Key);
        }

        void EvaluateRemovedModification(ModificationGroupMonitorEntry<string> modGroupEntry)
        {
            includedLookup.Remove(modGroupEntry.Key);

            RequiredGvpIdentifier required;
            // If the identifier is no longer required, nothing reappears. Otherwise
            // EvaluateNewRequired checks the GVP handler again and reinserts the child at its
            // sorted position.
            if (!requiredLookup.TryGetValue(modGroupEntry.Key, out required)) { return; }

            EvaluateNewRequired(required);
        }



        /// <summary>
        /// Groups the monitored modifications by full identifier, filtered by type and, optionally,
        /// by inclusion flag.
        /// </summary>
        class IdentiferPrefixModMonitor : ModificationGroupMonitor<string>
        {
            readonly ModificationType type;
            readonly Nullable<bool> included;


            public IdentiferPrefixModMonitor(ModificationType type, Nullable<bool> included, DataStorage dataStorage) : base(dataStorage)
            {
                this.type = type;
                this.included = included;
                // Called only after type and included are assigned, because IsIncluded reads both
                // fields.
                InitializeBase();
            }

            protected override bool IsIncluded(Modification mod)
            {
                // A null included accepts any modification of the type. Example: with included
                // true, a matching-type modification whose IsIncluded is false is rejected.
                return (included == null || mod.IsIncluded == (Boolean)included) && mod.ModificationType == type;
            }

            protected override string GetGroupKey(Modification mod)
            {
                return mod.FullIdentifier;
            }
        }
    }
}
