/*
 * Parses aircraft.cfg text into the values that require voice pack identifiers. FlightSimMonitor
 * gets parsed copies from Parse and copies their values into the instances it keeps, through the
 * internal setters and the Entries list. The setters raise PropertyChanged through
 * PropertyChange.Set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// An aircraft.cfg file of an installed aircraft and what it names for ATC.
    /// </summary>
    public class MonitoredAircraftCfgFile : INotifyPropertyChanged
    {
        private string atcType;
        private string atcModel;

        internal MonitoredAircraftCfgFile(string path)
        {
            Path = path;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Path { get; }

        /// <summary>
        /// The manufacturer (atc_type), or null.
        /// </summary>
        public string AtcType
        {
            get { return atcType; }
            internal set { PropertyChange.Set(this, PropertyChanged, ref atcType, value); }
        }

        /// <summary>
        /// The model (atc_model), or null.
        /// </summary>
        public string AtcModel
        {
            get { return atcModel; }
            internal set { PropertyChange.Set(this, PropertyChanged, ref atcModel, value); }
        }

        /// <summary>
        /// One entry for each numbered [fltsim.N] section, in file order; FlightSimMonitor adds and
        /// removes entries by category name.
        /// </summary>
        internal List<AircraftCfgEntry> Entries { get; } = new List<AircraftCfgEntry>();

        /// <summary>
        /// Reads the file's text: [General] atc_type and atc_model (else those of the first
        /// [fltsim.N] section) and each [fltsim.N] section's title and atc_airline. Text after ;
        /// or // is a comment; empty values count as absent.
        /// </summary>
        internal static MonitoredAircraftCfgFile Parse(string path, string text)
        {
            var sections = new List<KeyValuePair<string, Dictionary<string, string>>>();
            // Lines are split on \n only; a trailing \r is removed by the Trim below.
            foreach (var rawLine in text.Split('\n'))
            {
                // Only the part before the first ; or // is kept. Example: atc_type = "Boeing" //
                // maker becomes atc_type = "Boeing".
                var line = rawLine.Split(new[] { ";", "//" }, 2, StringSplitOptions.None)[0].Trim();
                var separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    sections.Add(new KeyValuePair<string, Dictionary<string, string>>(line.Substring(1, line.Length - 2).Trim(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                }
                else if (separator > 0 && sections.Count > 0)
                {
                    // Lines before the first section are dropped, and so are lines starting with =
                    // (empty key). A repeated key keeps its last value, and surrounding quotes are
                    // trimmed.
                    sections[sections.Count - 1].Value[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim().Trim('"');
                }
            }

            var file = new MonitoredAircraftCfgFile(path);
            Dictionary<string, string> firstEntry = null;
            foreach (var section in sections)
            {
                // Substring(7) skips "fltsim.", so fltsim.12 gives index 12, while a header such
                // as fltsim.x is not an entry.
                if (section.Key.StartsWith("fltsim.", StringComparison.OrdinalIgnoreCase) && int.TryParse(section.Key.Substring(7), out var index))
                {
                    // The fallback for atc_type and atc_model is the first fltsim section in file
                    // order, not the lowest number.
                    firstEntry = firstEntry ?? section.Value;
                    file.Entries.Add(new AircraftCfgEntry(file, section.Key, index) { Title = Value(section.Value, "title"), AtcAirline = Value(section.Value, "atc_airline") });
                }
            }
            // Without a General section the default pair has a null Value, which Value treats as
            // absent.
            var general = sections.FirstOrDefault(section => section.Key.Equals("General", StringComparison.OrdinalIgnoreCase)).Value;
            file.AtcType = Value(general, "atc_type") ?? Value(firstEntry, "atc_type");
            file.AtcModel = Value(general, "atc_model") ?? Value(firstEntry, "atc_model");
            return file;
        }

        private static string Value(Dictionary<string, string> section, string key)
        {
            return section != null && section.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
        }
    }
}
