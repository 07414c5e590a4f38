/*
 * Holds the aircraft.cfg files that name one atc_type or atc_model identifier. FlightSimMonitor
 * passes the file itself as owner for these prefixes, so the casts expect files, and any other
 * object throws. RemoveOwner returns true once no owning file remains.
 */
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// A manufacturer or model that aircraft.cfg files name (atc_type, atc_model).
    /// </summary>
    public class RequiredGvpIdentifierForAircraftCfg : RequiredGvpIdentifier
    {
        internal RequiredGvpIdentifierForAircraftCfg(string gvpIdentifier, GvpContentIdentifier gvpContentIdentifier)
            : base(gvpIdentifier, gvpContentIdentifier)
        {
        }

        public EventedList<MonitoredAircraftCfgFile> OwningAircractCfgFiles { get; } = new EventedList<MonitoredAircraftCfgFile>();

        internal override void AddOwner(object owner)
        {
            OwningAircractCfgFiles.Add((MonitoredAircraftCfgFile)owner);
        }

        internal override bool RemoveOwner(object owner)
        {
            OwningAircractCfgFiles.Remove((MonitoredAircraftCfgFile)owner);
            return OwningAircractCfgFiles.Count == 0;
        }
    }
}
