using System;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Applies a completed download of <see cref="BeginDownloadUpdatesCallback"/> to the storage;
    /// called through <see cref="DataStorage.SynchronizationContext"/>.
    /// </summary>
    public delegate void EndDownloadUpdatesCallback(IAsyncResult asyncResult, DataStorage dataStorage);
}
