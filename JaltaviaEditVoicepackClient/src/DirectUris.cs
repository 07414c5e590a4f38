using Jaltavia.EditVoicepack.BackendData;
using Jaltavia.EditVoicepack.DomainModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Jaltavia.EditVoicepack.Client
{
    static class DirectUris
    {
        static object lockObject = new object();
        /// <summary>
        /// The static initializer starts the fetch once, when the class is first used. Every
        /// TryGetUrl call awaits that same task, so the backend is queried at most once per run.
        /// </summary>
        static Task<IEnumerable<DirectUri>> websiteLinks = GetWebsiteLinks();

        /// <summary>
        /// Looks through our list of links and tries to find one by ID.
        /// </summary>
        /// <param name="uriId">ID of the URI.</param>
        /// <returns>Linked URL, or null if not available.</returns>
        public static async Task<string> TryGetUrl(string uriId)
        {
            return (await websiteLinks).FirstOrDefault(l => l.Id == uriId)?.Uri;
        }

        static async Task<IEnumerable<DirectUri>> GetWebsiteLinks()
        {
            try
            {
                if(await BackendConnection.IsBackendAvailable)
                {
                    return (await BackendConnection.GetAsync<List<DirectUri>>("/DirectUris"));
                }
            }
            catch (Exception exc)
            {
                Telemetry.TrackException(exc);
            }

            // If the backend is unavailable or the request throws, the list is empty, so lookups
            // return null and do not fail.
            return Enumerable.Empty<DirectUri>();
        }
    }
}
