using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// One simulator installation folder, and the process-wide list of installations: those the
    /// registry names, the fallback folder the user picked when none was found, and those added by
    /// hand. An installation folder holds the simulator's executable, its voice pack
    /// (voicepack.gvp), airlines.cfg, and what the updater writes: the original voice pack's backup
    /// and the applied state (EditVoicepack.applied).
    /// </summary>
    public class FlightSimInfo
    {
        private static readonly EventedList<FlightSimInfo> instances = new EventedList<FlightSimInfo>();
        private static readonly string FallbackFile = Path.Combine(FileDataMapper.DataFolder, "FallbackFlightSimulator.txt");
        private static readonly string AddedFile = Path.Combine(FileDataMapper.DataFolder, "AddedFlightSimulators.txt");

        /// <summary>
        /// The applied state at the last reload; null for an installation added since.
        /// </summary>
        private AppliedEditVoicepack? appliedAtReload;

        /// <summary>
        /// Keeps the folder of each installation added to the list by hand (not by a reload, which
        /// sets <see cref="appliedAtReload"/> first) for later runs, one per line.
        /// </summary>
        static FlightSimInfo()
        {
            instances.ListChanged += (sender, e) =>
            {
                if (e.Action == ListAction.Insert && e.Item.appliedAtReload == null)
                {
                    var added = SystemAccess.FileExists(AddedFile) ? SystemAccess.ReadAllText(AddedFile) : string.Empty;
                    SystemAccess.WriteAllText(AddedFile, added + e.Item.FlightSimulatorFolder + Environment.NewLine);
                }
            };
        }

        /// <summary>
        /// The installation in <paramref name="flightSimulatorFolder"/>; throws when the folder
        /// holds no supported simulator and voice pack.
        /// </summary>
        public FlightSimInfo(string flightSimulatorFolder)
        {
            FlightSimulatorFolder = SystemAccess.NormalizePathName(flightSimulatorFolder);
            FlightSimulatorDefinition = FindDefinition(FlightSimulatorFolder, FlightSimulatorDefinition.SupportedFlightSimulators)
                ?? throw new ArgumentException("The folder \"" + FlightSimulatorFolder + "\" does not contain a supported flight simulator with its voice pack (expected voicepack.gvp and one of: "
                    + string.Join(", ", FlightSimulatorDefinition.SupportedFlightSimulators.Select(d => d.MainExecutableFilename).Distinct()) + ").");
            CollectFilesInCaseOfError();
        }

        private FlightSimInfo(string normalizedFolder, FlightSimulatorDefinition definition, bool isAutoDetected)
        {
            FlightSimulatorFolder = normalizedFolder;
            FlightSimulatorDefinition = definition;
            IsAutoDetected = isAutoDetected;
        }

        /// <summary>
        /// True after an update changed what the loaded data depends on, until the next reload.
        /// </summary>
        public static bool IsReloadRequired { get; private set; }

        public string FlightSimulatorFolder { get; }

        public FlightSimulatorDefinition FlightSimulatorDefinition { get; }

        /// <summary>
        /// Whether the registry named this installation.
        /// </summary>
        public bool IsAutoDetected { get; }

        /// <summary>
        /// Whether the installation gets EditVoicepack in an update (kept by the update settings).
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// The live voice pack.
        /// </summary>
        public string GvpFullPath => Path.Combine(FlightSimulatorFolder, "voicepack.gvp");

        /// <summary>
        /// The copy of the original voice pack the updater keeps.
        /// </summary>
        public string OriginalGvpBackupFullPath => Path.Combine(FlightSimulatorFolder, "voicepack.original.gvp");

        /// <summary>
        /// The unmodified voice pack: the backup once the updater made one, else the live one.
        /// </summary>
        public string CurrentOriginalGvpFullPath => SystemAccess.FileExists(OriginalGvpBackupFullPath) ? OriginalGvpBackupFullPath : GvpFullPath;

        public string AirlinesCfgFile => Path.Combine(FlightSimulatorFolder, "airlines.cfg");

        /// <summary>
        /// The copy of the original airlines.cfg the updater keeps.
        /// </summary>
        public string OriginalAirlinesCfgBackupFile => Path.Combine(FlightSimulatorFolder, "airlines.original.cfg");

        /// <summary>
        /// Whether the voice pack is the one of an add-on that other changes would break. No such
        /// add-on is recognised.
        /// </summary>
        public bool LoadedFromOrbx => false;

        /// <summary>
        /// Whether a process of the simulator runs.
        /// </summary>
        public bool IsRunning => Process.GetProcessesByName(FlightSimulatorDefinition.ProcessName).Length > 0;

        /// <summary>
        /// The shared list of installations; always the same list, changed by
        /// <see cref="ReloadFlightSimulatorInstances"/> and by adding installations to it.
        /// </summary>
        public static EventedList<FlightSimInfo> GetFlightSimulatorInstances()
        {
            return instances;
        }

        /// <summary>
        /// Finds the installations again and updates the shared list in place, one event per
        /// installation added or removed; installations still present keep their object.
        /// </summary>
        public static void ReloadFlightSimulatorInstances()
        {
            // The data folder holds the fallback and added installations, the databases, the update
            // settings and the add-on modifications.
            Telemetry.CollectFolderInCaseOfError(FileDataMapper.DataFolder, "*", true);
            var found = new List<FlightSimInfo>();
            foreach (var definition in FlightSimulatorDefinition.SupportedFlightSimulators)
            {
                foreach (var registryValue in definition.RegistryValues)
                {
                    var separator = registryValue.LastIndexOf('\\');
                    var folder = SystemAccess.GetRegistryValue(registryValue.Substring(0, separator), registryValue.Substring(separator + 1));
                    if (folder != null)
                    {
                        Telemetry.CollectRegistryKeyInCaseOfError(registryValue, folder);
                        AddIfValid(found, folder, definition, true);
                    }
                }
            }
            if (SystemAccess.FileExists(FallbackFile))
            {
                AddIfValid(found, SystemAccess.ReadAllText(FallbackFile), null, false);
            }
            var addedFolders = SystemAccess.FileExists(AddedFile) ? SystemAccess.ReadAllText(AddedFile).Split('\n') : new string[0];
            foreach (var added in instances.Where(fsi => !fsi.IsAutoDetected).Select(fsi => fsi.FlightSimulatorFolder).Concat(addedFolders))
            {
                AddIfValid(found, added, null, false);
            }

            for (var i = instances.Count - 1; i >= 0; i--)
            {
                if (!found.Contains(instances[i]))
                {
                    instances.RemoveAt(i);
                }
            }
            foreach (var fsi in found.OrderBy(fsi => fsi.FlightSimulatorDefinition.DisplayOrder).ThenBy(fsi => fsi.FlightSimulatorFolder, StringComparer.OrdinalIgnoreCase))
            {
                fsi.appliedAtReload = fsi.GetAppliedEditVoicepack(fsi.FlightSimulatorDefinition.GvpContentIdentifier);
                fsi.CollectFilesInCaseOfError();
                if (!instances.Contains(fsi))
                {
                    instances.Add(fsi);
                }
            }
            IsReloadRequired = false;
        }

        /// <summary>
        /// Keeps <paramref name="flightSimulatorFolder"/>, which the user picked as the
        /// installation to use when none is found, for this and later runs.
        /// </summary>
        public static void SetFallbackFlightSimulatorInstallation(string flightSimulatorFolder)
        {
            SystemAccess.WriteAllText(FallbackFile, SystemAccess.NormalizePathName(flightSimulatorFolder));
        }

        /// <summary>
        /// Names the installations in about <paramref name="targetMaxCharacters"/> characters.
        /// </summary>
        public static string GetDisplayString(int targetMaxCharacters, IEnumerable<FlightSimInfo> flightSimInfos)
        {
            var groups = flightSimInfos.GroupBy(fsi => fsi.FlightSimulatorDefinition).OrderBy(group => group.Key.DisplayOrder).ToList();
            if (groups.Count == 0)
            {
                return "no flight simulator";
            }
            Func<Func<FlightSimulatorDefinition, string>, string> join = name =>
            {
                var names = groups.Select(group => name(group.Key) + (group.Count() > 1 ? " (" + group.Count() + " installations)" : "")).ToList();
                return names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names.Last();
            };
            var text = join(definition => definition.FullTitle);
            if (text.Length > targetMaxCharacters)
            {
                text = join(definition => definition.Id);
            }
            var count = groups.Sum(group => group.Count());
            return text.Length <= targetMaxCharacters ? text : count + (count == 1 ? " flight simulator" : " flight simulators");
        }

        /// <summary>
        /// What the updater last applied to this installation's voice pack of the given content.
        /// </summary>
        public AppliedEditVoicepack GetAppliedEditVoicepack(GvpContentIdentifier gvpContentIdentifier)
        {
            var appliedFile = GetAppliedFile(FlightSimulatorFolder);
            if (gvpContentIdentifier != FlightSimulatorDefinition.GvpContentIdentifier || !SystemAccess.FileExists(appliedFile))
            {
                return AppliedEditVoicepack.None;
            }
            return Enum.TryParse(SystemAccess.ReadAllText(appliedFile).Trim(), out AppliedEditVoicepack applied) ? applied : AppliedEditVoicepack.Unknown;
        }

        /// <summary>
        /// Whether updating this installation needs more rights than the program has: it cannot
        /// create files in the folder or, when asked, write airlines.cfg.
        /// </summary>
        public bool IsProcessElevationRequired(bool updateAirlinesCfg)
        {
            try
            {
                using (SystemAccess.CreateFileStream(Path.Combine(FlightSimulatorFolder, Guid.NewGuid() + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                if (updateAirlinesCfg && SystemAccess.FileExists(AirlinesCfgFile))
                {
                    using (SystemAccess.CreateFileStream(AirlinesCfgFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, FileOptions.None))
                    {
                    }
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Tells that the updater ran on this installation. A reload becomes required when
        /// <paramref name="forceReload"/> is set, when what is applied changed since the last
        /// reload, and for an installation added since.
        /// </summary>
        public void Updated(bool forceReload)
        {
            if (forceReload || appliedAtReload != GetAppliedEditVoicepack(FlightSimulatorDefinition.GvpContentIdentifier))
            {
                IsReloadRequired = true;
            }
        }

        /// <summary>
        /// Adds the installation's files that the program reads to what a support upload contains.
        /// </summary>
        private void CollectFilesInCaseOfError()
        {
            foreach (var path in new[] { Path.Combine(FlightSimulatorFolder, FlightSimulatorDefinition.MainExecutableFilename), GvpFullPath, OriginalGvpBackupFullPath, GetAppliedFile(FlightSimulatorFolder), AirlinesCfgFile, OriginalAirlinesCfgBackupFile })
            {
                Telemetry.CollectFileInCaseOfError(path);
            }
        }

        /// <summary>
        /// The file in which the updater records what it applied to the installation in the folder.
        /// </summary>
        internal static string GetAppliedFile(string folder) => Path.Combine(folder, "EditVoicepack.applied");

        /// <summary>
        /// The first of <paramref name="candidates"/> whose executable is in the folder, when the
        /// folder also holds the voice pack.
        /// </summary>
        private static FlightSimulatorDefinition FindDefinition(string folder, IEnumerable<FlightSimulatorDefinition> candidates)
        {
            return SystemAccess.FileExists(Path.Combine(folder, "voicepack.gvp"))
                ? candidates.FirstOrDefault(definition => SystemAccess.FileExists(Path.Combine(folder, definition.MainExecutableFilename)))
                : null;
        }

        /// <summary>
        /// Adds the installation in <paramref name="folder"/> unless it is invalid or already
        /// found; the object in the shared list is reused.
        /// </summary>
        private static void AddIfValid(List<FlightSimInfo> found, string folder, FlightSimulatorDefinition definition, bool isAutoDetected)
        {
            folder = SystemAccess.NormalizePathName(folder.Trim());
            if (folder.Length == 0 || found.Any(fsi => fsi.FlightSimulatorFolder == folder))
            {
                return;
            }
            var existing = instances.FirstOrDefault(fsi => fsi.FlightSimulatorFolder == folder);
            var candidates = existing != null ? new[] { existing.FlightSimulatorDefinition } : definition != null ? new[] { definition } : FlightSimulatorDefinition.SupportedFlightSimulators;
            var foundDefinition = FindDefinition(folder, candidates);
            if (foundDefinition != null)
            {
                found.Add(existing ?? new FlightSimInfo(folder, foundDefinition, isAutoDetected));
            }
        }
    }
}
