namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Reports the loading step (a status text) and how far loading is (0 to 1); called on the
    /// loading thread.
    /// </summary>
    public delegate void CreateDataStorageProgressCallback(string text, double progress);
}
