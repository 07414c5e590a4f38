/*
 * Runs the update step of the wizard: it waits for data loading to finish, saves every data
 * storage in the background, and writes the included third-party modification paths to a temp XML
 * file. It then starts a VoicepackUpdater and follows it through property-change notifications
 * until it completes or fails. PerformUpdate starts this chain without awaiting it, and
 * PerformUpdateAsync checks a shared cancellation token between steps. Once the updater exists,
 * cancelling is handed over to it, and window closing is put off until SetCompleted runs the
 * stored callback. flightSimInfosInCurrentUpdate and navigationRoot are set by PerformUpdateAsync
 * and read by the later save, post-save, completion and error paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.InstallerApi;
using System.Xml.Linq;
using System.Reflection;
using System.IO;
using System.Windows.Interop;
using System.Windows.Shell;

namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
    /// <summary>
    /// Interaction logic for UpdateVoicepackWizardPerformUpdatePage.xaml
    /// </summary>
    public partial class UpdateVoicepackWizardPerformUpdatePage : WizardPage
    {
        /// <summary>
        /// Cancelled by CancelWindowClosing. It ends the loading wait and skips the steps after the
        /// save in PerformUpdateAsync, but it does not stop a running updater, which has its own
        /// Cancel.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Null until PerformUpdatePostSave creates it. CancelWindowClosing treats a non-null
        /// updater as a sign that the update process has started.
        /// </summary>
        private VoicepackUpdater updater;
        /// <summary>
        /// Written by CancelWindowClosing and read by SetCompleted. It is set only when closing was
        /// put off, and it is invoked after the updater reports a cancelled completion.
        /// </summary>
        volatile Action callbackWhenWindowCanCloseAction;
        /// <summary>
        /// Stays null until loading has finished, so SetError falls back to an empty sequence when
        /// iterating it.
        /// </summary>
        List<PModFlightSimInfo> flightSimInfosInCurrentUpdate;
        /// <summary>
        /// Started just before updater.Execute and stopped in SetCompleted, where its elapsed
        /// seconds are recorded as the cancelled or completed update time.
        /// </summary>
        Stopwatch updaterApiStopwatch;
        PModNavigationRoot navigationRoot;

        public UpdateVoicepackWizardPerformUpdatePage()
        {
            this.InitializeComponent();
        }

        public string ProgressText
        {
            get
            {
                return this.progressTextBlock.Text;
            }
            set
            {
                this.progressTextBlock.Text = value;
            }
        }

        /// <summary>
        /// The setter maps 0–100 percent onto the taskbar's 0.0–1.0 range, so 45 becomes 0.45. It
        /// also takes the bar out of indeterminate mode so the value is shown.
        /// </summary>
        public int Progress
        {
            get
            {
                return (int)this.progressBar.Value;
            }
            set
            {
                var taskbar = Application.Current.MainWindow.TaskbarItemInfo;
                if (taskbar != null)
                {
                    taskbar.ProgressState = TaskbarItemProgressState.Normal;
                    taskbar.ProgressValue = value / 100.0d;
                }

                this.progressBar.Value = value;
                this.progressBar.IsIndeterminate = false;
            }
        }

        public bool AutoSaveOnUpdate { get; set; }

        /// <summary>
        /// Always requests cancellation of the pre-update steps. It returns true, which puts off
        /// closing, only when the updater exists and Next is still disabled, meaning neither
        /// SetCompleted nor SetError has run; the callback is then stored and the updater is
        /// cancelled. In every other case it returns false.
        /// </summary>
        public override bool CancelWindowClosing(Action callbackWhenWindowCanClose)
        {
            this.cancellationTokenSource.Cancel();

            if (this.updater != null && !this.NextButtonEnabled)
            {
                this.callbackWhenWindowCanCloseAction = callbackWhenWindowCanClose;
                this.updater.Cancel();

                return true;
            }
            else
            {
                return false;
            }
        }

        internal void PerformUpdate(PModUpdateVoicepackSettings settings, IEnumerable<PModFlightSimInfo> flightSimInfos, PModNavigationRoot navigationRoot)
        {
            // The returned task is not awaited. PerformUpdateAsync catches its own exceptions and
            // sends them to SetError, so failures show on the page instead of reaching the caller.
            this.PerformUpdateAsync(settings, flightSimInfos, navigationRoot);
        }

        private async Task PerformUpdateAsync(PModUpdateVoicepackSettings settings, IEnumerable<PModFlightSimInfo> flightSimInfos, PModNavigationRoot navigationRoot)
        {
            try
            {
                this.CancelButtonEnabled = true;

                // Turns the cancellation token into a task, so that it can race in Task.WhenAny
                // with the load and the one-second delay.
                var cancelTaskCompletionSource = new TaskCompletionSource<bool>();
                this.cancellationTokenSource.Token.Register(() => cancelTaskCompletionSource.TrySetCanceled());

                // Refreshes the load status text about once a second. When the delay wins, the
                // loop runs again; when loading finishes, the condition ends the loop. When
                // cancellation wins, the method returns without error or completion state.
                while (!settings.Loader.LoadFinished.IsCompleted)
                {
                    this.ProgressText = settings.Loader.NavigationRoot.LoadStatusText;

                    var completedTask = await Task.WhenAny(Task.Delay(1000), settings.Loader.LoadFinished, cancelTaskCompletionSource.Task);
                    if (cancelTaskCompletionSource.Task == completedTask)
                    {
                        return;
                    }
                }

                // ToList fixes the sequence, so PerformUpdatePostSave, SetError and SetCompleted
                // all see the same items.
                this.flightSimInfosInCurrentUpdate = flightSimInfos.ToList();
                this.navigationRoot = navigationRoot;

                this.ProgressText = @"Saving data...";

                settings.ApplySettings();

                settings.WriteToPageTelemetry();

                // we need to make sure the data files are saved so they can be updated
                // this can take a while, so we will do the save in the background
                var saveStopwatch = new Stopwatch();
                saveStopwatch.Start();

                // The token is not passed into the save, so a cancel during saving takes effect
                // only at the checks that follow it.
                await this.SaveEditVoicepackData(saveStopwatch);

                string thirdPartyModPathsFilePath = null;
                if (!this.cancellationTokenSource.IsCancellationRequested)
                {
                    thirdPartyModPathsFilePath = this.SaveThirdPartyModificationPaths(settings);
                }

                // The Cancel button is disabled before the updater starts. From then on, the
                // updater's IsCanceled and IsCancelAllowed notifications control it.
                if (!this.cancellationTokenSource.IsCancellationRequested)
                {
                    this.CancelButtonEnabled = false;
                    this.PerformUpdatePostSave(settings, thirdPartyModPathsFilePath);
                }
            }
            catch (Exception ex)
            {
                this.SetError(ex);
            }
        }

        /// <summary>
        /// Writes one DataStorage element per storage. Each lists the included third-party
        /// modifications that have a non-empty file path, removing duplicates without regard to
        /// case, so "C:\Mods\A.xml" and "c:\mods\a.xml" give one entry. The file has a fixed name
        /// in the temp folder and is overwritten on each run. It is registered with
        /// Telemetry.CollectFileInCaseOfError, and its path is passed to the updater.
        /// </summary>
        private string SaveThirdPartyModificationPaths(PModUpdateVoicepackSettings settings)
        {
            XNamespace ns = "http://www.voicepack-tools.example/EditVoicepack/ThirdPartyMods/1";

            var filepath = Path.Combine(Path.GetTempPath(), "EvpThirdPartyMods.xml");
            var document = new XDocument(
                new XElement(ns + "EvpThirdPartyMods",
                    new XAttribute("version", Assembly.GetExecutingAssembly().GetName().Version),
                    settings.Loader.GetDataStorages().Result.Select(ds => new XElement(ns + "DataStorage",
                        new XAttribute("gvpContentIdentifier", ds.GvpContentIdentifier),
                        (
                            from d in ds.ThirdPartyDevelopers
                            from p in d.Products
                            from tpm in p.Modifications
                            where tpm.IsIncluded && !string.IsNullOrEmpty(tpm.FilePath)
                            select tpm.FilePath
                        ).Distinct(StringComparer.InvariantCultureIgnoreCase).Select(p => new XElement(ns + "ThirdPartyMod", new XAttribute("path", p)))))
                )
            );

            document.Save(filepath);
            Telemetry.CollectFileInCaseOfError(filepath);

            return filepath;
        }

        /// <summary>
        /// Saves every data storage in parallel on thread-pool tasks, then awaits them in list
        /// order. An exception from any task is rethrown at its await and reaches the catch in
        /// PerformUpdateAsync. When AutoSaveOnUpdate is set, each storage is written twice: first
        /// without a backup, then with one.
        /// </summary>
        private async Task SaveEditVoicepackData(Stopwatch saveStopwatch)
        {
            var saveTasks = new List<Task>();
            foreach (var dataStorage in this.navigationRoot.DataStorages)
            {
                saveTasks.Add(Task.Run(() =>
                {
                    var mapper = new FileDataMapper();

                    if (this.AutoSaveOnUpdate)
                    {
                        mapper.Save(dataStorage.DataStorage, includeBackup: false, isLicensed: EditVoicepackLicense.Instance.IsLicensed); // ready for update options
                    }
                    mapper.Save(dataStorage.DataStorage, includeBackup: true, isLicensed: EditVoicepackLicense.Instance.IsLicensed); // prepare for upgrade
                }));
            }
            foreach (var saveTask in saveTasks)
            {
                await saveTask;
            }
            saveStopwatch.Stop();

            // Elapsed milliseconds are converted to seconds, so 2500 ms is recorded as 2.5.
            Telemetry.SetPageMetric("Update Save Time", saveStopwatch.ElapsedMilliseconds / 1000.0d);
            this.SetPageMetrics(this.navigationRoot);
        }

        /// <summary>
        /// Counts are computed on the calling thread. Dispatcher.Invoke then runs the telemetry
        /// writes and the missing-modification report on the page's dispatcher and blocks until
        /// they finish.
        /// </summary>
        private void SetPageMetrics(PModNavigationRoot navigationRoot)
        {
            var totalNumberOfModifications = navigationRoot.DataStorages.Sum(ds => ds.DataStorage.AllModifications.Count());
            var includedModifications = navigationRoot.DataStorages.Sum(ds => ds.DataStorage.GetAppliedModifications(false).Count());

            // Joining over the enum values visits storages grouped by content type and skips any
            // storage whose identifier is not a defined enum value. Distinct makes a modification
            // reached through several descendants count only once.
            var customModifications =
                (from gvpContentType in Enum.GetValues(typeof (GvpContentIdentifier)).Cast<GvpContentIdentifier>()
                from dataStorage in navigationRoot.DataStorages
                where dataStorage.GvpContentIdentifier == gvpContentType
                from desc in dataStorage.DataStorage.GetSpecialGroup(SpecialGroupType.AllCustomModificationsRoot).Descendents
                from mod in desc.Modifications
                select mod).Distinct().ToList();
            var totalNumberOfCustomModifications = customModifications.Count();
            var includedCustomModifications = customModifications.Count(m => m.IsIncluded);

            var thirdPartyDevelopers =
                from gvpContentIdentifier in Enum.GetValues(typeof (GvpContentIdentifier)).Cast<GvpContentIdentifier>()
                from dataStorage in navigationRoot.DataStorages
                where dataStorage.GvpContentIdentifier == gvpContentIdentifier
                from thirdPartyDeveloper in dataStorage.DataStorage.ThirdPartyDevelopers
                select thirdPartyDeveloper;
            // Developers and products are counted by lower-cased name, so "Studio" in one storage
            // and "studio" in another count as one. Modifications are de-duplicated by Distinct on
            // the objects instead.
            var numberOfThirdPartyDevelopers = thirdPartyDevelopers.Select(thirdPartyDev => thirdPartyDev.Name.ToLowerInvariant()).Distinct().Count();
            // thirdPartyDevelopers is a deferred query, so every use of it, including this one,
            // evaluates it again.
            var thirdPartyProducts = thirdPartyDevelopers.SelectMany(s => s.Products);
            var numberOfThirdPartyProducts = thirdPartyProducts.Select(p => p.Name.ToLowerInvariant()).Distinct().Count();

            var thirdPartyModifications =
                (from prod in thirdPartyProducts
                from mod in prod.Modifications
                select mod).Distinct().ToList();
            var numberOfThirdPartyModifications = thirdPartyModifications.Count();
            var includedThirdPartyModifications = thirdPartyModifications.Count(m => m.IsIncluded);

            this.Dispatcher.Invoke(new Action(() =>
            {
                Telemetry.SetPageMetric("Modifications", totalNumberOfModifications);
                Telemetry.SetPageMetric("Included Modifications", includedModifications);
                Telemetry.SetPageMetric("Custom Modifications", totalNumberOfCustomModifications);
                Telemetry.SetPageMetric("Included Custom Modifications", includedCustomModifications);
                Telemetry.SetPageMetric("3rd Party Modifications", numberOfThirdPartyModifications);
                Telemetry.SetPageMetric("Included 3rd Party Modifications", includedThirdPartyModifications);
                Telemetry.SetPageMetric("3rd Party Developers", numberOfThirdPartyDevelopers);
                Telemetry.SetPageMetric("3rd Party Products", numberOfThirdPartyProducts);

                MissingModificationsReporter.ReportMissing(
                    navigationRoot.DataStorages.Select(pmodDs => pmodDs.DataStorage));
            }));
        }

        private void PerformUpdatePostSave(PModUpdateVoicepackSettings settings, string thirdPartyModsPath)
        {
            try
            {
                this.ProgressText = @"Starting update process...";
                // Uses the first selected flight simulator, or the first in the list when none is
                // selected. On an empty list, First throws, and the catch shows the error through
                // SetError.
                var flightSimInfoToUse = this.flightSimInfosInCurrentUpdate.FirstOrDefault(fsi => fsi.IsSelected);
                if (flightSimInfoToUse == null)
                {
                    flightSimInfoToUse = this.flightSimInfosInCurrentUpdate.First();
                }

                this.updater = new VoicepackUpdater(flightSimInfoToUse.FlightSimulatorFolder);
                this.updater.SetTroubleshootFolder(SystemAccess.TroubleShootFolder);
                
                // Walks up the logical parents to the WizardWindow to get a native handle for the
                // updater. If no WizardWindow is found, IntPtr.Zero is passed.
                FrameworkElement fe = this.Parent as FrameworkElement;
                while (fe != null)
                {
                    if (fe is WizardWindow)
                    {
                        break;
                    }
                    fe = fe.Parent as FrameworkElement;
                }
                IntPtr hWndParent = IntPtr.Zero;
                if (fe != null)
                {
                    var windowInteropHelper = new WindowInteropHelper(fe as WizardWindow);
                    hWndParent = windowInteropHelper.Handle;
                }

                this.updaterApiStopwatch = new Stopwatch();
                this.updaterApiStopwatch.Start();
                // The updater was built from the single folder chosen above, but here it also
                // receives the folders of every selected flight simulator instance.
                this.updater.Execute(
                    hWndParent,
                    settings.UpdateAirlinesCfg,
                    0,
                    false,
                    settings.FlightSimulators.AllInstances.Where(fs => fs.IsSelected).Select(fs => fs.FlightSimulatorFolder),
                    isSilent: true,
                    isLicensed: EditVoicepackLicense.Instance.IsLicensed,
                    thirdPartyModsPath: thirdPartyModsPath);
                // From here on, progress, cancel availability, completion and errors reach the
                // page only through this handler.
                this.updater.PropertyChanged += this.UpdaterPropertyChangedHandler;
            }
            catch (Exception ex)
            {
                this.SetError(ex);
            }
        }

        /// <summary>
        /// Reads state directly from the updater rather than from the event arguments. Property
        /// names it does not list are ignored.
        /// </summary>
        private void UpdaterPropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "ProgressPercentage":
                    this.Progress = this.updater.ProgressPercentage;
                    break;
                case "ProgressText":
                    this.ProgressText = this.updater.ProgressText;
                    break;
                case "IsCanceled":
                case "IsCancelAllowed":
                    // Cancel stays enabled only while the updater allows cancelling and has not
                    // already been cancelled.
                    if (this.updater.IsCanceled || !this.updater.IsCancelAllowed)
                    {
                        this.CancelButtonEnabled = false;
                    }
                    else
                    {
                        this.CancelButtonEnabled = true;
                    }
                    break;
                case "IsCompleted":
                    if (this.updater.IsCompleted)
                    {
                        this.SetCompleted();
                    }
                    break;
                case "UpdateError":
                    if (this.updater.UpdateError != null)
                    {
                        this.SetError(this.updater.UpdateError);
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the error view and enables Next. Because Next is now enabled, a later
        /// CancelWindowClosing returns false and closing goes ahead at once. The null-conditional
        /// taskbar lookup and the empty fallback let this run even before loading has finished.
        /// </summary>
        private void SetError(Exception exception)
        {
            var taskbar = Application.Current?.MainWindow?.TaskbarItemInfo;
            if (taskbar != null)
            {
                taskbar.ProgressState = TaskbarItemProgressState.Error;
                taskbar.ProgressValue = 0.0d;
            }

            this.CancelButtonEnabled = false;
            this.NextButtonEnabled = true;
            this.progressBar.Visibility = System.Windows.Visibility.Hidden;
            this.progressIndicators.Visibility = Visibility.Collapsed;
            this.errorIndicators.Visibility = Visibility.Visible;
            this.exceptionControl.Exception = exception;

            foreach (var fsi in this.flightSimInfosInCurrentUpdate ?? Enumerable.Empty<PModFlightSimInfo>())
            {
                fsi.Updated();
            }
        }

        /// <summary>
        /// Runs for both normal and cancelled completion. The updater's IsCanceled decides which
        /// timing metric is recorded and whether the put-off close callback is invoked.
        /// </summary>
        private void SetCompleted()
        {
            this.updaterApiStopwatch.Stop();

            var taskbar = Application.Current.MainWindow.TaskbarItemInfo;
            if (taskbar != null)
            {
                taskbar.ProgressState = TaskbarItemProgressState.None;
                taskbar.ProgressValue = 0.0d;
            }

            this.CancelButtonEnabled = false;
            this.NextButtonEnabled = true;
            this.progressBar.Visibility = System.Windows.Visibility.Hidden;

            if (this.updater.IsCanceled)
            {
                Telemetry.SetPageMetric("Canceled Update Voicepack Time", this.updaterApiStopwatch.ElapsedMilliseconds / 1000.0d);

                // Cancelled as part of canceling the wizard
                if (this.callbackWhenWindowCanCloseAction != null)
                {
                    this.callbackWhenWindowCanCloseAction();
                }
            }
            else
            {
                Telemetry.SetPageMetric("Completed Update Voicepack Time", this.updaterApiStopwatch.ElapsedMilliseconds / 1000.0d);
            }

            // Notifies each flight simulator info, as SetError also does, then calls
            // UpdateGvpHandlerPath on every data storage in the navigation root.
            foreach (var fsi in this.flightSimInfosInCurrentUpdate)
            {
                fsi.Updated();
            }

            foreach(var ds in this.navigationRoot.DataStorages)
            {
                ds.DataStorage.UpdateGvpHandlerPath();
            }
        }
    }
}
