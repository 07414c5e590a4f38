using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The JSON form of a modification exchanged with the backend (upload, review, community
    /// updates): { "id", "type" (number), "gvpContentIdentifier", "identifier", "phrase",
    /// "translations" { language: text }, "description", "author", "comment", "forceVariation",
    /// "variation", "inclusion", "timestamp" (round-trip UTC), "ignoredWarnings" [], "groups" [ids],
    /// "voices" [ { "number", "segments" [ { "identifier", "variation", "hash", "start", "end" } ],
    /// "markers" [ { "name", "position" } ] } ] }.
    /// </summary>
    public static class JsonSerialization
    {
        /// <param name="replaceId">Write a new id instead of the modification's (for an upload).</param>
        public static string GetModificationJson(Modification modification, bool replaceId)
        {
            return new JObject
            {
                ["id"] = (replaceId ? Guid.NewGuid() : modification.Id).ToString(),
                ["type"] = (int)modification.ModificationType,
                ["gvpContentIdentifier"] = modification.GvpContentIdentifier.ToString(),
                ["identifier"] = modification.Identifier,
                ["phrase"] = modification.Phrase,
                ["translations"] = new JObject(modification.TranslatedPhrases.Select(translation => new JProperty(translation.Language, translation.Text))),
                ["description"] = modification.Description,
                ["author"] = modification.Author,
                ["comment"] = modification.Comment,
                ["forceVariation"] = modification.ForceVariation,
                ["variation"] = modification.Variation,
                ["inclusion"] = modification.Inclusion.ToString(),
                ["timestamp"] = modification.Timestamp.ToString("o", CultureInfo.InvariantCulture),
                ["ignoredWarnings"] = new JArray(modification.IgnoredWarnings),
                ["groups"] = new JArray(modification.Groups.Select(group => group.Id.ToString())),
                ["voices"] = new JArray(modification.DefinedVoiceNumbers.OrderBy(voice => voice).Select(voice => new JObject
                {
                    ["number"] = voice,
                    ["segments"] = new JArray(modification.GetSoundSegments(voice).Select(segment => new JObject
                    {
                        ["identifier"] = segment.Identifier,
                        ["variation"] = segment.Variation,
                        ["hash"] = segment.Hash,
                        ["start"] = segment.SampleStart,
                        ["end"] = segment.SampleEnd,
                    })),
                    ["markers"] = new JArray(modification.GetWaveMarkers(voice).Select(marker => new JObject
                    {
                        ["name"] = marker.Name,
                        ["position"] = marker.Position,
                    })),
                })),
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// The modification, bound to the storage of its content family; throws when none of the
        /// storages has it.
        /// </summary>
        public static Modification ReadModificationFromJson(string json, IEnumerable<DataStorage> dataStorages)
        {
            var jObject = Parse(json);
            var content = (GvpContentIdentifier)Enum.Parse(typeof(GvpContentIdentifier), (string)jObject["gvpContentIdentifier"]);
            var storage = dataStorages.FirstOrDefault(dataStorage => dataStorage.GvpContentIdentifier == content)
                ?? throw new InvalidDataException("No data storage holds the voices of " + content + ".");
            return ReadModification(jObject, storage);
        }

        /// <summary>
        /// The modification with the JSON's id, bound to the storage and in no group;
        /// <paramref name="groupReferences"/> are the ids of the groups it belongs to.
        /// </summary>
        public static Modification ReadModificationFromJson(string json, DataStorage dataStorage, out IEnumerable<Guid> groupReferences)
        {
            var jObject = Parse(json);
            groupReferences = jObject["groups"].Select(group => new Guid((string)group)).ToList();
            return ReadModification(jObject, dataStorage);
        }

        /// <summary>
        /// The JSON object, its strings left as they are (not taken for dates).
        /// </summary>
        private static JObject Parse(string json)
        {
            return JObject.Load(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });
        }

        private static Modification ReadModification(JObject jObject, DataStorage storage)
        {
            var modification = new Modification((ModificationType)(int)jObject["type"], (string)jObject["identifier"], storage,
                (GvpContentIdentifier)Enum.Parse(typeof(GvpContentIdentifier), (string)jObject["gvpContentIdentifier"]))
            {
                Id = new Guid((string)jObject["id"]),
                Phrase = (string)jObject["phrase"],
                Description = (string)jObject["description"],
                Author = (string)jObject["author"],
                Comment = (string)jObject["comment"],
                ForceVariation = (bool)jObject["forceVariation"],
                Variation = (int)jObject["variation"],
                Inclusion = (Inclusion)Enum.Parse(typeof(Inclusion), (string)jObject["inclusion"]),
            };
            foreach (var translation in (JObject)jObject["translations"])
            {
                modification.TranslatedPhrases[translation.Key].Text = (string)translation.Value;
            }
            modification.IgnoredWarnings.AddRange(jObject["ignoredWarnings"].Select(warning => (string)warning));
            foreach (var voice in jObject["voices"])
            {
                var number = (int)voice["number"];
                modification.GetSoundSegments(number).AddRange(voice["segments"].Select(segment =>
                    new SoundSegment((string)segment["identifier"], (int)segment["variation"], (string)segment["hash"])
                    {
                        SampleStart = (int)segment["start"],
                        SampleEnd = (int)segment["end"],
                    }));
                modification.GetWaveMarkers(number).AddRange(voice["markers"].Select(marker => new WaveMarker((int)marker["position"], (string)marker["name"], null)));
            }
            modification.Timestamp = DateTime.Parse((string)jObject["timestamp"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return modification;
        }
    }
}
