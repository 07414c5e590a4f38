using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The JSON form of a modification exchanged with the backend (upload, review, community
    /// updates): { "id", "groups" [ids], "modification": its element of an .evpmod file, as text }.
    /// </summary>
    public static class JsonSerialization
    {
        /// <param name="replaceId">Write a new id instead of the modification's (for an upload).</param>
        public static string GetModificationJson(Modification modification, bool replaceId)
        {
            var element = FileDataMapper.WriteModification(modification);
            if (replaceId)
            {
                element.SetAttributeValue("id", Guid.NewGuid());
            }
            return new JObject
            {
                ["id"] = (string)element.Attribute("id"),
                ["groups"] = new JArray(modification.Groups.Select(group => group.Id.ToString())),
                ["modification"] = element.ToString(SaveOptions.DisableFormatting),
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// The modification, bound to the storage of its content family; throws when none of the
        /// storages has it.
        /// </summary>
        public static Modification ReadModificationFromJson(string json, IEnumerable<DataStorage> dataStorages)
        {
            var element = XElement.Parse((string)JObject.Parse(json)["modification"]);
            var content = FileDataMapper.ParseEnum<GvpContentIdentifier>(element.Attribute("gvpContentIdentifier"));
            var storage = dataStorages.FirstOrDefault(dataStorage => dataStorage.GvpContentIdentifier == content)
                ?? throw new InvalidDataException("No data storage holds the voices of " + content + ".");
            return FileDataMapper.ReadModification(element, storage, content);
        }

        /// <summary>
        /// The modification with the JSON's id, bound to the storage and in no group;
        /// <paramref name="groupReferences"/> are the ids of the groups it belongs to.
        /// </summary>
        public static Modification ReadModificationFromJson(string json, DataStorage dataStorage, out IEnumerable<Guid> groupReferences)
        {
            var jObject = JObject.Parse(json);
            groupReferences = jObject["groups"].Select(group => new Guid((string)group)).ToList();
            var element = XElement.Parse((string)jObject["modification"]);
            return FileDataMapper.ReadModification(element, dataStorage, FileDataMapper.ParseEnum<GvpContentIdentifier>(element.Attribute("gvpContentIdentifier")));
        }
    }
}
