/*
 * Holds the [fltsim.N] entries that name one atc_airline identifier. FlightSimMonitor passes the
 * entry as owner for the airline prefix, so the casts expect entries, and any other object throws.
 * RemoveOwner returns true once no owning entry remains.
 */
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// An airline call sign that [fltsim.N] entries of aircraft.cfg files name (atc_airline).
    /// </summary>
    public class RequiredGvpIdentifierForAircraftCfgEntry : RequiredGvpIdentifier
    {
        internal RequiredGvpIdentifierForAircraftCfgEntry(string gvpIdentifier, GvpContentIdentifier gvpContentIdentifier)
            : base(gvpIdentifier, gvpContentIdentifier)
        {
        }

        public EventedList<AircraftCfgEntry> OwningAircractCfgEntries { get; } = new EventedList<AircraftCfgEntry>();

        internal override void AddOwner(object owner)
        {
            OwningAircractCfgEntries.Add((AircraftCfgEntry)owner);
        }

        internal override bool RemoveOwner(object owner)
        {
            OwningAircractCfgEntries.Remove((AircraftCfgEntry)owner);
            return OwningAircractCfgEntries.Count == 0;
        }
    }
}
