/*
 * Fetches modifications that are waiting for review from the backend, for administrators only.
 * Download stores the raw JSON from the /Modifications endpoint, and GetModificationsPendingReview
 * later turns each JSON string into a Modification against the given data storages.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Jaltavia.EditVoicepack.BackendData;
using Jaltavia.EditVoicepack.BackendData.ModificationDistribution;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jaltavia.EditVoicepack.Client.ModificationDistribution
{
    class DownloadUpdatesForReviewResult
    {
        /// <summary>
        /// Raw JSON for each pending modification; it is parsed only when
        /// GetModificationsPendingReview is called.
        /// </summary>
        private readonly IEnumerable<string> reviewModificationsJson;

        private DownloadUpdatesForReviewResult(IEnumerable<string> reviewModificationsJson)
        {
            this.reviewModificationsJson = reviewModificationsJson;
        }

        public IEnumerable<Modification> GetModificationsPendingReview(IEnumerable<DataStorage> dataStorages)
        {
            if (reviewModificationsJson == null)
            {
                return Enumerable.Empty<Modification>();
            }

            // ToList parses every entry right away, so a parse error surfaces here and not during
            // later enumeration.
            return reviewModificationsJson.Select(json => JsonSerialization.ReadModificationFromJson(json, dataStorages)).ToList();
        }

        public static async Task<DownloadUpdatesForReviewResult> Download(CancellationToken cancellationToken)
        {
            // Returns null when the user is not an administrator or the backend is unavailable.
            if (!EditVoicepackLicense.Instance.IsAdministrator)
            {
                return null;
            }

            if (!await BackendConnection.IsBackendAvailable)
            {
                return null;
            }

            var downloadInfo = await BackendConnection.GetAsync<ModificationDownloadInfo>("/Modifications");

            return new DownloadUpdatesForReviewResult(downloadInfo.ModificationsPendingReview);
        }
    }
}
