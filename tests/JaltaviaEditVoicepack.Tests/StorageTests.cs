/*
 * Tests loading, saving, importing, exporting and JSON serialization of DataStorage through
 * FileDataMapper, DataStorage.CreateDataStorages and JsonSerialization. Every test starts from the
 * constructor's fresh copy of the StandIn installation, listed as the fallback. LoadStorage reads
 * that copy's voicepack.gvp together with the saved database. NewModification builds a
 * modification with every field set. Describe and DescribeGroup flatten a modification or group
 * into one string, so a round trip is checked by a single equality. Review mode is static, so its
 * value is captured when the class is built and restored in Dispose. RegisteredForUpload collects
 * what telemetry asks to attach on error and lays it out as a support upload folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests
{
    /// <summary>
    /// Each test works on a copy of the stand-in installation, listed as the application lists it,
    /// in the fresh troubleshooting folder, which also receives the database.
    /// </summary>
    public class StorageTests : FreshMachine
    {
        /// <summary>
        /// Review mode is static and shared by all tests, so its value is taken before any test can
        /// change it.
        /// </summary>
        private readonly bool previousIsReview = FileDataMapper.IsReview;
        private readonly string installation;

        public StorageTests()
        {
            installation = StandIn.CopyTo(Path.Combine(machine, "FlightSimulator"));
            // Every later FlightSimInfo lookup in these tests finds this copy through the
            // fallback.
            FlightSimInfo.SetFallbackFlightSimulatorInstallation(installation);
            FlightSimInfo.ReloadFlightSimulatorInstances();
        }

        public override void Dispose()
        {
            // Restored before the base disposes, so a test that switched on review mode does not
            // affect the next one.
            FileDataMapper.SetReviewMode(previousIsReview);
            base.Dispose();
        }

        [Fact]
        public void CreateDataStorages_WithoutDatabase_GivesOneStorageWithTheDefaultTreeAndTheVoicepack()
        {
            object announced = null;
            bool? suppressedWhileApplyingUpdates = null;

            // The callbacks are, in order: the storages are announced, progress is reported, a
            // content-and-key callback returns a task, and a callback runs with each storage after
            // updates are applied. The fourth records SuppressUndoBuffer at that point.
            var storages = DataStorage.CreateDataStorages(DataStorageLoadType.LoadFromVoicepackAndDatabase, 2, dataStorages => announced = dataStorages,
                (text, progress) => { }, (content, key) => Task.CompletedTask, (result, dataStorage) => suppressedWhileApplyingUpdates = dataStorage.SuppressUndoBuffer,
                new CancelationRequester(), null);

            var storage = Assert.Single(storages);
            Assert.Same(storages, announced);
            // The undo buffer is suppressed while updates are applied and, as the next assert
            // shows, switched back on before the storages are returned.
            Assert.True(suppressedWhileApplyingUpdates);
            Assert.False(storage.SuppressUndoBuffer);
            Assert.NotNull(storage.GvpHandler.Identifiers["AIRLINE SPEED BIRD"]);
            // Without a database the tree has exactly these three top-level groups, in this order.
            Assert.Equal(new[] { "My Modifications", "Community Modifications", "ATC Phraseology" }, storage.Groups.Select(group => group.Title));
            // My Modifications has one child group per type that can be created, in this order.
            Assert.Equal(new[] { ModificationType.CallSign, ModificationType.Airport, ModificationType.Aircraft, ModificationType.Manufacturer, ModificationType.Telephony, ModificationType.Phraseology },
                storage.GetSpecialGroup(SpecialGroupType.MyModifications).Groups.Select(group => group.CanCreate));
            Assert.Empty(storage.AllModifications);
            Assert.Empty(storage.ThirdPartyDevelopers);
        }

        [Fact]
        public void CreateDataStorages_LoadsTheAddOnModificationsByDeveloperAndProduct()
        {
            var storage = LoadStorage();
            // The two folders below ThirdParty must become the developer name and the product
            // name.
            var file = Path.Combine(FileDataMapper.DataFolder, "ThirdParty", "Wombat Works", "Koala Pack", "clearance.evpmod");
            SystemAccess.WriteAllText(file, new FileDataMapper().GetModificationsXml(new[] { NewModification(storage) }));

            var loaded = Assert.Single(DataStorage.CreateDataStorages(DataStorageLoadType.LoadFromVoicepackAndDatabase, 2, dataStorages => { },
                (text, progress) => { }, (content, key) => null, (result, dataStorage) => { }, new CancelationRequester(), null));

            var developer = Assert.Single(loaded.ThirdPartyDevelopers);
            var modification = Assert.Single(Assert.Single(developer.Products).Modifications);
            Assert.Equal(new[] { "Wombat Works", "Koala Pack" }, new[] { developer.Name, developer.Products[0].Name });
            // A modification loaded from the ThirdParty folder is marked as a signed third-party
            // modification and is included.
            Assert.True(modification.IsSigned3rdPartyModification && modification.IsIncluded);
            Assert.Equal(file, modification.FilePath);
        }

        [Fact]
        public void CreateDataStorages_CancelRequested_EndsWithCancellationBeforeHandingOver()
        {
            var cancelationRequester = new CancelationRequester();
            var announced = false;

            // The first progress report requests cancellation. CreateDataStorages must then throw
            // OperationCanceledException and never call the announce callback.
            Assert.Throws<OperationCanceledException>(() => DataStorage.CreateDataStorages(DataStorageLoadType.LoadFromVoicepackAndDatabase, 2, dataStorages => announced = true,
                (text, progress) => cancelationRequester.RequestCancelation(), (content, key) => null, (result, dataStorage) => { }, cancelationRequester, null));
            Assert.False(announced);
        }

        [Fact]
        public void SaveThenLoad_KeepsGroupsModificationsSegmentsMarkersInclusionAndPhraseology()
        {
            var storage = LoadStorage();
            var telephony = storage.GetSpecialGroup(SpecialGroupType.MyModifications).Groups.Single(group => group.CanCreate == ModificationType.Telephony);
            var europe = new Group("Europe", telephony) { Inclusion = Inclusion.Disabled, Description = "Airlines of Europe" };
            var modification = NewModification(storage);
            telephony.Modifications.Add(modification);
            // The modification sits in two groups, one of them Disabled, to check that shared
            // membership and group inclusion both survive the save.
            europe.Modifications.Add(modification);
            storage.AtcPhraseology = AtcPhraseologyVariant.Faa;

            // The arguments are includeBackup and isLicensed, both false.
            new FileDataMapper().Save(storage, false, false);
            var loaded = LoadStorage();

            Assert.Equal(AtcPhraseologyVariant.Faa, loaded.AtcPhraseology);
            // Groups are compared in tree order, with parent Id, timestamp and modification count,
            // so a reordered or re-parented group fails.
            Assert.Equal(storage.Descendents.Select(DescribeGroup), loaded.Descendents.Select(DescribeGroup));
            var loadedModification = Assert.Single(loaded.AllModifications);
            Assert.Equal(Describe(modification), Describe(loadedModification));
            // The loaded tree holds one instance, shared by both groups, and not a copy for each
            // group.
            Assert.Same(loadedModification, loaded.Descendents.Single(group => group.Id == europe.Id).Modifications.Single());
        }

        [Fact]
        public void ExportThenImport_GivesTheSameModification()
        {
            var storage = LoadStorage();
            var modification = NewModification(storage);
            var file = Path.Combine(machine, "AGNT_AC_IFR_CLEARANCE.evpmod");
            var xml = new FileDataMapper().GetModificationsXml(new[] { modification });
            File.WriteAllText(file, xml, Encoding.UTF8);

            // Unknown is passed as the content identifier, yet the result is not flagged as
            // imported from an unknown version; the file's own content is used.
            var result = Assert.Single(new FileDataMapper().Import(new[] { storage }, file, false, GvpContentIdentifier.Unknown));

            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
            Assert.Null(result.ValidationError);
            Assert.False(result.Modification.ImportedFromUnknownFsVersion);
            // An imported modification belongs to the storage it was imported into.
            Assert.Same(storage, result.Modification.Storage);
            Assert.Equal(Describe(modification), Describe(result.Modification));
        }

        [Fact]
        public void Phrase_OfANewModificationAndOfOneImportedWithoutIt_IsAnEmptyText()
        {
            var storage = LoadStorage();
            var file = Path.Combine(machine, "AGNT_AC_IFR_CLEARANCE.evpmod");
            var xml = XDocument.Parse(new FileDataMapper().GetModificationsXml(new[] { NewModification(storage) }));
            // Every phrase attribute anywhere in the document is removed, so the import finds
            // none.
            xml.Descendants().Attributes("phrase").Remove();
            xml.Save(file);

            var result = Assert.Single(new FileDataMapper().Import(new[] { storage }, file, false, GvpContentIdentifier.Unknown));

            // Both a new modification and an import without a phrase give an empty string, never
            // null.
            Assert.Equal(string.Empty, new Modification(ModificationType.Phraseology, "AGNT_AC_IFR_CLEARANCE", storage, GvpContentIdentifier.FS9).Phrase);
            Assert.Equal(string.Empty, result.Modification.Phrase);
        }

        [Fact]
        public void Import_OfVcpmod_IsRefusedWithAValidationError()
        {
            var file = Path.Combine(machine, "SPEEDBIRD.vcpmod");
            // The content does not matter: the .vcpmod extension alone must make the import fail
            // with an error.
            File.WriteAllText(file, "EditVoicepack 3");

            var result = Assert.Single(new FileDataMapper().Import(new[] { LoadStorage() }, file, false, GvpContentIdentifier.Unknown));

            Assert.Contains(".vcpmod", result.ValidationError);
            // Even when refused, the result carries a modification whose Identifier comes from the
            // file name.
            Assert.Equal("SPEEDBIRD", result.Modification.Identifier);
        }

        [Fact]
        public void JsonOutAndBack_KeepsTheModificationAndItsGroups()
        {
            var storage = LoadStorage();
            var modification = NewModification(storage);
            var groups = new[] { storage.GetSpecialGroup(SpecialGroupType.CommunityModifications), storage.Descendents.Single(group => group.Title == "ICAO") };
            foreach (var group in groups)
            {
                group.Modifications.Add(modification);
            }

            // With false and the storage overload, the JSON keeps the Id and reports group Ids in
            // the order the groups were added. With true, the upload form, the result gets a new
            // Id and keeps the phrase.
            var read = JsonSerialization.ReadModificationFromJson(JsonSerialization.GetModificationJson(modification, false), storage, out var groupReferences);
            var uploaded = JsonSerialization.ReadModificationFromJson(JsonSerialization.GetModificationJson(modification, true), new[] { storage });

            Assert.Equal(Describe(modification), Describe(read));
            Assert.Equal(groups.Select(group => group.Id), groupReferences);
            Assert.NotEqual(modification.Id, uploaded.Id);
            Assert.Equal(modification.Phrase, uploaded.Phrase);
        }

        [Fact]
        public void ReviewMode_SavesToAndLoadsFromTheOtherStore()
        {
            var storage = LoadStorage();
            new Group("Pending", storage.GetSpecialGroup(SpecialGroupType.CommunityModifications));

            // In review mode, saving and loading go to another store than the normal one, as the
            // next three lines show.
            FileDataMapper.SetReviewMode(true);
            new FileDataMapper().Save(storage, false, false);

            Assert.Contains(LoadStorage().Descendents, group => group.Title == "Pending");
            FileDataMapper.SetReviewMode(false);
            Assert.DoesNotContain(LoadStorage().Descendents, group => group.Title == "Pending");
        }

        [Fact]
        public void SaveThenLoad_ReviewedUploadTwiceInTheTree_GivesOneModificationInBothGroups()
        {
            var storage = LoadStorage();
            var community = storage.GetSpecialGroup(SpecialGroupType.CommunityModifications);
            var modification = NewModification(storage);
            community.Modifications.Add(modification);
            // The JSON copy keeps the original Id, so the same modification appears twice in the
            // tree. After a save and load they must be merged into one modification that is in
            // both groups.
            new Group("Pending", community).Modifications.Add(JsonSerialization.ReadModificationFromJson(JsonSerialization.GetModificationJson(modification, false), new[] { storage }));

            new FileDataMapper().Save(storage, false, false);

            Assert.Equal(2, Assert.Single(LoadStorage().AllModifications).Groups.Count);
        }

        [Fact]
        public void TroubleshootFolder_OfWhatTheModelRegistered_LoadsTheInstallationAndItsModificationsAgain()
        {
            var storage = LoadStorage();
            var modification = NewModification(storage);
            storage.GetSpecialGroup(SpecialGroupType.MyModifications).Modifications.Add(modification);
            new FileDataMapper().Save(storage, false, false);
            Func<DataStorage> load = () =>
            {
                // Each load reloads the installation list first, so the second load below sees the
                // cleared list and must find the installation again.
                FlightSimInfo.ReloadFlightSimulatorInstances();
                return Assert.Single(DataStorage.CreateDataStorages(DataStorageLoadType.LoadFromVoicepackAndDatabase, 2, dataStorages => { },
                    (text, progress) => { }, (content, key) => null, (result, dataStorage) => { }, new CancelationRequester(), null));
            };
            var upload = new RegisteredForUpload();
            // TelemetryWriter is static, so it is reset in finally to keep other tests from
            // sending to this collector.
            Telemetry.TelemetryWriter = upload;
            try
            {
                load();
            }
            finally
            {
                Telemetry.TelemetryWriter = null;
            }
            var folder = Path.Combine(machine, "Upload");
            // The upload copy holds the files and registry values the first load asked to collect.
            upload.CopyTo(folder);

            // Pointing TroubleShootFolder at the upload and clearing the list makes the second
            // load rely only on what the upload holds.
            SystemAccess.TroubleShootFolder = folder;
            FlightSimInfo.GetFlightSimulatorInstances().Clear();
            var loaded = load();

            // The installation comes back under its original path, although it is now read from
            // the upload copy.
            Assert.Equal(installation, Assert.Single(FlightSimInfo.GetFlightSimulatorInstances()).FlightSimulatorFolder);
            Assert.Equal(Describe(modification), Describe(Assert.Single(loaded.AllModifications)));
        }

        private DataStorage LoadStorage()
        {
            return FileDataMapper.Load(new GvpHandler(Path.Combine(installation, "voicepack.gvp"), GvpContentIdentifier.FS9));
        }

        /// <summary>
        /// A phraseology modification with every field set and, in voice 1, a segment of the
        /// clearance's second variation and a callsign marker.
        /// </summary>
        private static Modification NewModification(DataStorage storage)
        {
            // The clearance's Text is used as the modification's identifier, and its sound data
            // supplies the segment hash below.
            var clearance = storage.GvpHandler.Identifiers["AGNT_AC_IFR_CLEARANCE"];
            var modification = new Modification(ModificationType.Phraseology, clearance.Text, storage, GvpContentIdentifier.FS9)
            {
                Phrase = "{callsign}, cleared to {airport_destination}",
                Description = "Shorter clearance",
                Author = "M4",
                Comment = "none",
                ForceVariation = true,
                Variation = 1,
                Inclusion = Inclusion.NotIncluded,
            };
            modification.TranslatedPhrases["de"].Text = "{callsign}, Freigabe nach {airport_destination}";
            modification.IgnoredWarnings.Add("Modification.Voices.0.NoSegments");
            // clearance[1][1] is voice 1 of the second variation. The segment keeps samples 10 to
            // 900 of it, with its wave file hash.
            modification.GetSoundSegments(1).Add(new SoundSegment(clearance.Text, 1, clearance[1][1].WaveFileHash) { SampleStart = 10, SampleEnd = 900 });
            // The marker is given the voice's marker list and is not added to it separately.
            new WaveMarker(200, "callsign", modification.GetWaveMarkers(1));
            return modification;
        }

        private static string Describe(Modification modification)
        {
            // Timestamps use the "o" format, so any loss of precision shows up. Voices are sorted,
            // so the string does not depend on their order.
            return string.Join("|", modification.Id, modification.ModificationType, modification.GvpContentIdentifier, modification.Identifier, modification.Phrase,
                modification.Description, modification.Author, modification.Comment, modification.ForceVariation, modification.Variation, modification.Inclusion,
                modification.Timestamp.ToString("o"), string.Join(",", modification.TranslatedPhrases.Select(translation => translation.Text)),
                string.Join(",", modification.IgnoredWarnings), string.Join(",", modification.DefinedVoiceNumbers.OrderBy(voice => voice).Select(voice => voice + ":"
                    + string.Join(" ", modification.GetSoundSegments(voice).Select(segment => segment + " " + segment.Hash)) + "/"
                    + string.Join(" ", modification.GetWaveMarkers(voice).Select(marker => marker.Name + "@" + marker.Position)))));
        }

        private static string DescribeGroup(Group group)
        {
            // Parent?.Id is null for a top-level group, and string.Join writes it as an empty
            // field.
            return string.Join("|", group.Id, group.Title, group.Description, group.Inclusion, group.CanCreate, group.Parent?.Id, group.Timestamp.ToString("o"), group.Modifications.Count);
        }

        /// <summary>
        /// Keeps what the model registers for a support upload and copies it as the upload holds
        /// it: each file under its path without the drive's colon, the values in Registry.txt.
        /// </summary>
        private sealed class RegisteredForUpload : ITelemetryWriter
        {
            private readonly List<string> files = new List<string>();
            private readonly List<string> registryValues = new List<string>();

            public void CollectFileInCaseOfError(string path) => files.Add(path);

            public void CollectFolderInCaseOfError(string path, string pattern, bool recursive)
            {
                // A folder that does not exist is skipped, so only existing folders add files.
                if (SystemAccess.DirectoryExists(path))
                {
                    files.AddRange(SystemAccess.EnumerateFiles(path, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                }
            }

            public void CollectRegistryKeyInCaseOfError(string registryPath, string value) => registryValues.Add(registryPath + ":\t" + value);

            public void CopyTo(string folder)
            {
                // Files are checked and read through SystemAccess, so a path is copied from where
                // MapPath places it.
                foreach (var file in files.Where(SystemAccess.FileExists))
                {
                    // "C:\Games\x" becomes "C\Games\x" under the folder. The colon is removed and
                    // leading slashes are trimmed so Path.Combine does not treat the result as
                    // rooted.
                    var copy = Path.Combine(folder, file.Replace(":", "").Trim('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(SystemAccess.MapPath(file), copy, true);
                }
                // Registry.txt is always written, even with no values, in the "key:<tab>value"
                // format.
                File.WriteAllLines(Path.Combine(folder, "Registry.txt"), registryValues);
            }

            /// <summary>
            /// The Track methods record nothing, because only the collected files and registry
            /// values are needed.
            /// </summary>
            public void TrackEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics) { }

            public void TrackException(Exception ex, IDictionary<string, string> properties, IDictionary<string, double> metrics) { }

            public void TrackPageView(string name, TimeSpan viewDuration, IDictionary<string, string> properties, IDictionary<string, double> metrics) { }

            public void TrackTraceInformation(string message, IDictionary<string, string> properties, IDictionary<string, double> metrics) { }

            public string GetTelemetryUserId() => string.Empty;
        }
    }
}
