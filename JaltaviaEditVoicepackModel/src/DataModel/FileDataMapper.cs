using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Keeps the data storages in files: the database, one XML file per content family in
    /// "&lt;CommonApplicationData&gt;\Jaltavia\EditVoicepack" (in review mode its "Review" folder),
    /// and the .evpmod files of exported modifications. Modification types are written as numbers,
    /// since the type's names have aliases. Safe to use from several threads at once.
    /// </summary>
    public class FileDataMapper
    {
        private static readonly XNamespace Namespace = "http://www.voicepack-tools.example/EditVoicepack/Data/1";

        /// <summary>
        /// The program's data folder, shared by all users of the machine.
        /// </summary>
        internal static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jaltavia", "EditVoicepack");

        /// <summary>
        /// Whether loads and saves use the review store, the master of the community tree.
        /// </summary>
        public static bool IsReview { get; private set; }

        public static void SetReviewMode(bool isReview)
        {
            IsReview = isReview;
        }

        /// <summary>
        /// The saved storage of the voice pack's content family, or a new one holding the default
        /// tree when none is saved.
        /// </summary>
        public static DataStorage Load(GvpHandler gvpHandler)
        {
            var path = GetDatabasePath(gvpHandler.GvpContentIdentifier);
            if (!SystemAccess.FileExists(path))
            {
                return DataStorage.CreateDefault(gvpHandler);
            }
            var root = XDocument.Parse(SystemAccess.ReadAllText(path)).Root;
            var storage = new DataStorage(gvpHandler, ParseEnum<AtcPhraseologyVariant>(root.Attribute("atcPhraseology")))
            {
                LastReceivedUpdatesPartitionKey = (string)root.Attribute("lastReceivedUpdatesPartitionKey"),
            };
            var modifications = root.Elements(Namespace + "Modification").Select(element => ReadModification(element, storage, storage.GvpContentIdentifier)).ToDictionary(modification => modification.Id);
            ReadGroup(root, storage, modifications);
            return storage;
        }

        /// <summary>
        /// Writes the storage's database. <paramref name="includeBackup"/> also keeps a copy of it
        /// beside it (the wizard asks for one right before the voice pack update). The licence
        /// changes nothing saved: the updater is told it directly.
        /// </summary>
        public void Save(DataStorage dataStorage, bool includeBackup, bool isLicensed)
        {
            var path = GetDatabasePath(dataStorage.GvpContentIdentifier);
            var root = WriteGroup(Namespace + "EditVoicepackData", dataStorage);
            root.Add(new XAttribute("atcPhraseology", dataStorage.AtcPhraseology),
                Attribute("lastReceivedUpdatesPartitionKey", dataStorage.LastReceivedUpdatesPartitionKey),
                // Once per id: groups refer to modifications by id, and review mode can put a second
                // copy of a reviewed upload (same id) into the tree.
                dataStorage.AllModifications.GroupBy(modification => modification.Id).Select(same => WriteModification(same.First())));
            using (var stream = SystemAccess.CreateFileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.None))
            {
                new XDocument(root).Save(stream);
            }
            if (includeBackup)
            {
                SystemAccess.CopyFile(path, Path.ChangeExtension(path, ".backup.xml"), true);
            }
        }

        /// <summary>
        /// The text of an .evpmod file holding the modifications; its declaration says UTF-8.
        /// </summary>
        public string GetModificationsXml(IEnumerable<Modification> modifications)
        {
            var document = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(Namespace + "EditVoicepackModifications", modifications.Select(WriteModification)));
            return document.Declaration + Environment.NewLine + document;
        }

        /// <summary>
        /// The modifications of an .evpmod file, each bound to the storage of its content family
        /// (<paramref name="gvpContentIdentifier"/>, or the one the file names when Unknown). A
        /// modification is refused when no storage has its family or the voice pack lacks a
        /// recording it uses; it counts as imported from another simulator version when a
        /// recording differs. <paramref name="isThirdPartyFile"/> marks the modifications as an
        /// add-on's, enabled and coming from the file. EditVoicepack 3 files (.vcpmod) are refused:
        /// their layout is not known.
        /// </summary>
        public IEnumerable<ImportResult> Import(IEnumerable<DataStorage> dataStorages, string fileName, bool isThirdPartyFile, GvpContentIdentifier gvpContentIdentifier)
        {
            if (string.Equals(Path.GetExtension(fileName), ".vcpmod", StringComparison.OrdinalIgnoreCase))
            {
                return new[]
                {
                    new ImportResult(new Modification(ModificationType.None, Path.GetFileNameWithoutExtension(fileName), null, gvpContentIdentifier),
                        "EditVoicepack 3 files (.vcpmod) cannot be imported; only EditVoicepack X files (.evpmod) can."),
                };
            }
            var root = XDocument.Parse(SystemAccess.ReadAllText(fileName)).Root;
            if (root.Name != Namespace + "EditVoicepackModifications")
            {
                throw new InvalidDataException("The file holds no EditVoicepack modifications.");
            }
            var results = new List<ImportResult>();
            foreach (var element in root.Elements(Namespace + "Modification"))
            {
                var content = gvpContentIdentifier != GvpContentIdentifier.Unknown ? gvpContentIdentifier : ParseEnum<GvpContentIdentifier>(element.Attribute("gvpContentIdentifier"));
                var storage = dataStorages.FirstOrDefault(dataStorage => dataStorage.GvpContentIdentifier == content);
                var modification = ReadModification(element, storage, content);
                var segments = modification.DefinedVoiceNumbers.SelectMany(voice => modification.GetSoundSegments(voice)
                    .Select(segment => new { Voice = voice, Segment = segment, Recording = storage == null ? null : FindRecording(storage.GvpHandler, segment, voice) })).ToList();
                var missing = segments.FirstOrDefault(segment => segment.Recording == null);
                modification.ImportedFromUnknownFsVersion = segments.Any(segment => segment.Recording != null && segment.Recording.WaveFileHash != segment.Segment.Hash);
                if (isThirdPartyFile)
                {
                    modification.IsSigned3rdPartyModification = true;
                    modification.FilePath = fileName;
                    modification.Inclusion = Inclusion.Enabled;
                }
                results.Add(new ImportResult(modification, storage == null ? "No installed flight simulator has the voices of " + content + "."
                    : missing != null ? "The voice pack has no recording " + missing.Segment.Identifier + " (variation " + missing.Segment.Variation + ", voice " + missing.Voice + ")."
                    : null));
            }
            return results;
        }

        private static string GetDatabasePath(GvpContentIdentifier gvpContentIdentifier)
        {
            return Path.Combine(DataFolder, IsReview ? "Review" : string.Empty, gvpContentIdentifier + ".xml");
        }

        /// <summary>
        /// The voice pack's entry a segment is cut from, or null when the voice pack has none.
        /// </summary>
        private static GvpSoundAndPhrase FindRecording(GvpHandler gvpHandler, SoundSegment segment, int voice)
        {
            var identifier = gvpHandler.Identifiers[segment.Identifier];
            return identifier != null && segment.Variation < identifier.Count && voice < gvpHandler.Voices.Count ? identifier[segment.Variation][voice] : null;
        }

        /// <summary>
        /// A group with its warnings, the ids of its modifications and its child groups.
        /// </summary>
        private static XElement WriteGroup(XName name, Group group)
        {
            return new XElement(name,
                new XAttribute("id", group.Id),
                Attribute("title", group.Title),
                Attribute("description", group.Description),
                new XAttribute("inclusion", group.Inclusion),
                new XAttribute("canCreate", (int)group.CanCreate),
                new XAttribute("timestamp", group.Timestamp),
                group.IgnoredWarnings.Select(warning => new XElement(Namespace + "IgnoredWarning", warning)),
                group.Modifications.Select(modification => new XElement(Namespace + "ModificationRef", new XAttribute("id", modification.Id))),
                group.Groups.Select(child => WriteGroup(Namespace + "Group", child)));
        }

        /// <summary>
        /// Reads a group element into <paramref name="group"/>; each child group is read while
        /// detached and then added, so the storage follows every subtree once.
        /// </summary>
        private static void ReadGroup(XElement element, Group group, Dictionary<Guid, Modification> modifications)
        {
            group.Id = (Guid)element.Attribute("id");
            group.Title = (string)element.Attribute("title");
            group.Description = (string)element.Attribute("description");
            group.Inclusion = ParseEnum<Inclusion>(element.Attribute("inclusion"));
            group.CanCreate = (ModificationType)(int)element.Attribute("canCreate");
            group.IgnoredWarnings.AddRange(element.Elements(Namespace + "IgnoredWarning").Select(warning => warning.Value));
            group.Modifications.AddRange(element.Elements(Namespace + "ModificationRef").Select(reference => modifications[(Guid)reference.Attribute("id")]));
            foreach (var childElement in element.Elements(Namespace + "Group"))
            {
                var child = new Group(null, null) { GvpContentIdentifier = group.GvpContentIdentifier };
                ReadGroup(childElement, child, modifications);
                group.Groups.Add(child);
            }
            group.Timestamp = (DateTime)element.Attribute("timestamp");
        }

        internal static XElement WriteModification(Modification modification)
        {
            return new XElement(Namespace + "Modification",
                new XAttribute("id", modification.Id),
                new XAttribute("type", (int)modification.ModificationType),
                new XAttribute("gvpContentIdentifier", modification.GvpContentIdentifier),
                Attribute("identifier", modification.Identifier),
                Attribute("phrase", modification.Phrase),
                Attribute("description", modification.Description),
                Attribute("author", modification.Author),
                Attribute("comment", modification.Comment),
                new XAttribute("forceVariation", modification.ForceVariation),
                new XAttribute("variation", modification.Variation),
                new XAttribute("inclusion", modification.Inclusion),
                new XAttribute("timestamp", modification.Timestamp),
                modification.TranslatedPhrases.Where(translation => translation.Text != null)
                    .Select(translation => new XElement(Namespace + "Translation", new XAttribute("language", translation.Language), translation.Text)),
                modification.IgnoredWarnings.Select(warning => new XElement(Namespace + "IgnoredWarning", warning)),
                modification.DefinedVoiceNumbers.OrderBy(voice => voice).Select(voice => new XElement(Namespace + "Voice",
                    new XAttribute("number", voice),
                    modification.GetSoundSegments(voice).Select(segment => new XElement(Namespace + "Segment",
                        new XAttribute("identifier", segment.Identifier),
                        new XAttribute("variation", segment.Variation),
                        Attribute("hash", segment.Hash),
                        new XAttribute("start", segment.SampleStart),
                        new XAttribute("end", segment.SampleEnd))),
                    modification.GetWaveMarkers(voice).Select(marker => new XElement(Namespace + "Marker",
                        Attribute("name", marker.Name),
                        new XAttribute("position", marker.Position))))));
        }

        internal static Modification ReadModification(XElement element, DataStorage storage, GvpContentIdentifier gvpContentIdentifier)
        {
            var modification = new Modification((ModificationType)(int)element.Attribute("type"), (string)element.Attribute("identifier"), storage, gvpContentIdentifier)
            {
                Id = (Guid)element.Attribute("id"),
                Phrase = (string)element.Attribute("phrase"),
                Description = (string)element.Attribute("description"),
                Author = (string)element.Attribute("author"),
                Comment = (string)element.Attribute("comment"),
                ForceVariation = (bool)element.Attribute("forceVariation"),
                Variation = (int)element.Attribute("variation"),
                Inclusion = ParseEnum<Inclusion>(element.Attribute("inclusion")),
            };
            foreach (var translation in element.Elements(Namespace + "Translation"))
            {
                modification.TranslatedPhrases[(string)translation.Attribute("language")].Text = translation.Value;
            }
            modification.IgnoredWarnings.AddRange(element.Elements(Namespace + "IgnoredWarning").Select(warning => warning.Value));
            foreach (var voice in element.Elements(Namespace + "Voice"))
            {
                var number = (int)voice.Attribute("number");
                modification.GetSoundSegments(number).AddRange(voice.Elements(Namespace + "Segment").Select(segment =>
                    new SoundSegment((string)segment.Attribute("identifier"), (int)segment.Attribute("variation"), (string)segment.Attribute("hash"))
                    {
                        SampleStart = (int)segment.Attribute("start"),
                        SampleEnd = (int)segment.Attribute("end"),
                    }));
                modification.GetWaveMarkers(number).AddRange(voice.Elements(Namespace + "Marker").Select(marker =>
                    new WaveMarker((int)marker.Attribute("position"), (string)marker.Attribute("name"), null)));
            }
            modification.Timestamp = (DateTime)element.Attribute("timestamp");
            return modification;
        }

        /// <summary>
        /// An attribute, or nothing for a null value.
        /// </summary>
        private static XAttribute Attribute(string name, string value)
        {
            return value == null ? null : new XAttribute(name, value);
        }

        internal static T ParseEnum<T>(XAttribute attribute)
        {
            return (T)Enum.Parse(typeof(T), attribute.Value);
        }
    }
}
