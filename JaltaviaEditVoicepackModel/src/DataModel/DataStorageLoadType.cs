namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// What <see cref="DataStorage.CreateDataStorages"/> reads.
    /// </summary>
    public enum DataStorageLoadType
    {
        /// <summary>The installed simulators' voice packs, joined with the saved data.</summary>
        LoadFromVoicepackAndDatabase,
    }
}
