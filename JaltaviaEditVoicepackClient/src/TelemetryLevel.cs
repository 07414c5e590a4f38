namespace Jaltavia.EditVoicepack.Client
{
    /// <summary>
    /// How much usage data is sent; saved as an int in the settings. The settings page stores
    /// None, ErrorsOnly or Full, and the senders compare with Minimal (exceptions) and Full
    /// (everything), so ErrorsOnly and Minimal are one level under two names. DontCollect holds
    /// for one run and is never saved.
    /// </summary>
    public enum TelemetryLevel
    {
        Unknown = 0,
        DontCollect = 1,
        None = 2,
        ErrorsOnly = 3,
        Minimal = ErrorsOnly,
        Full = 4,
    }
}
