using System;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Starts downloading the community updates of a content family received after the given
    /// partition key; null when there is nothing to download.
    /// </summary>
    public delegate IAsyncResult BeginDownloadUpdatesCallback(GvpContentIdentifier gvpContentIdentifier, string lastReceivedUpdatePartitionKey);
}
