/*
 * Pairs identifiers of modifications pending review with a download SAS token string.
 */
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.BackendData.ModificationDistribution
{
    public class ModificationDownloadInfo
    {
        public IEnumerable<string> ModificationsPendingReview { get; set; }

        public string DownloadSasToken { get; set; }
    }
}
