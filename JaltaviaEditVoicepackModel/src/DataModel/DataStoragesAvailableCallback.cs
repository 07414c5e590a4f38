using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Hands the loaded storages over before community updates and add-ons are applied; from then
    /// on the storages change only through <see cref="DataStorage.SynchronizationContext"/>.
    /// </summary>
    public delegate void DataStoragesAvailableCallback(IEnumerable<DataStorage> dataStorages);
}
