using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The modification tree of one content family (it is the tree's root group), joined with the
    /// voice pack of an installed simulator of that family. It keeps
    /// <see cref="Modification.IsDuplicate"/> of its modifications up to date.
    /// </summary>
    public class DataStorage : Group
    {
        // The numbers of the default tree's groups whose ids are the same on every machine: the
        // backend names them as parents of community groups.
        private const int StorageNumber = 0;
        private const int MyModificationsNumber = 1;
        private const int CommunityModificationsNumber = 2;
        private const int PhraseologyVariantsNumber = 3;
        private const int IcaoNumber = 4;
        private const int FaaNumber = 5;

        private AtcPhraseologyVariant atcPhraseology;
        private bool suppressUndoBuffer;
        private IList<ThirdPartyDeveloper> thirdPartyDevelopers;

        /// <summary>
        /// An empty storage (no groups) of the voice pack's family.
        /// </summary>
        internal DataStorage(GvpHandler gvpHandler, AtcPhraseologyVariant atcPhraseology)
            : base(gvpHandler.GvpContentIdentifier)
        {
            GvpHandler = gvpHandler;
            this.atcPhraseology = atcPhraseology;
            Id = GetDefaultGroupId(StorageNumber);
            Watch(this);
        }

        /// <summary>
        /// The UI thread's context. Once the storages are handed over, loading changes them only
        /// through it; null runs those changes on the loading thread.
        /// </summary>
        public static System.Threading.SynchronizationContext SynchronizationContext { get; set; }

        public GvpHandler GvpHandler { get; }

        /// <summary>
        /// The phraseology the voice pack update applies. Setting it enables the group of that
        /// variant (ICAO or FAA) and disables the other; LeaveUnchanged disables both.
        /// </summary>
        public AtcPhraseologyVariant AtcPhraseology
        {
            get { return atcPhraseology; }
            set
            {
                atcPhraseology = value;
                var enabledId = value == AtcPhraseologyVariant.Icao ? GetDefaultGroupId(IcaoNumber)
                    : value == AtcPhraseologyVariant.Faa ? GetDefaultGroupId(FaaNumber) : Guid.Empty;
                foreach (var group in Descendents.Where(g => g.Id == GetDefaultGroupId(IcaoNumber) || g.Id == GetDefaultGroupId(FaaNumber)).ToList())
                {
                    group.Inclusion = group.Id == enabledId ? Inclusion.Enabled : Inclusion.Disabled;
                }
                RaisePropertyChanged(nameof(AtcPhraseology));
            }
        }

        /// <summary>
        /// The modifications of the tree, each once; a new list on every call.
        /// </summary>
        public ICollection<Modification> AllModifications => Descendents.SelectMany(group => group.Modifications).Distinct().ToList();

        /// <summary>
        /// The add-on vendors' modifications of this family; null until loaded.
        /// </summary>
        public IList<ThirdPartyDeveloper> ThirdPartyDevelopers
        {
            get { return thirdPartyDevelopers; }
            private set
            {
                thirdPartyDevelopers = value;
                RaisePropertyChanged(nameof(ThirdPartyDevelopers));
            }
        }

        /// <summary>
        /// True while the storage itself changes the tree (applying community updates); such
        /// changes are not the user's to undo.
        /// </summary>
        public bool SuppressUndoBuffer
        {
            get { return suppressUndoBuffer; }
            private set
            {
                suppressUndoBuffer = value;
                RaisePropertyChanged(nameof(SuppressUndoBuffer));
            }
        }

        /// <summary>
        /// The partition key of the last community update applied.
        /// </summary>
        public string LastReceivedUpdatesPartitionKey { get; set; }

        /// <summary>
        /// Loads one storage per content family of the installed simulators that can supply the
        /// voices, hands them to <paramref name="dataStoragesAvailableCallback"/>, loads the add-on
        /// modifications and applies the community updates, then returns the same storages. Blocks
        /// the calling thread; a cancel request ends it with an <see cref="OperationCanceledException"/>.
        /// <paramref name="unknownInt"/> (the caller passes 2) and <paramref name="unknownLast"/>
        /// (null) have no known meaning and are not used.
        /// </summary>
        public static IEnumerable<DataStorage> CreateDataStorages(DataStorageLoadType loadType, int unknownInt, DataStoragesAvailableCallback dataStoragesAvailableCallback, CreateDataStorageProgressCallback progressCallback, BeginDownloadUpdatesCallback beginDownloadUpdatesCallback, EndDownloadUpdatesCallback endDownloadUpdatesCallback, CancelationRequester cancelationRequester, object unknownLast)
        {
            var sources = Enum.GetValues(typeof(GvpContentIdentifier)).Cast<GvpContentIdentifier>().Select(GetGvpSource).Where(fsi => fsi != null).ToList();
            var storages = new List<DataStorage>();
            foreach (var source in sources)
            {
                cancelationRequester.ThrowIfCancelationRequested();
                var content = source.FlightSimulatorDefinition.GvpContentIdentifier;
                storages.Add(FileDataMapper.Load(new GvpHandler(source.CurrentOriginalGvpFullPath, content)));
                progressCallback("Loaded the voice pack of " + source.FlightSimulatorDefinition.FullTitle + ".", storages.Count / (sources.Count + 2.0));
            }
            cancelationRequester.ThrowIfCancelationRequested();
            var downloads = storages.Select(storage => beginDownloadUpdatesCallback(storage.GvpContentIdentifier, storage.LastReceivedUpdatesPartitionKey)).ToList();
            dataStoragesAvailableCallback(storages);

            progressCallback("Loading the add-on modifications...", (sources.Count + 1) / (sources.Count + 2.0));
            foreach (var storage in storages)
            {
                var developers = LoadThirdPartyDevelopers(storage);
                Send(() => storage.ThirdPartyDevelopers = developers);
            }

            progressCallback("Applying the community modifications...", 1);
            for (var i = 0; i < storages.Count; i++)
            {
                var storage = storages[i];
                var download = downloads[i];
                if (download == null)
                {
                    continue;
                }
                while (!download.AsyncWaitHandle.WaitOne(100))
                {
                    cancelationRequester.ThrowIfCancelationRequested();
                }
                Send(() =>
                {
                    storage.SuppressUndoBuffer = true;
                    try
                    {
                        endDownloadUpdatesCallback(download, storage);
                    }
                    finally
                    {
                        storage.SuppressUndoBuffer = false;
                    }
                });
            }
            return storages;
        }

        /// <summary>
        /// A new storage of the voice pack's family holding the default tree.
        /// </summary>
        internal static DataStorage CreateDefault(GvpHandler gvpHandler)
        {
            var storage = new DataStorage(gvpHandler, AtcPhraseologyVariant.LeaveUnchanged);
            var myModifications = storage.AddDefaultGroup("My Modifications", storage, MyModificationsNumber);
            new Group("Agent Names", myModifications) { CanCreate = ModificationType.CallSign };
            new Group("Airports", myModifications) { CanCreate = ModificationType.Airport };
            new Group("Models", myModifications) { CanCreate = ModificationType.AircraftModel };
            new Group("Manufacturers", myModifications) { CanCreate = ModificationType.AircraftManufacturer };
            new Group("Telephony Designators", myModifications) { CanCreate = ModificationType.Telephony };
            new Group("Phraseology", myModifications) { CanCreate = ModificationType.Phraseology };
            storage.AddDefaultGroup("Community Modifications", storage, CommunityModificationsNumber);
            var phraseologyVariants = storage.AddDefaultGroup("ATC Phraseology", storage, PhraseologyVariantsNumber);
            storage.AddDefaultGroup("ICAO", phraseologyVariants, IcaoNumber).Inclusion = Inclusion.Disabled;
            storage.AddDefaultGroup("FAA", phraseologyVariants, FaaNumber).Inclusion = Inclusion.Disabled;
            return storage;
        }

        /// <summary>
        /// "My Modifications" (also Custom, AllCustomModificationsRoot) or "Community Modifications".
        /// </summary>
        public Group GetSpecialGroup(SpecialGroupType specialGroupType)
        {
            var id = GetDefaultGroupId(specialGroupType == SpecialGroupType.CommunityModifications ? CommunityModificationsNumber : MyModificationsNumber);
            return Groups.First(group => group.Id == id);
        }

        /// <summary>
        /// The modifications the voice pack update applies: the included ones. The caller's flag
        /// (false) has no known meaning and is not used.
        /// </summary>
        public IEnumerable<Modification> GetAppliedModifications(bool unknownBool)
        {
            return AllModifications.Where(modification => modification.IsIncluded);
        }

        /// <summary>
        /// Reads the recordings from the family's original voice pack again after an update, which
        /// may have moved it into a backup.
        /// </summary>
        public void UpdateGvpHandlerPath()
        {
            var source = GetGvpSource(GvpContentIdentifier);
            if (source != null)
            {
                GvpHandler.SetPath(source.CurrentOriginalGvpFullPath);
            }
        }

        /// <summary>
        /// The installation whose voice pack supplies the family's voices: a selected one first.
        /// </summary>
        internal static FlightSimInfo GetGvpSource(GvpContentIdentifier content)
        {
            return FlightSimInfo.GetFlightSimulatorInstances().ToList()
                .Where(fsi => fsi.FlightSimulatorDefinition.IsGvpSource && fsi.FlightSimulatorDefinition.GvpContentIdentifier == content)
                .OrderByDescending(fsi => fsi.IsSelected).FirstOrDefault();
        }

        /// <summary>
        /// The add-on modifications. Where add-ons put them is not in the code; the plainest
        /// reading: their installers put .evpmod files into "ThirdParty\&lt;developer&gt;\&lt;product&gt;"
        /// of the program's data folder, which only administrators can write, so they are taken as
        /// signed. The folder names name the developer and the product. A failure leaves the list
        /// empty and is reported to telemetry.
        /// </summary>
        private static IList<ThirdPartyDeveloper> LoadThirdPartyDevelopers(DataStorage storage)
        {
            var folder = Path.Combine(FileDataMapper.DataFolder, "ThirdParty");
            try
            {
                if (!SystemAccess.DirectoryExists(folder))
                {
                    return new List<ThirdPartyDeveloper>();
                }
                var mapper = new FileDataMapper();
                var products = SystemAccess.EnumerateFiles(folder, "*.evpmod", SearchOption.AllDirectories).GroupBy(file => Path.GetDirectoryName(file))
                    .Select(files => new
                    {
                        Developer = Path.GetFileName(Path.GetDirectoryName(files.Key)),
                        Product = new ThirdPartyProduct(Path.GetFileName(files.Key), files
                            .SelectMany(file => mapper.Import(new[] { storage }, file, true, GvpContentIdentifier.Unknown))
                            .Where(result => result.ValidationError == null).Select(result => result.Modification).ToList()),
                    });
                return products.Where(product => product.Product.Modifications.Any()).GroupBy(product => product.Developer)
                    .Select(developer => new ThirdPartyDeveloper(developer.Key, developer.Select(product => product.Product).ToList()))
                    .ToList();
            }
            catch (Exception exception)
            {
                Telemetry.TrackException(exception);
                return new List<ThirdPartyDeveloper>();
            }
        }

        /// <summary>
        /// Runs a change of handed-over storages on the UI thread, and waits for it.
        /// </summary>
        private static void Send(Action action)
        {
            var context = SynchronizationContext;
            if (context == null)
            {
                action();
            }
            else
            {
                context.Send(state => action(), null);
            }
        }

        private Group AddDefaultGroup(string title, Group parent, int number)
        {
            return new Group(title, parent) { Id = GetDefaultGroupId(number) };
        }

        /// <summary>
        /// The id of a default tree group, fixed per content family.
        /// </summary>
        private Guid GetDefaultGroupId(int number)
        {
            return new Guid(number, (short)GvpContentIdentifier, 0, 0x4a, 0x45, 0x56, 0x50, 0, 0, 0, 0);
        }

        /// <summary>
        /// Follows changes of the group's subtree (now part of this tree) that may change
        /// duplicates.
        /// </summary>
        private void Watch(Group group)
        {
            foreach (var descendent in group.Descendents)
            {
                descendent.Groups.ListChanged -= GroupsChanged;
                descendent.Groups.ListChanged += GroupsChanged;
                descendent.Modifications.ListChanged -= ModificationsChanged;
                descendent.Modifications.ListChanged += ModificationsChanged;
                foreach (var modification in descendent.Modifications)
                {
                    Watch(modification);
                }
            }
        }

        private void Watch(Modification modification)
        {
            modification.PropertyChanged -= ModificationChanged;
            modification.PropertyChanged += ModificationChanged;
        }

        private void GroupsChanged(object sender, ListChangedEventArgs<Group> e)
        {
            if (e.Action == ListAction.Insert)
            {
                Watch(e.Item);
            }
            UpdateDuplicates();
        }

        private void ModificationsChanged(object sender, ListChangedEventArgs<Modification> e)
        {
            if (e.Action == ListAction.Insert)
            {
                Watch(e.Item);
            }
            UpdateDuplicates();
        }

        private void ModificationChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Modification.Identifier) || e.PropertyName == nameof(IsIncluded))
            {
                UpdateDuplicates();
            }
        }

        /// <summary>
        /// A modification is a duplicate while it and another included modification of the tree
        /// have the same identifier, ignoring case.
        /// </summary>
        private void UpdateDuplicates()
        {
            var modifications = AllModifications;
            var counts = modifications.Where(modification => modification.IsIncluded)
                .GroupBy(modification => modification.FullIdentifier, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(sameIdentifier => sameIdentifier.Key, sameIdentifier => sameIdentifier.Count(), StringComparer.OrdinalIgnoreCase);
            foreach (var modification in modifications)
            {
                modification.IsDuplicate = modification.IsIncluded && counts[modification.FullIdentifier] > 1;
            }
        }
    }
}
