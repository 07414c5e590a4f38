using System;

namespace Jaltavia.EditVoicepack.Client.Exceptions
{
    /// <summary>
    /// No installation of a supported flight simulator was found; the user is asked to locate
    /// one.
    /// </summary>
    public class FlightSimulatorNotFoundException : Exception
    {
        public FlightSimulatorNotFoundException()
            : base("EditVoicepack could not find an installation of a supported flight simulator. Please locate the simulator's main program.")
        {
        }
    }
}
