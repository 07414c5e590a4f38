/*
 * Pairs a reporting token string with a sequence of missing modification identifiers.
 */
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.BackendData.ModificationDistribution
{
    public class MissingModificationsReport
    {
        public string LastReportingToken { get; set; }

        public IEnumerable<string> MissingIdentifiers { get; set; }
    }
}
