/*
 * Tracks which voice pack identifiers the monitored aircraft.cfg files and entries name, keyed by
 * the prefixed, upper-cased value together with the content family. Change is the only way in: it
 * drops an owner from the old value's identifier, then adds it to the new value's identifier. An
 * identifier is created on first use and discarded when its last owner leaves. Each creation or
 * discard also updates the list for that prefix and content; GetList creates that list on first
 * request and keeps it, so a caller can subscribe before any identifier exists.
 */
using System.Collections;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// The identifiers installed aircraft need, and per kind and content one list that stays the
    /// same object and reports each identifier added or removed.
    /// </summary>
    public class RequiredGvpIdentifierCollection : IEnumerable<RequiredGvpIdentifier>
    {
        /// <summary>
        /// The voice pack's prefixes of manufacturers (atc_type), models (atc_model) and airlines
        /// (atc_airline); they name the kinds.
        /// </summary>
        internal const string AtcTypePrefix = "ATC_NAME ", AtcModelPrefix = "AC_MODEL ", AirlinePrefix = "AIRLINE ";

        /// <summary>
        /// One list per prefix and content. Lists are never removed from here, so a list handed out
        /// stays the one that Change keeps updating.
        /// </summary>
        private readonly Dictionary<(string, GvpContentIdentifier), EventedList<RequiredGvpIdentifier>> lists = new Dictionary<(string, GvpContentIdentifier), EventedList<RequiredGvpIdentifier>>();
        /// <summary>
        /// The key is the prefix plus the upper-cased value, e.g. "AIRLINE " and "Speedbird" give
        /// "AIRLINE SPEEDBIRD", so values that differ only in case share one identifier.
        /// </summary>
        private readonly Dictionary<(string, GvpContentIdentifier), RequiredGvpIdentifier> identifiers = new Dictionary<(string, GvpContentIdentifier), RequiredGvpIdentifier>();

        public EventedList<RequiredGvpIdentifier> GetAtcTypes(GvpContentIdentifier gvpContentIdentifier)
        {
            return GetList(AtcTypePrefix, gvpContentIdentifier);
        }

        public EventedList<RequiredGvpIdentifier> GetAtcModels(GvpContentIdentifier gvpContentIdentifier)
        {
            return GetList(AtcModelPrefix, gvpContentIdentifier);
        }

        public EventedList<RequiredGvpIdentifier> GetAirlines(GvpContentIdentifier gvpContentIdentifier)
        {
            return GetList(AirlinePrefix, gvpContentIdentifier);
        }

        public IEnumerator<RequiredGvpIdentifier> GetEnumerator()
        {
            return identifiers.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Notes that <paramref name="owner"/>, a file or an entry, names
        /// <paramref name="newValue"/> instead of <paramref name="oldValue"/> (either may be null)
        /// for the kind <paramref name="prefix"/> names.
        /// </summary>
        internal void Change(string prefix, GvpContentIdentifier gvpContentIdentifier, object owner, string oldValue, string newValue)
        {
            if (oldValue != null)
            {
                var key = (prefix + oldValue.ToUpperInvariant(), gvpContentIdentifier);
                // The old value must have been added earlier under the same prefix and content;
                // for an unknown key the indexer throws KeyNotFoundException.
                var required = identifiers[key];
                if (required.RemoveOwner(owner))
                {
                    identifiers.Remove(key);
                    GetList(prefix, gvpContentIdentifier).Remove(required);
                }
            }
            // Removal runs first, so if a sole owner passes the same value as old and new, the
            // identifier is discarded and a new one is created. The list then reports a removal
            // followed by an addition.
            if (newValue != null)
            {
                var key = (prefix + newValue.ToUpperInvariant(), gvpContentIdentifier);
                if (identifiers.TryGetValue(key, out var required))
                {
                    required.AddOwner(owner);
                }
                else
                {
                    // Airline identifiers get one subclass, and the manufacturer and model kinds
                    // get the other.
                    required = prefix == AirlinePrefix
                        ? new RequiredGvpIdentifierForAircraftCfgEntry(key.Item1, gvpContentIdentifier)
                        : new RequiredGvpIdentifierForAircraftCfg(key.Item1, gvpContentIdentifier);
                    required.AddOwner(owner);
                    identifiers.Add(key, required);
                    GetList(prefix, gvpContentIdentifier).Add(required);
                }
            }
        }

        private EventedList<RequiredGvpIdentifier> GetList(string prefix, GvpContentIdentifier gvpContentIdentifier)
        {
            if (!lists.TryGetValue((prefix, gvpContentIdentifier), out var list))
            {
                lists.Add((prefix, gvpContentIdentifier), list = new EventedList<RequiredGvpIdentifier>());
            }
            return list;
        }
    }
}
