using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack;

namespace Jaltavia.EditVoicepack.InstallerApi
{
    /// <summary>
    /// Writes the saved EditVoicepack data into the simulators: each selected installation gets its
    /// original voice pack (kept once as a backup) rebuilt with the included modifications, the
    /// saved tempos and extra variations (when it is a target of the voice set, from the voices of
    /// the set's source), a record of what was applied and, when asked, the telephony call signs in
    /// its original airlines.cfg (kept once as a backup); installations no longer selected get their
    /// originals back. Runs on a background thread, in this process or, when an installation it
    /// writes requires elevation, in an elevated copy of the program that it waits for, and
    /// announces its properties through the SynchronizationContext current in
    /// <see cref="Execute"/> (inline without one), never before Execute returns.
    /// </summary>
    public class VoicepackUpdater : INotifyPropertyChanged
    {
        /// <summary>
        /// Added to the phrase text of the modified messages when not licensed.
        /// </summary>
        internal const string EvaluationReference = " (EditVoicepack evaluation: https://homepage.example)";

        /// <summary>
        /// The command-line switch, followed by the arguments file, with which the program runs as
        /// the elevated copy (<see cref="ExecuteElevated"/>).
        /// </summary>
        public const string ElevatedUpdateSwitch = "/elevatedupdate";

        private readonly string flightSimulatorFolder;
        private readonly object startLock = new object();
        private SynchronizationContext synchronizationContext;
        private volatile bool cancelRequested;

