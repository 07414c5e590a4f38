/*
 * Pairs an identifier text with its content family for use as a key. Two keys with the same family
 * and texts that differ only in case, such as BOEING and Boeing, are equal.
 */
using System;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// An identifier of one content family, equal to another when both parts are equal (the
    /// identifier ignoring case).
    /// </summary>
    public class StringAndGvpContentIdentifierKey
    {
        public StringAndGvpContentIdentifierKey(string stringIdentifier, GvpContentIdentifier gvpContentIdentifier)
        {
            StringIdentifier = stringIdentifier;
            GvpContentIdentifier = gvpContentIdentifier;
        }

        public string StringIdentifier { get; }

        public GvpContentIdentifier GvpContentIdentifier { get; }

        public override bool Equals(object obj)
        {
            return obj is StringAndGvpContentIdentifierKey other && other.GvpContentIdentifier == GvpContentIdentifier
                && StringComparer.OrdinalIgnoreCase.Equals(other.StringIdentifier, StringIdentifier);
        }

        public override int GetHashCode()
        {
            // The hash uses the same case-insensitive comparer as Equals, so equal keys always
            // hash alike. The family's numeric value is mixed in with XOR.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(StringIdentifier) ^ (int)GvpContentIdentifier;
        }
    }
}
