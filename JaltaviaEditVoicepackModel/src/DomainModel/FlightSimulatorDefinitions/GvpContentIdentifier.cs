namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    /// <summary>
    /// A family of simulators that share one voice pack content. The names travel to the backend.
    /// </summary>
    public enum GvpContentIdentifier
    {
        /// <summary>Not known yet (e.g. an imported file's family is to be detected).</summary>
        Unknown,
        /// <summary>The content FS2004, FSX and Prepar3D share.</summary>
        FS9,
        /// <summary>Dovetail Games' content.</summary>
        Dovetail,
    }
}