        /// <param name="flightSimulatorFolder">The primary installation, restored like the others when it is not selected.</param>
        public VoicepackUpdater(string flightSimulatorFolder)
        {
            this.flightSimulatorFolder = flightSimulatorFolder;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int ProgressPercentage { get; private set; }

        public string ProgressText { get; private set; }

        /// <summary>
        /// True while the update has not begun to write.
        /// </summary>
        public bool IsCancelAllowed { get; private set; }

        public bool IsCanceled { get; private set; }

        /// <summary>
        /// The update ended successfully or was canceled.
        /// </summary>
        public bool IsCompleted { get; private set; }

        /// <summary>
        /// The <see cref="UpdateVoicepackException"/> of a failed update.
        /// </summary>
        public Exception UpdateError { get; private set; }

        /// <summary>
        /// The updater runs in this process, so this sets <see cref="SystemAccess.TroubleShootFolder"/>.
        /// </summary>
        public void SetTroubleshootFolder(string troubleshootFolder)
        {
            SystemAccess.TroubleShootFolder = troubleshootFolder;
        }

        /// <summary>
        /// Stops the update if it has not begun to write.
        /// </summary>
        public void Cancel()
        {
            this.cancelRequested = true;
        }

        /// <summary>
        /// Starts the update of the installations in <paramref name="flightSimulatorFolders"/>.
        /// <paramref name="hWndParent"/> owns the elevation prompt; there is no window to keep
        /// silent (<paramref name="isSilent"/>); the tempos come from the saved settings, not from the legacy
        /// acceleration level (<paramref name="unknownInt"/>), and <paramref name="unknownBool"/> is
        /// ignored. <paramref name="thirdPartyModsPath"/> is the list of third-party modification
        /// files the client wrote.
        /// </summary>
        public void Execute(IntPtr hWndParent, bool updateAirlinesCfg, int unknownInt, bool unknownBool, IEnumerable<string> flightSimulatorFolders, bool isSilent, bool isLicensed, string thirdPartyModsPath)
        {
            this.synchronizationContext = SynchronizationContext.Current;
            var folders = flightSimulatorFolders.Select(SystemAccess.NormalizePathName).ToList();
            var deselected = FlightSimInfo.GetFlightSimulatorInstances().Select(fsi => fsi.FlightSimulatorFolder)
                .Concat(new[] { SystemAccess.NormalizePathName(this.flightSimulatorFolder) }).Except(folders).ToList();
            lock (this.startLock)
            {
                new Thread(() =>
                {
                    // Waits for Execute to return.
                    lock (this.startLock)
                    {
                    }
                    this.Run(hWndParent, updateAirlinesCfg, folders, deselected, isLicensed, thirdPartyModsPath);
                })
                { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// The elevated copy's part: runs the update that <paramref name="argumentsFile"/> describes
        /// in this process and writes its error's text (empty after success) into the file's
        /// ".result" beside it.
        /// </summary>
        /// <param name="isLicensed">The licence check of the elevated copy itself; the file does not carry it.</param>
        public static void ExecuteElevated(string argumentsFile, bool isLicensed)
        {
            var arguments = XElement.Parse(File.ReadAllText(argumentsFile));
            SystemAccess.TroubleShootFolder = (string)arguments.Attribute("troubleShootFolder");
            var folders = arguments.Elements("Selected").Select(folder => folder.Value).ToList();
            // The voice sets' sources and targets are looked up as the client sees them.
            FlightSimInfo.ReloadFlightSimulatorInstances();
            foreach (var fsi in FlightSimInfo.GetFlightSimulatorInstances())
            {
                fsi.IsSelected = folders.Contains(fsi.FlightSimulatorFolder);
            }
            var updater = new VoicepackUpdater((string)arguments.Attribute("primary"));
            updater.Run(null, (bool)arguments.Attribute("updateAirlinesCfg"), folders, arguments.Elements("Deselected").Select(folder => folder.Value).ToList(),
                isLicensed, (string)arguments.Attribute("thirdPartyModsPath"));
            File.WriteAllText(argumentsFile + ".result", updater.UpdateError?.InnerException.Message ?? string.Empty);
        }

        /// <summary>
        /// The entry played <paramref name="tempo"/> times as fast and, for an extra variation,
        /// resampled to <paramref name="pitch"/> times the pitch; the entry itself when neither changes.
        /// </summary>
        private static GvpSoundAndPhrase Adjust(GvpSoundAndPhrase soundAndPhrase, float tempo, double pitch)
        {
            if (tempo == 1 && pitch == 1 || soundAndPhrase.SoundOffset == 0)
            {
                return soundAndPhrase;
            }
            var waveFile = soundAndPhrase.GetWaveFile();
            var markers = new WaveMarkerCollection(null);
            foreach (var marker in waveFile.WaveMarkers)
            {
                new WaveMarker((int)(marker.Position / pitch), marker.Name, markers);
            }
            var rawData = Enumerable.Range(0, (int)(waveFile.RawData.Length / pitch)).Select(i => waveFile.RawData[(int)(i * pitch)]).ToArray();
            var result = new WaveFile(WaveFile.GetPCMWaveData(waveFile.SamplesPerSecond, 16,
                WaveFile.GetChangedSpeedRawWaveData(rawData, waveFile.SamplesPerSecond, tempo, 0, markers)));
            result.WaveMarkers.AddRange(markers);
            return new GvpSoundAndPhrase(soundAndPhrase.Phrase, result);
        }

        /// <summary>
        /// Writes the installation's original airlines.cfg (kept beside it the first time) with an
        /// [airline.N] section, numbered after the highest one, for each call sign it does not list yet.
        /// </summary>
        private static void AddCallSigns(FlightSimInfo fsi, IEnumerable<string> callSigns)
        {
            if (!SystemAccess.FileExists(fsi.OriginalAirlinesCfgBackupFile))
            {
                if (SystemAccess.FileExists(fsi.AirlinesCfgFile))
                {
                    SystemAccess.CopyFile(fsi.AirlinesCfgFile, fsi.OriginalAirlinesCfgBackupFile, false);
                }
                else
                {
                    SystemAccess.WriteAllText(fsi.OriginalAirlinesCfgBackupFile, string.Empty);
                }
            }
            var text = SystemAccess.ReadAllText(fsi.OriginalAirlinesCfgBackupFile);
            var lines = text.Split('\n').Select(line => line.Trim()).ToList();
            var count = lines.Where(line => line.StartsWith("[airline.", StringComparison.OrdinalIgnoreCase))
                .Select(line => int.TryParse(line.Substring(9).TrimEnd(']'), out var number) ? number + 1 : 0).DefaultIfEmpty(0).Max();
            var listed = new HashSet<string>(lines.Where(line => line.StartsWith("callsign=", StringComparison.OrdinalIgnoreCase)).Select(line => line.Substring(9)), StringComparer.OrdinalIgnoreCase);
            foreach (var callSign in callSigns.Where(listed.Add))
            {
                text += Environment.NewLine + "[airline." + count++ + "]" + Environment.NewLine + "callsign=" + callSign + Environment.NewLine;
            }
            SystemAccess.WriteAllText(fsi.AirlinesCfgFile, text);
        }

        /// <summary>
        /// Gives the installation back its original airlines.cfg when an update changed it.
        /// </summary>
        private static void RestoreAirlinesCfg(FlightSimInfo fsi)
        {
            if (SystemAccess.FileExists(fsi.OriginalAirlinesCfgBackupFile))
            {
                SystemAccess.CopyFile(fsi.OriginalAirlinesCfgBackupFile, fsi.AirlinesCfgFile, true);
                SystemAccess.DeleteFile(fsi.OriginalAirlinesCfgBackupFile);
            }
        }

        /// <summary>
        /// Gives the installation back its original airlines.cfg and, when an update applied
        /// EditVoicepack, its original voice pack.
        /// </summary>
        private static void Restore(FlightSimInfo fsi)
        {
            RestoreAirlinesCfg(fsi);
            if (SystemAccess.FileExists(FlightSimInfo.GetAppliedFile(fsi.FlightSimulatorFolder)))
            {
                SystemAccess.CopyFile(fsi.OriginalGvpBackupFullPath, fsi.GvpFullPath, true);
                SystemAccess.DeleteFile(fsi.OriginalGvpBackupFullPath);
                SystemAccess.DeleteFile(FlightSimInfo.GetAppliedFile(fsi.FlightSimulatorFolder));
            }
        }

        /// <summary>
        /// The included modifications of the storage's content family in the client's third-party
        /// list. The client writes the list outside the troubleshoot folder, so it is read directly.
        /// </summary>
        private static IEnumerable<Modification> ReadThirdPartyModifications(DataStorage storage, string thirdPartyModsPath)
        {
            XNamespace ns = "http://www.voicepack-tools.example/EditVoicepack/ThirdPartyMods/1";
            return from dataStorage in thirdPartyModsPath == null ? Enumerable.Empty<XElement>() : XDocument.Load(thirdPartyModsPath).Root.Elements(ns + "DataStorage")
                   where (string)dataStorage.Attribute("gvpContentIdentifier") == storage.GvpContentIdentifier.ToString()
                   from thirdPartyMod in dataStorage.Elements(ns + "ThirdPartyMod")
                   from result in new FileDataMapper().Import(new[] { storage }, (string)thirdPartyMod.Attribute("path"), true, storage.GvpContentIdentifier)
                   where string.IsNullOrEmpty(result.ValidationError)
                   select result.Modification;
        }

        /// <summary>
        /// Runs the update in an elevated copy of the program, whose prompt
        /// <paramref name="hWndParent"/> owns, and waits for its end; throws its error's text.
        /// </summary>
        private void RunElevated(IntPtr hWndParent, bool updateAirlinesCfg, List<string> folders, List<string> deselected, string thirdPartyModsPath)
        {
            this.Raise(nameof(this.IsCancelAllowed));
            this.Report(50, "Updating with administrator rights...");
            var argumentsFile = Path.GetTempFileName();
            var resultFile = argumentsFile + ".result";
            File.WriteAllText(argumentsFile, new XElement("ElevatedUpdate",
                new XAttribute("primary", this.flightSimulatorFolder),
                new XAttribute("updateAirlinesCfg", updateAirlinesCfg),
                thirdPartyModsPath == null ? null : new XAttribute("thirdPartyModsPath", thirdPartyModsPath),
                SystemAccess.TroubleShootFolder == null ? null : new XAttribute("troubleShootFolder", SystemAccess.TroubleShootFolder),
                folders.Select(folder => new XElement("Selected", folder)),
                deselected.Select(folder => new XElement("Deselected", folder))).ToString());
            try
            {
                // A refused prompt throws a Win32Exception ("The operation was canceled by the user").
                using (var child = Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location, ElevatedUpdateSwitch + " \"" + argumentsFile + "\"")
                    { UseShellExecute = true, Verb = "runas", ErrorDialog = true, ErrorDialogParentHandle = hWndParent }))
                {
                    child.WaitForExit();
                }
                var error = File.Exists(resultFile) ? File.ReadAllText(resultFile) : "The update with administrator rights ended without a result.";
                if (error.Length > 0)
                {
                    throw new InvalidOperationException(error);
                }
            }
            finally
            {
                File.Delete(argumentsFile);
                File.Delete(resultFile);
            }
            this.Report(100, "The voice pack is updated.");
        }

        /// <param name="hWndParent">Null in the elevated copy, which runs the update itself.</param>
        private void Run(IntPtr? hWndParent, bool updateAirlinesCfg, List<string> folders, List<string> deselected, bool isLicensed, string thirdPartyModsPath)
        {
            try
            {
                // The deselected installations that an update changed get their originals back.
                var restored = deselected.Where(folder => SystemAccess.FileExists(FlightSimInfo.GetAppliedFile(folder))).ToList();
                if (hWndParent.HasValue && folders.Concat(restored).Any(folder => new FlightSimInfo(folder).IsProcessElevationRequired(updateAirlinesCfg)))
                {
                    this.RunElevated(hWndParent.Value, updateAirlinesCfg, folders, deselected, thirdPartyModsPath);
                    this.IsCompleted = true;
                    this.Raise(nameof(this.IsCompleted));
                    return;
                }
                this.IsCancelAllowed = true;
                this.Raise(nameof(this.IsCancelAllowed));
                var updates = new List<Action>();
                while (updates.Count < folders.Count && !this.cancelRequested)
                {
                    this.Report(updates.Count * 50 / folders.Count, "Preparing the voice pack for " + folders[updates.Count] + "...");
                    updates.Add(this.Prepare(new FlightSimInfo(folders[updates.Count]), updateAirlinesCfg, isLicensed, thirdPartyModsPath));
                }
                if (this.cancelRequested)
                {
                    this.IsCanceled = true;
                    this.Raise(nameof(this.IsCanceled));
                }
                else
                {
                    this.IsCancelAllowed = false;
                    this.Raise(nameof(this.IsCancelAllowed));
                    for (var i = 0; i < updates.Count; i++)
                    {
                        this.Report(50 + (i * 50 / updates.Count), "Updating " + folders[i] + "...");
                        updates[i]();
                    }
                    foreach (var folder in restored)
                    {
                        this.Report(100, "Restoring the original voice pack of " + folder + "...");
                        Restore(new FlightSimInfo(folder));
                    }
                    this.Report(100, "The voice pack is updated.");
                }
                this.IsCompleted = true;
                this.Raise(nameof(this.IsCompleted));
            }
            catch (Exception exception)
            {
                this.UpdateError = new UpdateVoicepackException(exception, string.Join(Environment.NewLine,
                    "Primary installation: " + this.flightSimulatorFolder,
                    "Selected installations: " + string.Join("; ", folders),
                    "Deselected installations: " + string.Join("; ", deselected),
                    "Update airlines.cfg: " + updateAirlinesCfg,
                    "Licensed: " + isLicensed,
                    "Third-party modifications: " + thirdPartyModsPath,
                    "Troubleshoot folder: " + SystemAccess.TroubleShootFolder,
                    "Operating system: " + Environment.OSVersion));
                this.Raise(nameof(this.UpdateError));
            }
        }

        /// <summary>
        /// Reads and builds everything for one installation; the returned action writes it.
        /// </summary>
        private Action Prepare(FlightSimInfo fsi, bool updateAirlinesCfg, bool isLicensed, string thirdPartyModsPath)
        {
            var content = fsi.FlightSimulatorDefinition.GvpContentIdentifier;
            // An installation that uses the voice set gets the voices of its source; one that does
            // not keeps its voices as recorded, and one that is no voice source its own voice pack.
            var own = new GvpHandler(fsi.CurrentOriginalGvpFullPath, content);
            var usesVoiceSet = UpdateVoicepackSettings.LoadVoiceSet(own).TargetFlightSimulators
                .Any(target => target.FlightSimulatorFolder == fsi.FlightSimulatorFolder);
            var source = (usesVoiceSet ? DataStorage.GetGvpSource(content) : null) ?? fsi;
            if (!source.FlightSimulatorDefinition.IsGvpSource)
            {
                return () => Restore(fsi);
            }
            var original = source.CurrentOriginalGvpFullPath == own.Path ? own : new GvpHandler(source.CurrentOriginalGvpFullPath, content);
            var storage = FileDataMapper.Load(original);
            var modifications = storage.GetAppliedModifications(false).Concat(ReadThirdPartyModifications(storage, thirdPartyModsPath)).ToList();
            var voiceSet = UpdateVoicepackSettings.LoadVoiceSet(original);
            var tempos = voiceSet.VoiceSources.Select(voice => usesVoiceSet ? voice.Tempo : 1).ToList();
            var voiceCount = original.Voices.Count;
            var extraVariations = !usesVoiceSet ? 0 : Math.Max(0, Math.Min(10, fsi.FlightSimulatorDefinition.Is64Bit ? voiceSet.NumberOfVariationsFor64BitSimulators : voiceSet.NumberOfVariationsFor32BitSimulators));
            var voiceNames = Enumerable.Range(0, voiceCount * (extraVariations + 1))
                .Select(voice => voice < voiceCount ? original.Voices[voice] : $"Voice {voice + 1} (variation {voice / voiceCount} of {original.Voices[voice % voiceCount]})").ToList();

            // Each identifier's variations give the entry of an original voice.
            var identifiers = original.Identifiers.Select(identifier => (identifier.Id, identifier.Text, Variations: Enumerable.Range(0, identifier.Count)
                .Select(variation => (Func<int, GvpSoundAndPhrase>)(voice => identifier[variation][voice])).ToList())).ToList();
            var nextId = identifiers.Max(identifier => identifier.Id) + 1;
            Func<int, GvpSoundAndPhrase> Modified(Modification modification) => voice => new GvpSoundAndPhrase(modification.Phrase + (isLicensed ? null : EvaluationReference),
                modification.GetSoundSegments(voice).Count == 0 ? null : new ModificationWaveFile(modification, voice));

            // Modifications replace the voice pack's variations, or with ForceVariation only the one they name.
            foreach (var group in modifications.GroupBy(modification => modification.FullIdentifier, StringComparer.OrdinalIgnoreCase))
            {
                var variations = identifiers.FirstOrDefault(identifier => string.Equals(identifier.Text, group.Key, StringComparison.OrdinalIgnoreCase)).Variations;
                if (variations == null)
                {
                    variations = new List<Func<int, GvpSoundAndPhrase>>();
                    identifiers.Add((nextId++, group.Key, variations));
                }
                if (group.Any(modification => !modification.ForceVariation))
                {
                    variations.Clear();
                    variations.AddRange(group.Where(modification => !modification.ForceVariation).Select(Modified));
                }
                foreach (var modification in group.Where(modification => modification.ForceVariation))
                {
                    if (modification.Variation < variations.Count)
                    {
                        variations[modification.Variation] = Modified(modification);
                    }
                    else
                    {
                        variations.Add(Modified(modification));
                    }
                }
            }
            var gvpIdentifiers = identifiers.Select(identifier => new GvpIdentifier(identifier.Id, identifier.Text, identifier.Variations.Select(variation =>
                new GvpVariation(voiceNames.Select((name, voice) => Adjust(variation(voice % voiceCount), tempos[voice % voiceCount], 1 + (0.05 * (voice / voiceCount)))))))).ToList();
            var callSigns = modifications.Where(modification => modification.ModificationType == ModificationType.Telephony).Select(modification => modification.Identifier).ToList();

            return () =>
            {
                if (!SystemAccess.FileExists(fsi.OriginalGvpBackupFullPath))
                {
                    SystemAccess.CopyFile(fsi.GvpFullPath, fsi.OriginalGvpBackupFullPath, false);
                }
                // Written beside the voice pack first, so that a failure leaves the old one intact.
                var newGvpPath = fsi.GvpFullPath + ".new";
                GvpHandler.Write(newGvpPath, voiceNames, gvpIdentifiers);
                SystemAccess.CopyFile(newGvpPath, fsi.GvpFullPath, true);
                SystemAccess.DeleteFile(newGvpPath);
                SystemAccess.WriteAllText(FlightSimInfo.GetAppliedFile(fsi.FlightSimulatorFolder), (isLicensed ? AppliedEditVoicepack.EditVoicepack : AppliedEditVoicepack.E3EditVoicepack).ToString());
                if (updateAirlinesCfg)
                {
                    AddCallSigns(fsi, callSigns);
                }
                else
                {
                    RestoreAirlinesCfg(fsi);
                }
            };
        }

        private void Report(int percentage, string text)
        {
            this.ProgressPercentage = percentage;
            this.ProgressText = text;
            this.Raise(nameof(this.ProgressPercentage));
            this.Raise(nameof(this.ProgressText));
        }

        private void Raise(string propertyName)
        {
            SendOrPostCallback raise = state => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (this.synchronizationContext == null)
            {
                raise(null);
            }
            else
            {
                this.synchronizationContext.Post(raise, null);
            }
        }
    }
}
