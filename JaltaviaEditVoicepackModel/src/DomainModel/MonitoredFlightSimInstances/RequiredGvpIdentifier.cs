using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// A voice pack identifier that installed aircraft need, as long as at least one needs it.
    /// </summary>
    public abstract class RequiredGvpIdentifier
    {
        internal RequiredGvpIdentifier(string gvpIdentifier, GvpContentIdentifier gvpContentIdentifier)
        {
            GvpIdentifier = gvpIdentifier;
            GvpContentIdentifier = gvpContentIdentifier;
        }

        /// <summary>
        /// The identifier with its prefix, e.g. AIRLINE SPEEDBIRD.
        /// </summary>
        public string GvpIdentifier { get; }

        public GvpContentIdentifier GvpContentIdentifier { get; }

        /// <summary>
        /// Adds an aircraft.cfg file or entry that needs the identifier.
        /// </summary>
        internal abstract void AddOwner(object owner);

        /// <summary>
        /// Removes an aircraft.cfg file or entry; true when none is left.
        /// </summary>
        internal abstract bool RemoveOwner(object owner);
    }
}
