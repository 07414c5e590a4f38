using System;
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// Where <see cref="Telemetry"/> sends what it is given. The dictionaries may be null.
    /// </summary>
    public interface ITelemetryWriter
    {
        void TrackEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics);

        void TrackException(Exception ex, IDictionary<string, string> properties, IDictionary<string, double> metrics);

        void TrackPageView(string name, TimeSpan viewDuration, IDictionary<string, string> properties, IDictionary<string, double> metrics);

        void TrackTraceInformation(string message, IDictionary<string, string> properties, IDictionary<string, double> metrics);

        /// <summary>
        /// Adds a file to what a support upload contains.
        /// </summary>
        void CollectFileInCaseOfError(string path);

        /// <summary>
        /// Adds the files in a folder that match <paramref name="pattern"/> (in its sub-folders too
        /// when <paramref name="recursive"/>) to what a support upload contains.
        /// </summary>
        void CollectFolderInCaseOfError(string path, string pattern, bool recursive);

        /// <summary>
        /// Adds a registry value ("key\value name") and what was read to what a support upload
        /// contains.
        /// </summary>
        void CollectRegistryKeyInCaseOfError(string registryPath, string value);

        string GetTelemetryUserId();
    }
}
