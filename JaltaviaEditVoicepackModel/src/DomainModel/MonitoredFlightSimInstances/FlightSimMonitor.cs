/*
 * Turns aircraft.cfg files on disk into ownership of required voice pack identifiers. The
 * constructor adds every known installation and then follows additions and removals in the
 * installation list. Add opens watchers and starts a background Scan, and each file event starts a
 * delayed Reread. Background work only reads files and hands its result through OnContext, so the
 * files and watchers dictionaries, pendingScans and RequiredGvpIdentifiers change only there.
 * Apply and Update compare what was read with what is known, and Change moves each differing value
 * from its old owner entry to the new one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// Knows which voice pack identifiers the installed aircraft need. It reads every aircraft.cfg
    /// under the installations' SimObjects and Aircraft folders in the background, rereads a file
    /// when a file system watcher reports it changed, rereads everything every few minutes (a
    /// resync, which reports what it found out of date) and follows the list of installations.
    /// Its lists change and its events are raised on the synchronization context that was current
    /// when it was created (inline when there was none).
    /// </summary>
    public class FlightSimMonitor : INotifyPropertyChanged
    {
        private static readonly string[] AircraftFolders = { "SimObjects", "Aircraft" };
        private static readonly TimeSpan ResyncInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// A changed file is reread this much later, when its writer is likely done.
        /// </summary>
        private static readonly TimeSpan ChangeDelay = TimeSpan.FromMilliseconds(500);
        private static readonly Lazy<FlightSimMonitor> instance = new Lazy<FlightSimMonitor>(() => new FlightSimMonitor());

        /// <summary>
        /// Captured by the field initializer, so it is the context of the thread that first reads
        /// Instance. When it is null, OnContext runs actions inline under sync instead of posting
        /// them.
        /// </summary>
        private readonly SynchronizationContext synchronizationContext = SynchronizationContext.Current;
        /// <summary>
        /// Used only when there is no context. It keeps the inline OnContext actions apart from
        /// each other and from the constructor's initial adds, so a scan that finishes early waits
        /// until the constructor releases the lock.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// The aircraft.cfg files of each installation, by path.
        /// </summary>
        private readonly Dictionary<FlightSimInfo, Dictionary<string, MonitoredAircraftCfgFile>> files = new Dictionary<FlightSimInfo, Dictionary<string, MonitoredAircraftCfgFile>>();
        private readonly Dictionary<FlightSimInfo, List<FileSystemWatcher>> watchers = new Dictionary<FlightSimInfo, List<FileSystemWatcher>>();
        private readonly Timer resyncTimer;
        /// <summary>
        /// Counts the initial scans not yet applied; Apply decrements it only for scans started
        /// without a resync log. Example: two installations at start give 2. The first finished
        /// scan leaves 1 and loading stays true; the second leaves 0 and loading becomes false.
        /// </summary>
        private int pendingScans;

        private FlightSimMonitor()
        {
            var instances = FlightSimInfo.GetFlightSimulatorInstances();
            // Subscribed before the existing installations are added. Each change is handled on
            // the context, and any action other than Added is treated as a removal.
            instances.ListChanged += (sender, e) => OnContext(() =>
            {
                if (e.Action == ListAction.Added)
                {
                    Add(e.Item);
                }
                else
                {
                    Remove(e.Item);
                }
            });
            lock (sync)
            {
                foreach (var fsi in instances)
                {
                    Add(fsi);
                }
            }
            // The first resync comes one interval after construction and then every interval. The
            // callback runs on a pool thread, and Resync only hands the work to OnContext.
            resyncTimer = new Timer(state => Resync(), null, ResyncInterval, ResyncInterval);
        }

        public static FlightSimMonitor Instance => instance.Value;

        /// <summary>
        /// Raised when a resync found something out of date, with what it found.
        /// </summary>
        public static event EventHandler<FlightSimMonitorResyncLogEventArgs> ResyncLogAvailable;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True until the aircraft.cfg files of every installation were read once.
        /// </summary>
        public bool IsLoadingAircraftCfgFiles { get; private set; }

        /// <summary>
        /// The last failure to scan an installation, or null.
        /// </summary>
        public Exception Error { get; private set; }

        public RequiredGvpIdentifierCollection RequiredGvpIdentifiers { get; } = new RequiredGvpIdentifierCollection();

        private static IEnumerable<string> GetAircraftFolders(FlightSimInfo fsi)
        {
            // Only folders that exist are returned, so an installation with neither folder gets no
            // watcher and its scan reads nothing.
            return AircraftFolders.Select(name => Path.Combine(fsi.FlightSimulatorFolder, name)).Where(SystemAccess.DirectoryExists);
        }

        /// <summary>
        /// Reads an aircraft.cfg file; null when it cannot be read.
        /// </summary>
        private static MonitoredAircraftCfgFile Read(string path, StringBuilder log)
        {
            // Only I/O and access failures are caught, so one unreadable file is skipped while the
            // rest of a scan goes on; other exceptions leave Read.
            try
            {
                return MonitoredAircraftCfgFile.Parse(path, SystemAccess.ReadAllText(path));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log?.AppendLine("Skipped " + path + ": " + ex.Message);
                Telemetry.CollectFileInCaseOfError(path);
                return null;
            }
        }

        private void Add(FlightSimInfo fsi)
        {
            // Keys ignore case, as in the dictionary Scan builds, so the two compare paths the
            // same way.
            files.Add(fsi, new Dictionary<string, MonitoredAircraftCfgFile>(StringComparer.OrdinalIgnoreCase));
            watchers.Add(fsi, GetAircraftFolders(fsi).Select(folder => Watch(fsi, folder)).ToList());
            // Counted before the scan starts, so loading turns true at once and turns false only
            // when the last initial scan is applied.
            pendingScans++;
            SetIsLoadingAircraftCfgFiles(true);
            Scan(fsi, null);
        }

        private void Remove(FlightSimInfo fsi)
        {
            // Watchers are disposed first so no new rereads start; a reread already waiting is
            // dropped by its ContainsKey check.
            watchers[fsi].ForEach(watcher => watcher.Dispose());
            watchers.Remove(fsi);
            // The keys are copied because Update removes from this dictionary. Updating each path
            // with null releases every identifier its file and entries owned before the
            // installation is dropped.
            foreach (var path in files[fsi].Keys.ToList())
            {
                Update(fsi, path, null, null);
            }
            files.Remove(fsi);
        }

        /// <summary>
        /// Reads all aircraft.cfg files of an installation in the background and then brings the
        /// lists up to date; a resync passes the log of what was out of date.
        /// </summary>
        private void Scan(FlightSimInfo fsi, StringBuilder resyncLog)
        {
            Task.Run(() =>
            {
                // Runs on a pool thread and touches no shared state: it builds only its own log
                // and dictionary and passes them to Apply through OnContext.
                var scanLog = new StringBuilder();
                var read = new Dictionary<string, MonitoredAircraftCfgFile>(StringComparer.OrdinalIgnoreCase);
                var folder = fsi.FlightSimulatorFolder;
                Exception error = null;
                try
                {
                    foreach (var aircraftFolder in GetAircraftFolders(fsi))
                    {
                        // Tracks the folder being scanned so that a failure names it next to the
                        // installation folder.
                        folder = aircraftFolder;
                        scanLog.AppendLine("Scanning " + aircraftFolder);
                        foreach (var path in SystemAccess.EnumerateFiles(aircraftFolder, "aircraft.cfg", SearchOption.AllDirectories))
                        {
                            var file = Read(path, scanLog);
                            if (file != null)
                            {
                                read[path] = file;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure ends the whole scan. What was read so far is still applied, but
                    // Apply treats it as incomplete.
                    scanLog.AppendLine(ex.Message);
                    error = new ScanFlightSimulatorInstallationException("Unable to scan the aircraft of " + fsi.FlightSimulatorFolder, scanLog.ToString(), new[] { fsi.FlightSimulatorFolder, folder }, ex);
                }
                OnContext(() => Apply(fsi, read, error, resyncLog));
            });
        }

        private void Apply(FlightSimInfo fsi, Dictionary<string, MonitoredAircraftCfgFile> read, Exception error, StringBuilder resyncLog)
        {
            // An installation removed while its scan ran has no entry here, so its result changes
            // no file; its error and the loading counter are still handled.
            if (files.TryGetValue(fsi, out var known))
            {
                // After a failure what was read is incomplete, so nothing counts as removed.
                foreach (var path in known.Keys.Where(path => error == null && !read.ContainsKey(path)).ToList())
                {
                    Update(fsi, path, null, resyncLog);
                }
                foreach (var file in read)
                {
                    Update(fsi, file.Key, file.Value, resyncLog);
                }
            }
            if (error != null)
            {
                Error = error;
                Raise(nameof(Error));
            }
            if (resyncLog == null)
            {
                // Only initial scans pass a null log, so resyncs never change the counter.
                SetIsLoadingAircraftCfgFiles(--pendingScans > 0);
            }
            else if (resyncLog.Length > 0)
            {
                // A resync that found everything current raises nothing, because Change logs only
                // values that differ.
                ResyncLogAvailable?.Invoke(this, new FlightSimMonitorResyncLogEventArgs("Resync of " + fsi.FlightSimulatorFolder + Environment.NewLine + resyncLog));
            }
        }

        /// <summary>
        /// Brings the file at <paramref name="path"/> and the required identifiers up to date with
        /// what was read from it (null: the file is gone).
        /// </summary>
        private void Update(FlightSimInfo fsi, string path, MonitoredAircraftCfgFile read, StringBuilder log)
        {
            // Callers make sure fsi is still in files: Apply and Reread check it, and Remove calls
            // this before dropping the installation.
            var known = files[fsi];
            if (!known.TryGetValue(path, out var file))
            {
                if (read == null)
                {
                    return;
                }
                // A new file starts empty, so the steps below see every read value as a change
                // from null and register it.
                known.Add(path, file = new MonitoredAircraftCfgFile(path));
                log?.AppendLine("Added " + path);
            }
            else if (read == null)
            {
                known.Remove(path);
                log?.AppendLine("Removed " + path);
                // A removed file is compared with an empty read, so each of its values changes to
                // null and its identifiers lose it as an owner.
                read = new MonitoredAircraftCfgFile(path);
            }

            var content = fsi.FlightSimulatorDefinition.GvpContentIdentifier;
            file.AtcType = Change(path, RequiredGvpIdentifierCollection.AtcTypePrefix, content, file, file.AtcType, read.AtcType, log);
            file.AtcModel = Change(path, RequiredGvpIdentifierCollection.AtcModelPrefix, content, file, file.AtcModel, read.AtcModel, log);
            // Entries whose category is gone from the file release their airline before they leave
            // the list. The list is copied because it changes during the loop.
            foreach (var entry in file.Entries.Where(entry => read.Entries.All(readEntry => readEntry.CategoryName != entry.CategoryName)).ToList())
            {
                Change(path, RequiredGvpIdentifierCollection.AirlinePrefix, content, entry, entry.AtcAirline, null, log);
                file.Entries.Remove(entry);
            }
            foreach (var readEntry in read.Entries)
            {
                // Entries are matched by category name, such as fltsim.0, so an entry keeps its
                // object, and its place as an owner, while its title and airline change.
                var entry = file.Entries.FirstOrDefault(existing => existing.CategoryName == readEntry.CategoryName);
                if (entry == null)
                {
                    file.Entries.Add(entry = new AircraftCfgEntry(file, readEntry.CategoryName, readEntry.Index));
                }
                entry.Title = readEntry.Title;
                entry.AtcAirline = Change(path, RequiredGvpIdentifierCollection.AirlinePrefix, content, entry, entry.AtcAirline, readEntry.AtcAirline, log);
            }
        }

        /// <summary>
        /// Returns newValue either way so callers can assign the result. The owner is the file for
        /// atc_type and atc_model and the entry for atc_airline. Example: AtcType "Boeing" read as
        /// "Airbus" calls RequiredGvpIdentifiers.Change with both values and logs the path, the
        /// prefix and "Boeing" -&gt; "Airbus".
        /// </summary>
        private string Change(string path, string prefix, GvpContentIdentifier gvpContentIdentifier, object owner, string oldValue, string newValue, StringBuilder log)
        {
            if (oldValue != newValue)
            {
                RequiredGvpIdentifiers.Change(prefix, gvpContentIdentifier, owner, oldValue, newValue);
                log?.AppendLine(path + ": " + prefix + "\"" + oldValue + "\" -> \"" + newValue + "\"");
            }
            return newValue;
        }

        private FileSystemWatcher Watch(FlightSimInfo fsi, string folder)
        {
            // Events report paths under the mapped folder. Each path is rebuilt on the unmapped
            // folder so it has the same form as the folder the scans enumerate.
            var mappedFolder = SystemAccess.MapPath(folder);
            var watcher = new FileSystemWatcher(mappedFolder, "aircraft.cfg") { IncludeSubdirectories = true };
            FileSystemEventHandler changed = (sender, e) => Reread(fsi, folder + e.FullPath.Substring(mappedFolder.Length));
            watcher.Created += changed;
            watcher.Changed += changed;
            watcher.Deleted += changed;
            // A rename rereads the new path and then the old one, which no longer exists and is
            // applied as removed.
            watcher.Renamed += (sender, e) =>
            {
                changed(sender, e);
                Reread(fsi, folder + e.OldFullPath.Substring(mappedFolder.Length));
            };
            // A watcher error may mean events were missed, so all installations are rescanned.
            watcher.Error += (sender, e) => Resync();
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        private void Reread(FlightSimInfo fsi, string path)
        {
            Task.Delay(ChangeDelay).ContinueWith(task =>
            {
                var exists = SystemAccess.FileExists(path);
                var read = exists ? Read(path, null) : null;
                // A file that exists but cannot be read keeps its known content; a missing file is
                // applied as removed.
                if (!exists || read != null)
                {
                    OnContext(() =>
                    {
                        // The installation may have been removed during the delay.
                        if (files.ContainsKey(fsi))
                        {
                            Update(fsi, path, read, null);
                        }
                    });
                }
            });
        }

        private void Resync()
        {
            OnContext(() =>
            {
                // Each installation gets its own log, and these scans never touch pendingScans.
                foreach (var fsi in files.Keys)
                {
                    Scan(fsi, new StringBuilder());
                }
            });
        }

        private void SetIsLoadingAircraftCfgFiles(bool value)
        {
            if (IsLoadingAircraftCfgFiles != value)
            {
                IsLoadingAircraftCfgFiles = value;
                Raise(nameof(IsLoadingAircraftCfgFiles));
            }
        }

        private void Raise(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnContext(Action action)
        {
            // Without a context, actions run at once on the calling thread, under sync so pool
            // threads do not change the lists together; with one, they are posted and run later.
            if (synchronizationContext == null)
            {
                lock (sync)
                {
                    action();
                }
            }
            else
            {
                synchronizationContext.Post(state => action(), null);
            }
        }
    }
}
