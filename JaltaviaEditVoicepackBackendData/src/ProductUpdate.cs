/*
 * Describes a product version with its download page URL, new features, a sequence of modification
 * update parameters and the server time.
 */
using System;
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.BackendData
{
    public class ProductUpdate
    {
        public string Version { get; set; }

        public string DownloadPageUrl { get; set; }

        public IEnumerable<string> NewFeatures { get; set; }

        public IEnumerable<ModificationDistribution.ModificationUpdateParameters> ModificationUpdateParameters { get; set; }

        public DateTime ServerTime { get; set; }
    }
}
