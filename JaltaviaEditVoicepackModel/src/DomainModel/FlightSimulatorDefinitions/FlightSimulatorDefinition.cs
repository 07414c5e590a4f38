using System.Collections.Generic;
using System.Linq;

namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    /// <summary>
    /// One supported simulator product. The catalogue holds one instance per product, so
    /// definitions compare by reference.
    /// </summary>
    public class FlightSimulatorDefinition
    {
        private const string CurrentUser = @"HKEY_CURRENT_USER\Software\";
        private const string LocalMachine = @"HKEY_LOCAL_MACHINE\SOFTWARE\";
        private const string LocalMachine32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\";

        private FlightSimulatorDefinition(string id, string fullTitle, string mainExecutableFilename, int displayOrder, bool isGvpSource, bool is64Bit, params string[] registryValues)
        {
            Id = id;
            FullTitle = fullTitle;
            MainExecutableFilename = mainExecutableFilename;
            DisplayOrder = displayOrder;
            IsGvpSource = isGvpSource;
            Is64Bit = is64Bit;
            RegistryValues = registryValues;
        }

        /// <summary>
        /// The catalogue in display order. A folder holding both Prepar3D.exe and fsx.exe (which
        /// Prepar3D migration tools copy) is a Prepar3D installation, so Prepar3D comes first.
        /// </summary>
        public static IEnumerable<FlightSimulatorDefinition> SupportedFlightSimulators { get; } = new[]
        {
            new FlightSimulatorDefinition("P3D4", "Lockheed Martin Prepar3D v4 and later", "Prepar3D.exe", 1, true, true,
                CurrentUser + @"Lockheed Martin\Prepar3D v6\AppPath", CurrentUser + @"Lockheed Martin\Prepar3D v5\AppPath", CurrentUser + @"Lockheed Martin\Prepar3D v4\AppPath"),
            new FlightSimulatorDefinition("P3D", "Lockheed Martin Prepar3D", "Prepar3D.exe", 2, true, false,
                CurrentUser + @"Lockheed Martin\Prepar3D v3\AppPath", CurrentUser + @"Lockheed Martin\Prepar3D v2\AppPath", CurrentUser + @"LockheedMartin\Prepar3D\AppPath"),
            new FlightSimulatorDefinition("FSX", "Microsoft Flight Simulator X", "fsx.exe", 3, true, false,
                CurrentUser + @"Microsoft\Microsoft Games\Flight Simulator\10.0\AppPath", LocalMachine + @"Microsoft\Microsoft Games\Flight Simulator\10.0\SetupPath",
                LocalMachine32 + @"Microsoft\Microsoft Games\Flight Simulator\10.0\SetupPath", CurrentUser + @"Microsoft\Microsoft Games\Flight Simulator - Steam Edition\10.0\AppPath"),
            new FlightSimulatorDefinition("FS9", "Microsoft Flight Simulator 2004", "fs9.exe", 4, false, false,
                LocalMachine + @"Microsoft\DirectPlay\Applications\Microsoft Flight Simulator 2004\AppPath", LocalMachine32 + @"Microsoft\DirectPlay\Applications\Microsoft Flight Simulator 2004\AppPath"),
        };

        /// <summary>
        /// A file dialog filter with one entry per simulator and a last one for all of them.
        /// </summary>
        public static string OpenFileDialogFilter =>
            string.Concat(SupportedFlightSimulators.Select(d => d.FullTitle + " (" + d.MainExecutableFilename + ")|" + d.MainExecutableFilename + "|"))
            + "All supported Flight Simulators|" + string.Join(";", SupportedFlightSimulators.Select(d => d.MainExecutableFilename).Distinct());

        /// <summary>
        /// The 1-based index of the filter's "All supported Flight Simulators" entry.
        /// </summary>
        public static int OpenFileDialogFilterDefaultIndex => SupportedFlightSimulators.Count() + 1;

        public string Id { get; }

        public string FullTitle { get; }

        public string MainExecutableFilename { get; }

        /// <summary>
        /// The name of the simulator's process (the executable's name without ".exe").
        /// </summary>
        public string ProcessName => MainExecutableFilename.Substring(0, MainExecutableFilename.Length - 4);

        public int DisplayOrder { get; }

        /// <summary>
        /// All supported simulators carry the FS2004 voice content.
        /// </summary>
        public GvpContentIdentifier GvpContentIdentifier => GvpContentIdentifier.FS9;

        /// <summary>
        /// Whether the simulator's own voice pack can supply the voices. FS2004 gets its voices
        /// from another simulator's voice pack.
        /// </summary>
        public bool IsGvpSource { get; }

        /// <summary>
        /// A source's voices fit every supported simulator.
        /// </summary>
        public bool AllowUseInAnySimulator => IsGvpSource;

        public bool Is64Bit { get; }

        /// <summary>
        /// No supported simulator is experimental.
        /// </summary>
        public bool IsExperimental => false;

        /// <summary>
        /// The registry values ("key\value name") that may hold an installation folder.
        /// </summary>
        internal IEnumerable<string> RegistryValues { get; }
    }
}
