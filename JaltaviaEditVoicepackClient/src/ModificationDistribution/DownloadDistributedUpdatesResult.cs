/*
 * Downloads data updates for one voice source from an Azure table and applies them to a local
 * DataStorage. Callers start with BeginDownloadAndApplyUpdates, which runs Download in the
 * background and completes an IAsyncResult. They then pass that result and the storage to
 * EndDownloadAndApplyUpdates, which applies the updates and saves the storage. Updates are applied
 * in order of partition key and then row key. Group updates rebuild Group objects through a shared
 * lookup by id, and modification updates move Modification objects between groups. The partition
 * key of the last applied update is stored, so the next download asks only for later partitions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Jaltavia.EditVoicepack.BackendData;
using Jaltavia.EditVoicepack.BackendData.ModificationDistribution;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json.Linq;

namespace Jaltavia.EditVoicepack.Client.ModificationDistribution
{
    class DownloadDistributedUpdatesResult
    {
        /// <summary>
        /// The partition key the download started from, reported back when no new updates arrived.
        /// </summary>
        private readonly string lastReceivedUpdatesPartitionKey;
        private readonly IList<DataUpdate> updates;

        private DownloadDistributedUpdatesResult(IEnumerable<DataUpdate> updates, string lastReceivedUpdatesPartitionKey)
        {
            this.lastReceivedUpdatesPartitionKey = lastReceivedUpdatesPartitionKey;

            // Sorts by partition key and then row key joined with a space; for example partition
            // "A" and row "2" sort as "A 2". This order is the order the updates are applied in.
            updates = updates.OrderBy(update => update.PartitionKey + " " + update.RowKey);

            this.updates = updates.ToList();
        }

        /// <summary>
        /// With updates, this is the partition key of the last update in sorted order; with none,
        /// it is the key the download was asked to start after.
        /// </summary>
        public string ReceivedUpdatesPartitionKey => updates.Any() ? updates.Last().PartitionKey : lastReceivedUpdatesPartitionKey;

        /// <summary>
        /// Asynchronous pattern wrapper around Download: the returned Task is the IAsyncResult that
        /// EndDownloadAndApplyUpdates expects.
        /// </summary>
        public static IAsyncResult BeginDownloadAndApplyUpdates(GvpContentIdentifier gvpContentIdentifier, string lastReceivedUpdatesPartitionKey, AsyncCallback callback, object state)
        {
            // Passing the state here makes it the AsyncState of the returned IAsyncResult.
            var tcs = new TaskCompletionSource<DownloadDistributedUpdatesResult>(state);

            var downloadTask = Download(gvpContentIdentifier, lastReceivedUpdatesPartitionKey);
            downloadTask.ContinueWith(t =>
            {
                // On a fault the inner exceptions are handed over one by one, so the result Task
                // wraps the original exceptions and not a nested AggregateException.
                if (t.IsFaulted)
                    tcs.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled)
                    tcs.TrySetCanceled();
                else
                    tcs.TrySetResult(t.Result);

                // The callback runs only after the task is completed, so reading its Result inside
                // the callback does not wait.
                callback?.Invoke(tcs.Task);
            });

            return tcs.Task;
        }

        public static void EndDownloadAndApplyUpdates(IAsyncResult asyncResult, DataStorage dataStorage)
        {
            DownloadDistributedUpdatesResult result;
            try
            {
                // Result rethrows a failed or cancelled download as an exception, which is only
                // tracked here, and the storage is left untouched. A null result, returned when no
                // backend or no update parameters exist, applies nothing.
                result = ((Task<DownloadDistributedUpdatesResult>) asyncResult).Result;
            }
            catch (Exception exception)
            {
                Telemetry.TrackException(exception);
                return;
            }

            try
            {
                result?.ApplyUpdatesToDataStorage(dataStorage);
            }
            catch (AggregateException exception)
            {
                // Throws the first inner exception with its original stack trace instead of the
                // AggregateException wrapper; the throw after it never runs.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        public static async Task<DownloadDistributedUpdatesResult> Download(GvpContentIdentifier gvpContentIdentifier, string lastReceivedUpdatesPartitionKey)
        {
            // Returns null whenever the backend, the product update or matching parameters are
            // missing; callers treat null as "nothing to apply".
            if (!await BackendConnection.IsBackendAvailable)
            {
                return null;
            }

            var productUpdate = await BackendConnection.ProductUpdate;
            if (productUpdate == null)
            {
                return null;
            }

            // Matches parameters to the content identifier by its string form, ignoring case.
            var updateParameters = productUpdate.ModificationUpdateParameters?.FirstOrDefault(pu => pu.VoiceSourceIdentifier.Equals(gvpContentIdentifier.ToString(), StringComparison.InvariantCultureIgnoreCase));
            if (updateParameters == null)
            {
                return null;
            }

            var credentials = new StorageCredentials(updateParameters.UpdateToken);
            var tableClient = new CloudTableClient(new Uri(updateParameters.BaseUri), credentials);

            var query = new TableQuery<DataUpdate>();
            // With no stored key the whole table is read; otherwise only partitions whose keys
            // compare greater than the stored key are read.
            if (!string.IsNullOrEmpty(lastReceivedUpdatesPartitionKey))
            {
                query = query.Where(TableQuery.GenerateFilterCondition("PartitionKey", "gt", lastReceivedUpdatesPartitionKey));
            }

            var updates = Enumerable.Empty<DataUpdate>();

            var table = tableClient.GetTableReference(updateParameters.TableName);
            TableContinuationToken segmentToken = null;

            // Table queries return results in segments; the loop continues until the service
            // returns no continuation token.
            do
            {
                var segment = await table.ExecuteQuerySegmentedAsync(query, segmentToken);
                segmentToken = segment.ContinuationToken;
                if (segment.Results != null)
                {
                    // The sequence is evaluated lazily until the constructor sorts it.
                    updates = updates.Union(segment.Results);
                }
            } while (segmentToken != null);

            return new DownloadDistributedUpdatesResult(updates, lastReceivedUpdatesPartitionKey);
        }

        public void ApplyUpdatesToDataStorage(DataStorage dataStorage)
        {
            // An empty batch returns early, so neither the stored key nor the file is touched.
            if (!updates.Any())
            {
                return;
            }

            // Lookup of all groups by id, shared by every update in the batch; each group change
            // below replaces entries in it. ToDictionary throws if two groups share an id.
            var groupsLookup = dataStorage.Descendents.ToDictionary(g => g.Id);

            foreach (var update in updates)
            {
                ApplyUpdate(update, dataStorage, groupsLookup);
            }

            // Set only after every update applied; if one throws, the key and the file stay
            // unchanged, while earlier changes remain in memory.
            dataStorage.LastReceivedUpdatesPartitionKey = updates.Last().PartitionKey;

            var dataMapper = new FileDataMapper();
            dataMapper.Save(dataStorage, false, EditVoicepackLicense.Instance.IsLicensed);
        }

        private void ApplyUpdate(DataUpdate update, DataStorage dataStorage, Dictionary<Guid, Group> groupLookup)
        {
            // An unknown entity type throws and stops the rest of the batch.
            switch (update.EntityType)
            {
                case "Modification":
                    ApplyModificationUpdate(update, dataStorage, groupLookup);
                    break;
                case "Group":
                    ApplyGroupUpdate(update, dataStorage, groupLookup);
                    break;
                default:
                    throw new NotSupportedException("Unknown update entity type: " + update.EntityType);
            }
        }

        /// <summary>
        /// Create and Update are handled the same way, Delete removes the group; any other
        /// operation is silently ignored.
        /// </summary>
        private void ApplyGroupUpdate(DataUpdate update, DataStorage dataStorage, Dictionary<Guid, Group> groupsLookup)
        {
            var payload = JObject.Parse(update.PayloadDecompressed);

            var id = new Guid(payload["id"].Value<string>());

            switch (update.Operation)
            {
                case "Create":
                case "Update":
                    // A group whose payload names no parent is a top-level group of the storage.
                    var parentId = dataStorage.Id;
                    if (payload["parent"] != null)
                    {
                        parentId = new Guid(payload["parent"].Value<string>());
                    }

                    // The inclusion name is matched to the enum ignoring case.
                    var inclusion = (Inclusion) Enum.Parse(typeof(Inclusion), payload["inclusion"].Value<string>(), ignoreCase: true);

                    var title = payload["title"].Value<string>();
                    var description = payload["description"].Value<string>();
                    // A timestamp without an offset is read as UTC, and the result is kept in UTC.
                    var timestamp = DateTime.Parse(payload["timestamp"].Value<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

                    CreateOrUpdateGroup(id, parentId, title, description, inclusion, timestamp, groupsLookup);
                    break;

                case "Delete":
                    DeleteGroup(id, groupsLookup);
                    break;
            }
        }

        /// <summary>
        /// Replaces any existing group with a new Group object that keeps the old group's
        /// modifications and child groups, and records the new object in the lookup.
        /// </summary>
        private void CreateOrUpdateGroup(Guid id, Guid parentId, string title, string description, Inclusion inclusion, DateTime timestamp, Dictionary<Guid, Group> groupsLookup)
        {
            Group existingGroup;

            IEnumerable<Modification> modifications = Enumerable.Empty<Modification>();
            IEnumerable<Group> childGroups = Enumerable.Empty<Group>();

            if (groupsLookup.TryGetValue(id, out existingGroup))
            {
                modifications = existingGroup.Modifications;
                childGroups = existingGroup.Groups;

                // The old entry is removed before the parent is looked up, so a group naming
                // itself as parent fails: its id is no longer in the lookup and the exception
                // below is thrown.
                groupsLookup.Remove(id);
                // A group deleted earlier in the batch has no parent any more.
                existingGroup.Parent?.Groups.Remove(existingGroup);
            }

            Group parent = null;
            // An empty parent id gives a group with no parent; any other parent id must already be
            // in the lookup.
            if (parentId != Guid.Empty)
            {
                if (!groupsLookup.TryGetValue(parentId, out parent))
                {
                    throw new Exception(string.Format("Failed adding or modifying the group {0} ({1}) as the parent group with id {2} is not available", id, title, parentId));
                }
            }

            var group = new Group(title, parent) { Id = id, Description = description, Inclusion = inclusion, Timestamp = timestamp };

            // Later updates in the same batch find this new object and not the replaced one.
            groupsLookup[id] = group;

            group.Groups.AddRange(childGroups);
            group.Modifications.AddRange(modifications);
        }

        private void DeleteGroup(Guid id, Dictionary<Guid, Group> groupsLookup)
        {
            Group group;
            // Child groups are deleted first, depth first, through the same method.
            if (groupsLookup.TryGetValue(id, out group))
            {
                foreach (var childGroup in group.Groups)
                {
                    DeleteGroup(childGroup.Id, groupsLookup);
                }
            }

            // Removes the group from the child list of every group in the lookup, wherever it is
            // nested.
            foreach (var lookupGroup in groupsLookup.Values)
            {
                lookupGroup.Groups.Remove(group);
            }
        }

        /// <summary>
        /// Unlike group updates, an unknown operation here throws and stops the rest of the batch.
        /// </summary>
        private void ApplyModificationUpdate(DataUpdate update, DataStorage dataStorage, Dictionary<Guid, Group> groupLookup)
        {
            switch (update.Operation)
            {
                case "Create":
                case "Update":
                    IEnumerable<Guid> groupReferences;
                    // The reader also returns the ids of the groups the modification belongs to.
                    var modification = JsonSerialization.ReadModificationFromJson(update.PayloadDecompressed, dataStorage, out groupReferences);
                    AddOrUpdateModification(modification, groupReferences, dataStorage, groupLookup);
                    break;

                case "Delete":
                    var jObject = JObject.Parse(update.PayloadDecompressed);
                    // A delete payload is only read for its id.
                    var modificationId = new Guid(jObject.Property("id").Value.Value<string>());
                    DeleteModification(modificationId, dataStorage);
                    break;

                default:
                    throw new NotSupportedException("Unknown update operation: " + update.Operation);
            }
        }

        private void AddOrUpdateModification(Modification modification, IEnumerable<Guid> groupReferences, DataStorage dataStorage, Dictionary<Guid, Group> groupLookup)
        {
            // Search is by id across all groups; a match is first removed from every group that
            // holds it.
            Modification existingModification = dataStorage.AllModifications.FirstOrDefault(m => m.Id == modification.Id);
            if (existingModification != null)
            {
                DeleteModification(modification.Id, dataStorage);

                // The inclusion chosen locally is kept on the incoming copy.
                modification.Inclusion = existingModification.Inclusion;
            }

            // Group ids missing from the lookup are skipped, so a modification whose groups are
            // all unknown ends up in no group.
            foreach (var groupId in groupReferences)
            {
                Group group;
                if (groupLookup.TryGetValue(groupId, out group))
                {
                    group.Modifications.Add(modification);
                }
            }
        }

        private void DeleteModification(Guid id, DataStorage dataStorage)
        {
            // Matches are collected into a list before removal, so the group collections are not
            // changed while they are being enumerated.
            var modificationGroupTupleList = dataStorage.Descendents.SelectMany(group => group.Modifications, (group, modification) => new { group, modification }).Where(a => a.modification.Id == id).Select(a => new { a.group, a.modification }).ToList();
            foreach (var modificationGroupTuple in modificationGroupTupleList)
            {
                modificationGroupTuple.group.Modifications.Remove(modificationGroupTuple.modification);
            }
        }
    }
}
