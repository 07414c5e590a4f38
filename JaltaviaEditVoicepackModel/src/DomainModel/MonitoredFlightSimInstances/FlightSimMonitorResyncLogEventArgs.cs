using System;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// What a resync of the monitor found out of date.
    /// </summary>
    public class FlightSimMonitorResyncLogEventArgs : EventArgs
    {
        public FlightSimMonitorResyncLogEventArgs(string log)
        {
            Log = log;
        }

        public string Log { get; }
    }
}
