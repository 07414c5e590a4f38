/*
 * Builds the state and read-only summary for the page that sets up a voicepack update, and writes
 * the chosen settings back when applied. The constructor starts an asynchronous load that fetches
 * the data storages, creates the settings model, flight simulator collections and voice set
 * wrappers, and only then marks the instance as loaded. Until that load finishes, the model and
 * collections are null, so pass-through getters return false and the overview shows a loading or
 * error message. Changes from the model and from the simulator collections are turned into
 * PropertyChanged events here, and the Overview document is rebuilt on each read. ApplySettings
 * copies the chosen phraseology and selections into the data model and saves it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack
    {
    /// <summary>
    /// This presentation model class provides the data for the update voicepack settings page.
    /// </summary>
    public class PModUpdateVoicepackSettings : INotifyPropertyChanged, IDisposable
        {
        #region private data

        /// <summary>
        /// Working copy of the phraseology choice; it is read from the first data storage during
        /// loading and written to every storage only by ApplySettings.
        /// </summary>
        private AtcPhraseologyVariant atcPhraseology;

        /// <summary>
        /// Set when loading fails; once set, Overview shows only its message.
        /// </summary>
        private Exception initializeException;

        private bool isDisposed = false;
        /// <summary>
        /// Cached result of IsUacElevationRequired; null means it must be worked out again on the
        /// next read.
        /// </summary>
        private bool? isUacElevationRequired = null;

        private PModLoader loader;
        /// <summary>
        /// Stays null until the asynchronous load has finished, so every member that dereferences
        /// it directly needs a completed load.
        /// </summary>
        private UpdateVoicepackSettings model = null;

        #endregion // private data

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PModUpdateVoicepackSettings" /> class.
        /// </summary>
        /// <param name="loader">The loader.</param>
        public PModUpdateVoicepackSettings(PModLoader loader)
            {
            // The loader has to be stored before Initialize runs, because Initialize awaits its
            // data storages.
            this.loader = loader;

            // The returned task is not awaited, so the constructor returns while loading
            // continues; any failure is caught inside Initialize and kept in initializeException.
            Initialize();
            }

        #endregion // constructors

        #region public events

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion // public events

        #region public properties

        /// <summary>
        /// Gets or sets a value indicating the ATC phraseology.
        /// </summary>
        /// <value>
        /// The ATC phraseology.
        /// </value>
        public AtcPhraseologyVariant AtcPhraseology
            {
            get
                {
                return this.atcPhraseology;
                }
            set
                {
                // Events are raised only on a real change, so setting the same value again does
                // not rebuild the overview.
                if (this.atcPhraseology != value)
                    {
                    this.atcPhraseology = value;

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AtcPhraseology)));
                    // RequiresSaving compares this value with the stored phraseology, so listeners
                    // must read it again.
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RequiresSaving)));
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Overview)));
                    }
                }
            }

        /// <summary>
        /// Gets or sets a value indicating whether we should change the simulator settings.
        /// </summary>
        public bool ChangeSettings
            {
            get
                {
                // Returns false while loading, when the model is still null.
                return this.model?.ChangeSettings == true;
                }
            set
                {
                // Throws a NullReferenceException if set before loading completes, since the model
                // does not exist yet.
                this.model.ChangeSettings = value;
                }
            }

        /// <summary>
        /// Gets the flight simulators.
        /// </summary>
        /// <value>
        /// The flight simulators.
        /// </value>
        public PModFlightSimulators FlightSimulators
            {
            get;
            private set;
            }

        /// <summary>
        /// Gets a value indicating whether this instance is fully loaded.
        /// </summary>
        public bool IsLoaded
            {
            get;
            // Set to true only at the end of a successful Initialize; after a failed load it stays
            // false, so IsLoading stays true.
            private set;
            }

        /// <summary>
        /// Gets a value indicating whether this instance is loading.
        /// </summary>
        public bool IsLoading => !this.IsLoaded;

        /// <summary>
        /// Gets a value indicating whether the update will require UAC elevation.
        /// </summary>
        public bool IsUacElevationRequired
            {
            get
                {
                // Before loading finishes there are no installations to check, so no elevation is
                // reported.
                if (this.FlightSimulators == null)
                    {
                    return false;
                    }
                else
                    {
                    if (!this.isUacElevationRequired.HasValue)
                        {
                        // The result is cached until FlightSimulatorsPropertyChangedHandler resets
                        // it after a selection or count change, or ModelPropertiesChangedHandler
                        // after an UpdateAirlinesCfg change. It depends on UpdateAirlinesCfg as
                        // well as on the installations that the update writes or restores.
                        this.isUacElevationRequired = this.FlightSimulators.AllInstances.Where(fs => fs.IsSelected || fs.WillRemoveModifications).Any(fs => fs.FlightSimInfo.IsProcessElevationRequired(this.UpdateAirlinesCfg));
                        }

                    return this.isUacElevationRequired.Value;
                    }
                }
            }

        /// <summary>
        /// Gets the model loader.
        /// </summary>
        public PModLoader Loader => this.loader;

        /// <summary>
        /// Gets the full setting overview
        /// </summary>
        public FlowDocument Overview
            {
            get
                {
                // A new document is built on every read, so each change notification leads to a
                // full rebuild by the binding.
                FlowDocument result = new FlowDocument();

                // exception
                if (this.initializeException != null)
                    {
                    Paragraph exception = new Paragraph();
                    result.Blocks.Add(exception);

                    // The error case is checked first and returns at once, because after a failed
                    // load FlightSimulators may still be null and the steps below would
                    // dereference it.
                    exception.Inlines.Add(new Run(this.initializeException.Message));

                    return result;
                    }

                // loading message
                if (this.IsLoading)
                    {
                    Paragraph loading = new Paragraph();
                    result.Blocks.Add(loading);

                    // Returning here keeps the steps below from touching collections that are not
                    // yet created.
                    loading.Inlines.Add(new Run("EditVoicepack is loading data, please wait..."));

                    return result;
                    }

                // evaluation
                if (EditVoicepackLicense.Instance.IsEvaluation)
                    {
                    Paragraph loading = new Paragraph();
                    result.Blocks.Add(loading);

                    loading.Inlines.Add(new Italic(new Run("EditVoicepack is in evaluation mode. Some ATC messages will include a reference to the EditVoicepack home page.")));
                    }

                // add overview of selected settings
                bool anySelected = this.AddFlightSimulatorListToOverview(result);
                // When no installation is selected, the document may still hold the list of
                // installations whose modifications will be removed, but no setting lines are
                // added.
                if (!anySelected)
                    {
                    return result;
                    }

                // add atc phraseology data
                string atc = null;
                // Any value other than Icao or Faa is shown as leaving the phraseology unchanged.
                switch (this.atcPhraseology)
                    {
                    case AtcPhraseologyVariant.Icao:
                        atc = "ICAO";
                        break;

                    case AtcPhraseologyVariant.Faa:
                        atc = "FAA";
                        break;

                    default:
                        atc = "Leave unmodified";
                        break;
                    }

                this.AddSettingToOverview(result, "ATC phraseology", atc);
                this.AddSettingToOverview(result, "Airline call sign list", this.UpdateAirlinesCfg ? "Update" : "Leave unmodified");
                // Adds either one tempo line or a grouped list of tempos, depending on how many
                // distinct tempo texts the voice sources have.
                this.AddVoiceSpeedsToOverview(result);

                this.AddOrbxWarningToOverview(result);

                // Reading RequiresSaving blocks until the loader's data storages are available.
                if (this.RequiresSaving)
                    {
                    this.AddSettingToOverview(result, "The current data will be saved before updating the voicepack.", null);
                    }

                return result;
                }
            }

        /// <summary>
        /// Gets a value indicating if the data require saving before the voicepack is updated.
        /// </summary>
        public bool RequiresSaving
            {
            get
                {
                // Blocks the calling thread on the loader's task instead of awaiting it.
                IEnumerable<DataStorage> dataStorages = this.loader.GetDataStorages().Result;

                // False whenever MainForm.Instance is null; otherwise true if there are unsaved
                // edits or if any storage's phraseology differs from the current choice. Example:
                // storages set to FAA with ICAO chosen gives true even with a clean undo buffer.
                return MainForm.Instance != null && (MainForm.Instance.UndoBuffer.IsDirty || dataStorages.Any(ds => ds.AtcPhraseology != this.atcPhraseology));
                }
            }

        /// <summary>
        /// Gets or sets a value indicating whether to update the airline call sign list in Ai Traffic as part of the voicepack update.
        /// </summary>
        public bool UpdateAirlinesCfg
            {
            get
                {
                return this.model?.UpdateAirlinesCfg == true;
                }
            set
                {
                this.model.UpdateAirlinesCfg = value;
                }
            }

        /// <summary>
        /// Gets the voice sets and associated speeds for voice speed selection.
        /// </summary>
        public PModCollection<UpdateVoicepackVoiceSet, PModUpdateVoicepackVoiceSet> VoiceSetsForSpeed
            {
            get;
            private set;
            }

        #endregion // public properties

        #region public methods

        /// <summary>
        /// Applies any settings.
        /// </summary>
        public void ApplySettings()
            {
            // Needs a completed load, because FlightSimulators and the model are used below and
            // are null before that.
            foreach (DataStorage dataStorage in this.loader.GetDataStorages().Result)
                {
                dataStorage.AtcPhraseology = this.atcPhraseology;
                }

            // Each installation commits its own selection flag to the data model before the save.
            foreach (PModFlightSimInfo data in this.FlightSimulators.AllInstances)
                {
                data.CommitIsSelectedToDataModel();
                }

            // Saved with DataOnly, while the model was created with UserOnly in Initialize.
            this.model.Save(UpdateVoicepackSettingsSaveType.DataOnly);
            }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
            {
            // Runs the managed cleanup path; no finalizer is declared in this class.
            this.Dispose(true);
            }

        /// <summary>
        /// Refreshes the overview.
        /// </summary>
        public void RefreshOverview()
            {
            // Raising the event makes bindings read Overview again, which rebuilds the document
            // from the current state.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Overview)));
            }

        /// <summary>
        /// Writes all telemetry data to the telemetry singleton .
        /// </summary>
        public void WriteToPageTelemetry()
            {
            // Reading IsUacElevationRequired here can fill its cache.
            Telemetry.SetPageProperty("Voicepack Setting: Update Airlines Cfg", this.UpdateAirlinesCfg.ToString());
            Telemetry.SetPageProperty("Voicepack Setting: ATC Phraseology", this.AtcPhraseology.ToString());
            Telemetry.SetPageProperty("Is UAC Elevation Required", this.IsUacElevationRequired.ToString());

            // Installation counts come from the static FlightSimInfo list, not from the
            // FlightSimulators collection, and are grouped by simulator definition id; each id
            // gives three metrics.
            foreach (var group in FlightSimInfo.GetFlightSimulatorInstances().GroupBy(fsi => fsi.FlightSimulatorDefinition.Id))
                {
                Telemetry.SetPageMetric(group.Key + "  Installations", group.Count());
                Telemetry.SetPageMetric(group.Key + "  Selected", group.Count(i => i.IsSelected));
                Telemetry.SetPageMetric(group.Key + "  Auto Detected", group.Count(i => i.IsAutoDetected));
                }

            // Throws if called before loading completes, since VoiceSetsForSpeed is null until
            // then.
            foreach (var voiceSet in this.VoiceSetsForSpeed)
                {
                Telemetry.SetPageMetric(voiceSet.GvpHandler.GvpContentIdentifier.ToString() + "  Variations 32bit", voiceSet.EnableVariationsFor32BitTargets ? 1 : 0);
                Telemetry.SetPageMetric(voiceSet.GvpHandler.GvpContentIdentifier.ToString() + "  Variations 64bit", voiceSet.NumberOfVariationsFor64BitTargets);

                foreach (var voiceSource in voiceSet.VoiceSources)
                    {
                    // One tempo metric per voice source, keyed by the voice set's content
                    // identifier and the voice number taken from the source name.
                    Telemetry.SetPageMetric($"{ voiceSet.GvpHandler.GvpContentIdentifier }  Voice { GvpVoiceNameCollection.VoiceNumberFromName(voiceSource.Name) } Temp", voiceSource.PlayTempo);
                    }
                }
            }

        #endregion // public methods

        #region internal/protected methods

        /// <summary>
        /// Maps acceleration levels 0 to 3 onto display labels; any other level throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static string GetVoiceSpeedString(int accelerationLevel)
            {
            switch (accelerationLevel)
                {
                case 0:
                    return "Default";

                case 1:
                    return "Increased";

                case 2:
                    return "Fast";

                case 3:
                    return "Maximum";

                default:
                    throw new ArgumentOutOfRangeException("accelerationLevel");
                }
            }

        /// <summary>
        /// Sets or clears a memory warning on each simulator type group inside each voice set,
        /// depending on how many voices would be added to 32-bit installations.
        /// </summary>
        internal void Update32bitSimulatorWarnings()
            {
            // Every target installation of every voice set is listed, and a set adds its full
            // voice count only to installations where UseVoiceSet is true. The totals are summed
            // per installation, and a warning is needed when the sum exceeds 10 and the simulator
            // is not 64-bit. Example: sets with 6 and 5 voices both used on one 32-bit
            // installation give 11, so it warns; with only the first set it is 6, so it does not.
            var needWarning = from a in (from voiceSet in this.VoiceSetsForSpeed
                                         from targetFlightSimType in voiceSet.TargetFlightSimulatorInfosByType
                                         from installation in targetFlightSimType
                                         select new
                                             {
                                             voiceSet,
                                             targetFlightSimType,
                                             installation,
                                             target = (PModUpdateVoicepackTargetFlightSimInfo)installation,
                                             })
                              let voicesAdded = a.target.UseVoiceSet ? a.voiceSet.GvpHandler.Voices.Count: 0
                              group voicesAdded by a.target.FlightSimInfo into g
                              let needsWarning = g.Sum() > 10 && !g.Key.FlightSimulatorDefinition.Is64Bit
                              select new { FlightSimInfo = g.Key, NeedsWarning = needsWarning };

            // Gives one entry per installation, so the second query can look up each instance's
            // result by key.
            var lookup = needWarning.ToDictionary(e => e.FlightSimInfo, e => e.NeedsWarning);

            // A simulator type group in a voice set gets the warning text if any of its
            // installations needs a warning, even one that does not use this set; otherwise its
            // text is cleared to null.
            var updateWarning = from a in (from voiceSet in this.VoiceSetsForSpeed
                                           from flightSimType in voiceSet.TargetFlightSimulatorInfosByType
                                           select new { voiceSet, flightSimType })
                                let needsWarning = a.flightSimType.Any(instance => lookup[instance.FlightSimInfo])
                                select new { a, needsWarning } into a
                                let warningText = a.needsWarning ? "Adding additional voices to this simulator can cause memory problems as the simulator does not use 64 bit technology." : null
                                select new { a.a.flightSimType, warningText };

            // Writes the text back to each group, so the method can be called again after
            // UseVoiceSet changes and refresh every group.
            foreach (var u in updateWarning)
                {
                u.flightSimType.WarningText = u.warningText;
                }
            }

        /// <summary>
        /// Standard dispose pattern; with disposing false, only the disposed flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
            {
            // Makes repeated Dispose calls harmless.
            if (!this.isDisposed)
                {
                if (disposing)
                    {
                    // The model is null if loading had not finished or was abandoned after
                    // disposal.
                    if (this.model != null)
                        {
                        // Unsubscribes before disposing, so model events can no longer reach this
                        // instance.
                        this.model.PropertyChanged -= new PropertyChangedEventHandler(this.ModelPropertiesChangedHandler);
                        this.model.Dispose();
                        }
                    }

                // Initialize checks this flag after its await, so disposing during loading stops
                // the model from being created.
                this.isDisposed = true;
                }
            }

        #endregion // internal/protected methods

        #region private methods

        /// <summary>
        /// Adds the list of installations to update, grouped by simulator type, followed by the
        /// list whose modifications will be removed. Returns true only if at least one installation
        /// is selected.
        /// </summary>
        private bool AddFlightSimulatorListToOverview(FlowDocument overview)
            {
            bool result = false;

            // add simulator data
            if (this.FlightSimulators.AllInstances.Any(fs => fs.IsSelected))
                {
                result = true;

                Paragraph updating = new Paragraph();
                overview.Blocks.Add(updating);

                updating.Inlines.Add("These Flight Simulator installations will be updated:");

                // Only types with at least one selected installation are listed, so each listed
                // group is non-empty.
                foreach (PModFlightSimInfoCollection simType in this.FlightSimulators.AllInstancesByType.Where(fst => fst.Any(st => st.IsSelected)))
                    {
                    // The bitness is taken from the first installation in the group; an empty
                    // group counts as 32-bit.
                    bool is64bit = simType.FirstOrDefault()?.FlightSimInfo.FlightSimulatorDefinition.Is64Bit == true;

                    // Among the voice sets targeting this simulator type, the one with the most
                    // variations is used for the text. For 64-bit that is
                    // NumberOfVariationsFor64BitTargets; for 32-bit it is 1 or 0. Example: sets
                    // with 2 and 4 variations on a 64-bit type give the text of the set with 4.
                    var voiceSet = this.VoiceSetsForSpeed.Select(vs => new { vs, variations = is64bit ? vs.NumberOfVariationsFor64BitTargets : (vs.EnableVariationsFor32BitTargets ? 1 : 0) })
                                                      .Where(vs => vs.vs.Targets.Select(t => t.FlightSimInfo.FlightSimulatorDefinition.Id).Contains(simType.FlightSimulatorId))
                                                      .OrderByDescending(a => a.variations)
                                                      .Select(a => a.vs)
                                                      .FirstOrDefault();

                    Paragraph simTypeParagraph = new Paragraph();
                    overview.Blocks.Add(simTypeParagraph);
                    simTypeParagraph.Margin = new Thickness(10, 0, 0, 0);
                    simTypeParagraph.Inlines.Add(new Bold(new Run(simType.FlightSimulatorFullTitle)));

                    if (simType.IsExperimental)
                        {
                        simTypeParagraph.Inlines.Add(new Italic(new Run(" (Experimental)")));
                        }

                    simTypeParagraph.Inlines.Add(new LineBreak());

                    // No voice set targets this simulator type, so no variation line is written.
                    if (voiceSet != null)
                        {
                        if (is64bit)
                            {
                            simTypeParagraph.Inlines.Add(new Run(voiceSet.NumberOfVariationsFor64BitTargetsText));
                            simTypeParagraph.Inlines.Add(new LineBreak());
                            }
                        else
                            {
                            if (voiceSet.EnableVariationsFor32BitTargets)
                                {
                                simTypeParagraph.Inlines.Add(new Run("One extra variation will be added for each original voice."));
                                }
                            else
                                {
                                simTypeParagraph.Inlines.Add(new Run("No extra variations, only the original voices will be used."));
                                }

                            simTypeParagraph.Inlines.Add(new LineBreak());
                            }
                        }

                    // Unselected installations of a listed type are left out, and each folder goes
                    // on its own grey line.
                    foreach (PModFlightSimInfo instance in simType.Where(fs => fs.IsSelected))
                        {
                        Run run = new Run(instance.FlightSimulatorFolder);
                        run.Foreground = new SolidColorBrush(Colors.DarkGray);
                        simTypeParagraph.Inlines.Add(run);
                        simTypeParagraph.Inlines.Add(new LineBreak());
                        }
                    }
                }

            // add modifications that will be removed
            if (this.FlightSimulators.AllInstances.Any(fs => fs.WillRemoveModifications))
                {
                // This part runs whether or not anything is selected, so removals appear in the
                // overview even when nothing is updated.
                Paragraph removing = new Paragraph();
                overview.Blocks.Add(removing);
                removing.Inlines.Add("EditVoicepack modifications will be removed from these Flight Simulator installations:");

                // Each type with a removal gets an indented paragraph listing the folders
                // affected.
                foreach (PModFlightSimInfoCollection simType in this.FlightSimulators.AllInstancesByType.Where(fst => fst.Any(st => st.WillRemoveModifications)))
                    {
                    removing = new Paragraph();
                    overview.Blocks.Add(removing);
                    removing.Margin = new Thickness(10, 0, 0, 0);
                    removing.Inlines.Add(new Bold(new Run(simType.FlightSimulatorFullTitle)));
                    removing.Inlines.Add(new LineBreak());

                    foreach (PModFlightSimInfo instance in simType.Where(fs => fs.WillRemoveModifications))
                        {
                        Run run = new Run(instance.FlightSimulatorFolder);
                        run.Foreground = new SolidColorBrush(Colors.DarkGray);
                        removing.Inlines.Add(run);
                        removing.Inlines.Add(new LineBreak());
                        }
                    }
                }

            // False tells Overview to stop before adding the setting lines.
            return result;
            }

        /// <summary>
        /// Adds the three-paragraph warning only when a selected installation was loaded from Orbx;
        /// unselected ones do not trigger it.
        /// </summary>
        private void AddOrbxWarningToOverview(FlowDocument result)
            {
            if (this.FlightSimulators.AllInstances.Any(fs => fs.IsSelected && fs.LoadedFromOrbx))
                {
                Paragraph paragraph = new Paragraph();
                result.Blocks.Add(paragraph);

                paragraph.Inlines.Add(new Bold(new Run("WARNING:")));
                paragraph.Inlines.Add(new LineBreak());

                paragraph.Inlines.Add("EditVoicepack has detected the optional “enhanced ATC sound file” from ");
                paragraph.Inlines.Add(new Italic(new Bold(new Run("AI Traffic"))));
                paragraph.Inlines.Add(new Italic(new Run(" Australia and New Zealand ")));
                paragraph.Inlines.Add("by Orbx simulator systems. ");
                paragraph.Inlines.Add("Unfortunately, Orbx chose to distribute this file in a format that is not compatible with other add-ins modifying the ATC sound file.");

                paragraph = new Paragraph();
                result.Blocks.Add(paragraph);

                paragraph.Inlines.Add("The “enhanced ATC sound file” setting will be disabled. No other modifications will be made to your ");
                paragraph.Inlines.Add(new Italic(new Bold(new Run("AI Traffic"))));
                paragraph.Inlines.Add(new Italic(new Run(" Australia and New Zealand ")));
                paragraph.Inlines.Add("installation.");

                paragraph = new Paragraph();
                result.Blocks.Add(paragraph);

                paragraph.Inlines.Add("The “enhanced ATC sound file” can be re-enabled from the FTX Central control panel if you remove EditVoicepack.");
                }
            }

        /// <summary>
        /// Adds one paragraph. With both texts it shows "setting: value" with the value in bold;
        /// with no value it shows the setting alone, with no colon. Example: the pre-update save
        /// notice is passed with a null value and appears as plain text.
        /// </summary>
        private void AddSettingToOverview(FlowDocument overview, string setting, string value)
            {
            Paragraph paragraph = new Paragraph();
            overview.Blocks.Add(paragraph);

            if (!string.IsNullOrEmpty(setting))
                {
                // The colon is added only when a value follows it.
                paragraph.Inlines.Add(new Run(setting + (!string.IsNullOrEmpty(value) ? ": " : "")));
                }

            if (!string.IsNullOrEmpty(value))
                paragraph.Inlines.Add(new Bold(new Run(value)));
            }

        /// <summary>
        /// Groups every voice source of every voice set by its tempo text, sorted by that text.
        /// </summary>
        private void AddVoiceSpeedsToOverview(FlowDocument result)
            {
            // This query is deferred, so Count, First and the foreach below each enumerate it
            // again.
            var tempos = from voiceSet in this.VoiceSetsForSpeed
                         from voiceSource in voiceSet.VoiceSources
                         group new { voiceSet, voiceSource } by voiceSource.TempoText into g
                         orderby g.Key
                         select g;

            // Exactly one distinct tempo gives a single summary line. Zero tempos, when there are
            // no voice sources, take the other branch and leave only the heading.
            bool singleTempo = tempos.Count() == 1;

            if (singleTempo)
                {
                this.AddSettingToOverview(result, "Voice tempo", tempos.First().Key);
                }
            else
                {
                // Example: sources at two tempos give the heading and then two indented
                // paragraphs, each with the tempo in bold followed by its voices.
                Paragraph paragraph = new Paragraph();
                result.Blocks.Add(paragraph);
                paragraph.Inlines.Add("Voice speed:");

                foreach (var tempo in tempos)
                    {
                    paragraph = new Paragraph();
                    paragraph.Margin = new Thickness(10, 0, 0, 0);
                    result.Blocks.Add(paragraph);

                    paragraph.Inlines.Add(new Bold(new Run(tempo.Key)));

                    // Entries are sorted by the voice set's display string, cut to 50, and then by
                    // source display name.
                    var entries = from entry in tempo
                                  let voiceSourceTitle = entry.voiceSource.DisplayName
                                  select new { entry, voiceSourceTitle } into a
                                  let voiceTitle = a.entry.voiceSet.GetDisplayString(50)
                                  select new { a.entry, voiceTitle, a.voiceSourceTitle } into a
                                  orderby a.voiceTitle, a.voiceSourceTitle
                                  select new { a.voiceTitle, a.voiceSourceTitle };

                    foreach (var entry in entries)
                        {
                        paragraph.Inlines.Add(new LineBreak());
                        paragraph.Inlines.Add(new Run(entry.voiceTitle));
                        paragraph.Inlines.Add(new Run(" "));

                        // The grey source name is added only when there is more than one voice
                        // set.
                        if (this.VoiceSetsForSpeed.Count > 1)
                            {
                            Run run = new Run(entry.voiceSourceTitle);
                            run.Foreground = new SolidColorBrush(Colors.DarkGray);
                            paragraph.Inlines.Add(run);
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// Subscribed to both the collection's own property changes and its items' property
        /// changes, so it runs for a single selection change as well as for a change in the number
        /// of installations.
        /// </summary>
        private void FlightSimulatorsPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
            {
            // Only selection and count changes affect which installations need elevation, so only
            // these clear the cache.
            if (e.PropertyName == nameof(PModFlightSimInfo.IsSelected) || e.PropertyName == nameof(PModFlightSimInfoCollection.Count))
                {
                this.isUacElevationRequired = null;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUacElevationRequired)));
                }

            // Every change from the collections, relevant or not, rebuilds the overview.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Overview)));
            }

        /// <summary>
        /// Runs once from the constructor. It loads the storages, builds the model and collections,
        /// sets IsLoaded, and then tells bindings which properties are now available.
        /// </summary>
        private async Task Initialize()
            {
            try
                {
                IEnumerable<DataStorage> dataStorages = await this.loader.GetDataStorages();

                // Disposal may happen while the await is pending; returning here keeps a model
                // from being created and subscribed on a disposed instance.
                if (this.isDisposed)
                    {
                    return;
                    }

                // The model is created with UserOnly, while ApplySettings later saves with
                // DataOnly.
                this.model = new UpdateVoicepackSettings(dataStorages, UpdateVoicepackSettingsSaveType.UserOnly);
                this.model.PropertyChanged += new PropertyChangedEventHandler(this.ModelPropertiesChangedHandler);

                // First throws when the loader returns no storages; the catch then records that as
                // the load error.
                this.atcPhraseology = dataStorages.First().AtcPhraseology;

                // set up observable collections
                this.FlightSimulators = new PModFlightSimulators();
                // Both events go to the same handler, which clears the elevation cache and
                // rebuilds the overview.
                this.FlightSimulators.AllInstances.PropertyChanged += this.FlightSimulatorsPropertyChangedHandler;
                this.FlightSimulators.AllInstances.ListItemPropertyChanged += this.FlightSimulatorsPropertyChangedHandler;

                // The voice set collection gets a reference to this instance.
                this.VoiceSetsForSpeed = new PModUpdateVoicepackVoiceSetCollection(this.model.VoiceSets, this);

                // Warnings are computed before IsLoaded is set, so the first loaded view already
                // shows them.
                this.Update32bitSimulatorWarnings();

                // Set before the notifications below, so listeners reading IsLoading or Overview
                // see the loaded state.
                this.IsLoaded = true;

                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlightSimulators)));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoading)));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoaded)));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUacElevationRequired)));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChangeSettings)));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateAirlinesCfg)));
                }
            catch (Exception ex)
                {
                // The exception is kept instead of rethrown, since nothing awaits this task;
                // Overview shows its message.
                this.initializeException = ex;
                }
            finally
                {
                // Runs on success and failure alike, so the loading message is replaced by either
                // content or the error.
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Overview)));
                }
            }

        private void ModelPropertiesChangedHandler(object sender, PropertyChangedEventArgs e)
            {
            switch (e.PropertyName)
                {
                // Only these two model properties have pass-through properties here. Other model
                // changes are not forwarded. The cached elevation flag depends on UpdateAirlinesCfg.
                case nameof(UpdateVoicepackSettings.ChangeSettings):
                case nameof(UpdateVoicepackSettings.UpdateAirlinesCfg):
                    // The model's property name is forwarded unchanged, which works because this
                    // class has properties with the same names.
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
                    if (e.PropertyName == nameof(UpdateVoicepackSettings.UpdateAirlinesCfg))
                        {
                        this.isUacElevationRequired = null;
                        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUacElevationRequired)));
                        }
                    break;
                }
            }

        #endregion // private methods
        }
    }
