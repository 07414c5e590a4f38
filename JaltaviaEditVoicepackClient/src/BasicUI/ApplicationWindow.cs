/*
 * Runs the basic wizard-style main window. It shows an optional telemetry-consent page, then a
 * load page; showing that page starts a PModLoader, and once the loader's data storages are ready
 * the window moves to a license page, an evaluation-removal flow or the main menu. Main menu tiles
 * append pages and jump to them. The update flow builds a chain of pages that share one
 * PModUpdateVoicepackSettings, which is disposed when the main menu is shown again. GetNextPage
 * routes navigation by looking at the current page and its DataContext, and the advanced UI opens
 * as a separate window whose close flags decide whether to reload, update or exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Jaltavia.EditVoicepack.BackendData;
using Jaltavia.EditVoicepack.Client.Exceptions;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;
using Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;
using Jaltavia.EditVoicepack.InstallerApi;

namespace Jaltavia.EditVoicepack.Client.BasicUI
{
    /// <summary>
    /// Builds on WizardWindow's AddPage, SetPage, ClearFollowingPages and GetNextPage; pages are
    /// appended to the wizard and then navigated to.
    /// </summary>
    internal class ApplicationWindow : WizardWindow
    {
        /// <summary>
        /// Loader for the current load. Each visit to the load page cancels it and replaces it, and
        /// the update flows and the advanced UI read their data from it.
        /// </summary>
        private PModLoader currentLoader;
        private LoadPage loadPage;
        /// <summary>
        /// Created once, during the first load. While it is null, Cancel closes the window and the
        /// consent page does not lead to the main menu.
        /// </summary>
        private MainMenuPage mainMenuPage;
        /// <summary>
        /// Passed to every new PModLoader; the main menu toggles it, which triggers a reload.
        /// </summary>
        private bool isReviewEnabled = false;
        /// <summary>
        /// Set when the advanced UI closes needing both a reload and an update; CurrentPageChanged
        /// consumes it the next time the main menu is shown.
        /// </summary>
        private bool updateVoicepackWhenLoadingMainMenu = false;

        private readonly CancellationTokenSource applicationExitCancellationToken = new CancellationTokenSource();
        /// <summary>
        /// Created anew for each update-voicepack run; its Resync is called when Next is pressed on
        /// the installations page.
        /// </summary>
        private UpdateVoicepackWizard.VoicepackSetPageCreator voicepackSetPageCreator;
        /// <summary>
        /// Objects owned by the current update or eval-removal flow. They are disposed and cleared
        /// when the main menu becomes the current page, or when building the update flow fails.
        /// </summary>
        private readonly List<IDisposable> disposableWhenSelectingMenuPage = new List<IDisposable>();
        /// <summary>
        /// Static and incremented with Interlocked, so resync log names stay distinct even when two
        /// logs arrive within the same second.
        /// </summary>
        private static int resyncLogCount = 0;

        /// <summary>
        /// Registers the UI synchronization context and the resync-log handler, then adds the
        /// consent page (only when no telemetry level has been chosen) followed by the load page.
        /// </summary>
        public ApplicationWindow()
            : base(null)
        {
            Console.WriteLine("In ApplicationWindow constructor.");
            Telemetry.TrackEvent("Application Start");

            TaskbarItemInfo = new TaskbarItemInfo();
            // Captures the constructing thread's context so DataStorage can post work back to it.
            DataStorage.SynchronizationContext = SynchronizationContext.Current;
            ApplicationWindow.CurrentTopLevelWindow = this;

            FlightSimMonitor.ResyncLogAvailable += HandleFlightSimMonitorResyncLogAvailable;

            // Unknown means no choice has been made yet, so the consent page comes first; its Back
            // is disabled because nothing precedes it.
            if (ApplicationInsightsTelemetry.Level == TelemetryLevel.Unknown)
            {
                ApplicationInsightsSettingsPage firstPage = new ApplicationInsightsSettingsPage();
                firstPage.Title = "Welcome to EditVoicepack";
                firstPage.Description = "Please take a moment to consider if you would like to help improving EditVoicepack by allowing usage information to be collected.";
                firstPage.BackButtonEnabled = false;
                firstPage.DataContext = new PModApplicationInsightsSettings();
                AddPage(firstPage);
            }

            loadPage = new LoadPage();
            AddPage(loadPage);

            Closed += (sender, args) => applicationExitCancellationToken.Cancel();

            Title = "EditVoicepack XL";
            ShowInTaskbar = true;
            Width = 760;
            Height = 540;

            // Loads the window icon from application resources and uses its first frame.
            BitmapDecoder bmpDec = new IconBitmapDecoder(new Uri("pack://application:,,/Resources/EditVoicepackIconXP.ico", System.UriKind.RelativeOrAbsolute), BitmapCreateOptions.None, BitmapCacheOption.Default);
            Icon = bmpDec.Frames[0];

            // Cancel normally returns to the main menu, but the current page gets a chance to
            // intercept first.
            CancelButton.Click += (sender, args) =>
                                  {
                                      using (Telemetry.CreateCommandContext("Cancel", "Button"))
                                      {
                                          // On the first-run consent page and during the first load
                                          // no main menu exists yet, so Cancel closes the application.
                                          if (this.CurrentPage is ApplicationInsightsSettingsPage && ApplicationInsightsTelemetry.Level == TelemetryLevel.Unknown || this.mainMenuPage == null)
                                          {
                                              Close();
                                          }
                                          else if (!CurrentPage.CancelWindowClosing(() => SetPage(GetPage<MainMenuPage>(), true)))
                                          {
                                              SetPage(GetPage<MainMenuPage>(), true);
                                          }
                                      }
                                  }
            ;
            Activated += (s, e) => Console.WriteLine("ApplicationWindow Activated");
            Deactivated += (s, e) => Console.WriteLine("ApplicationWindow Deactivated");
            Loaded += (s, e) => Console.WriteLine("ApplicationWindow Loaded");
            Closed += (s, e) => Console.WriteLine("ApplicationWindow Closed");
            Console.WriteLine("ApplicationWindow constructor exited without errors.");
        }

        /// <summary>
        /// The file name combines a UTC timestamp in seconds with a process-wide counter; for
        /// example, the third log gets the suffix _3.
        /// </summary>
        private void HandleFlightSimMonitorResyncLogAvailable(object sender, FlightSimMonitorResyncLogEventArgs e)
        {
            string fileName = String.Format("ResyncLog_{0}_{1}.txt", DateTime.UtcNow.ToString("yyyyMMddHHmmss"), Interlocked.Increment(ref resyncLogCount));
            TroubleshootDataCollector.CollectContent(fileName, e.Log);
        }

        /// <summary>
        /// The window that dialogs are shown over. It points to the advanced UI window while that
        /// window is open and returns to this window when it closes.
        /// </summary>
        public static Window CurrentTopLevelWindow { get; private set; }

        /// <summary>
        /// Static entry point for showing an exception over whichever top-level window is current.
        /// </summary>
        internal static void OnException(Exception e)
        {
            ExceptionDialog.Show(CurrentTopLevelWindow, e);
        }

        protected override void CurrentPageChanged()
        {
            base.CurrentPageChanged();

            // Returning to the main menu ends any open update flow. Its settings are therefore
            // disposed before a pending update starts a new flow.
            if (CurrentPage == mainMenuPage)
            {
                foreach (var disposable in this.disposableWhenSelectingMenuPage)
                {
                    disposable.Dispose();
                }
                this.disposableWhenSelectingMenuPage.Clear();

                // The flag is cleared first so the update starts only once; ExecuteUpdateVoicepack
                // then registers its new settings in the list that was just cleared.
                if (this.updateVoicepackWhenLoadingMainMenu)
                {
                    updateVoicepackWhenLoadingMainMenu = false;
                    ExecuteUpdateVoicepack();
                }
            }

            // A page bound to update settings refreshes its overview every time it is shown, so
            // changes made on other pages appear.
            var updateVoicepackSettings = CurrentPage.DataContext as PModUpdateVoicepackSettings;
            if (updateVoicepackSettings != null)
            {
                updateVoicepackSettings.RefreshOverview();
            }

            if (CurrentPage == loadPage)
            {
                // ApplicationIdle priority lets the load page render before the loading work
                // begins.
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)OnLoadPageDisplayed, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Runs each time the load page is shown. It replaces the loader, builds the main menu (and
        /// a license page if unlicensed) only once, keeps the load page visible for a minimum time,
        /// waits for the data, then navigates. Because the method is async void, failures are
        /// handled here: a missing simulator lets the user pick a folder and restarts the method,
        /// and any other error shows a dialog and closes the window.
        /// </summary>
        private async void OnLoadPageDisplayed()
        {
            try
            {
                DateTime loadStart = DateTime.UtcNow;

                // A license key configuration error is reported, but loading continues.
                if (EditVoicepackLicense.ConfiguredLicenseKeyError != null)
                {
                    ExceptionDialog.Show(this, EditVoicepackLicense.ConfiguredLicenseKeyError);
                }

                this.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;

                // Only one loader is current. The old loader is cancelled and awaited before its
                // replacement is made, and OnLoadError only telemetry-logs errors from loaders
                // that are no longer current.
                if (this.currentLoader != null)
                {
                    await this.currentLoader.Cancel();
                    currentLoader = null;
                }

                currentLoader = new PModLoader(isReviewEnabled);
                currentLoader.LoadError += OnLoadError;
                if (mainMenuPage == null)
                {
                    // This start-screen license page is the one DisplayMainMenuOrRemoveEval later
                    // finds with TryGetPage.
                    if (!EditVoicepackLicense.Instance.IsLicensed)
                    {
                        var licensePage = new LicensePage(true, await currentLoader.GetIsEvalApplied());
                        licensePage.DataContext = EditVoicepackLicense.Instance;
                        AddPage(licensePage);
                    }

                    mainMenuPage = new MainMenuPage();
                    mainMenuPage.UpdateVoicepackButton.Click += this.UpdateVoicepackButtonOnClick;
                    mainMenuPage.SwitchToAdvancedUIButton.Click += this.SwitchToAdvancedUIButtonOnClick;
                    mainMenuPage.LicenseHyperlink.Click += this.LicenseButtonOnClick;
                    mainMenuPage.SupportButton.Click += this.SupportButtonClicked;
                    mainMenuPage.SettingsButton.Click += this.SettingsButtonClicked;
                    this.AddPage(mainMenuPage);

                    mainMenuPage.IsReviewEnabledChanged += this.MainMenuPageOnIsReviewEnabledChanged;
                }

                // Keeps the load page up for at least 1.7 s from loadStart. If setup took 0.5 s,
                // it waits another 1.2 s; if setup took longer than 1.7 s, there is no wait. The
                // clamp caps the wait at 1.7 s if elapsed comes out negative.
                var minDisplayTime = TimeSpan.FromSeconds(1.7);
                TimeSpan elapsed = DateTime.UtcNow - loadStart;
                TimeSpan towait = minDisplayTime - elapsed;
                if (towait > minDisplayTime)
                {
                    towait = minDisplayTime;
                }

                if (towait > TimeSpan.Zero)
                {
                    await Task.Delay(towait);
                }

                // Navigation waits for the loader's data storages; a failure here is caught by the
                // handlers below.
                await currentLoader.DataStoragesLoaded;

                await Task.Delay(200);

                // DisplayMainMenuOrRemoveEval chooses between the eval-removal pages, the start
                // license page and the main menu.
                this.DisplayMainMenuOrRemoveEval(true, await currentLoader.GetIsEvalApplied());
                this.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;

                // ConfigureAwait(true) resumes on the UI thread before the counts are updated.
                AboutEditVoicepack.Instance.UpdateModificationCounts(await currentLoader.GetTotalNumberOfModifications().ConfigureAwait(true));
            }
            catch (FlightSimulatorNotFoundException ex)
            {
                FlightSimulatorNotFoundDialog notFoundDialog = new FlightSimulatorNotFoundDialog();
                notFoundDialog.Owner = this;
                notFoundDialog.Exception = ex;

                var result = notFoundDialog.ShowDialog();
                if (result == true)
                {
                    FlightSimInfo.SetFallbackFlightSimulatorInstallation(notFoundDialog.FlightSimInfo.FlightSimulatorFolder);
                    // Retries from the top with the chosen folder. The call is not awaited, so
                    // this invocation ends while the retry runs separately.
                    OnLoadPageDisplayed();
                }
                else
                {
                    // Declining the dialog ends the application.
                    Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionDialog.Show(this, ex);
                this.Close();
            }
        }

        /// <summary>
        /// If called off the UI thread, it re-posts itself to the application window's dispatcher
        /// and returns. An error from the current loader is fatal: it is shown, the advanced UI
        /// window is closed if it is on top, and this window closes. Errors from replaced loaders
        /// only go to telemetry.
        /// </summary>
        private void OnLoadError(PModLoader sender, Exception ex)
        {
            if (!App.AppWindow.Dispatcher.CheckAccess())
            {
                App.AppWindow.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => OnLoadError(sender, ex)));
            }
            else
            {
                if (sender == this.currentLoader)
                {
                    ExceptionDialog.Show(CurrentTopLevelWindow, ex);
                    if (CurrentTopLevelWindow != this)
                    {
                        CurrentTopLevelWindow.Close();
                    }
                    this.Close();
                }
                else
                {
                    Telemetry.TrackException(ex);
                }
            }
        }

        /// <summary>
        /// Decides where to go after loading. If licensed but evaluation content is still applied,
        /// it appends a summary page and a perform-update page that share new settings registered
        /// for disposal. Otherwise it returns the start license page on the first call in the
        /// process, or the main menu after that. With setThePage false it only returns the page,
        /// which is how GetNextPage uses it.
        /// </summary>
        private WizardPage DisplayMainMenuOrRemoveEval(bool setThePage, bool isEvalApplied)
        {
            if(EditVoicepackLicense.Instance.IsLicensed & isEvalApplied)
            {
                PModUpdateVoicepackSettings updateVoicepackSettings = new PModUpdateVoicepackSettings(this.currentLoader);
                this.disposableWhenSelectingMenuPage.Add(updateVoicepackSettings);

                // These are the same summary and perform pages the regular update flow uses,
                // reworded for applying a license.
                UpdateVoicepackWizardSummaryPage summaryPage = new UpdateVoicepackWizardSummaryPage(updateVoicepackSettings);
                summaryPage.NextButtonText = "Update";
                summaryPage.Description = "Removes the EditVoicepack evaluation phrases from your flight simulator.";
                summaryPage.Title = "Apply license";

                AddPage(summaryPage);
                UpdateVoicepackWizardPerformUpdatePage updatePage = new UpdateVoicepackWizardPerformUpdatePage();
                updatePage.BackButtonEnabled = false;
                updatePage.NextButtonEnabled = false;
                updatePage.DataContext = updateVoicepackSettings;
                updatePage.NextButtonText = "Done";
                updatePage.AutoSaveOnUpdate = true;
                AddPage(updatePage);

                if (setThePage)
                {
                    SetPage(summaryPage, false);
                }

                return summaryPage;
            }
            else
            {
                // The static flag limits the license page to the first pass through this branch in
                // the process. TryGetPage yields nothing here unless the first load added the
                // page, in which case the main menu is used.
                WizardPage firstPage = null;
                if (!ApplicationWindow.licensePageAlreadyShownOnStart)
                {
                    firstPage = TryGetPage<LicensePage>();
                    ApplicationWindow.licensePageAlreadyShownOnStart = true;
                }
                
                if (setThePage)
                {
                    SetPage(firstPage ?? mainMenuPage, true);
                }

                return firstPage ?? mainMenuPage;
            }
        }

        /// <summary>
        /// Static, so it persists across reloads within the same process.
        /// </summary>
        private static bool licensePageAlreadyShownOnStart;

        /// <summary>
        /// A changed review mode switches the data mapper and reloads through the load page, which
        /// creates a loader with the new flag. An unchanged value does nothing.
        /// </summary>
        private void MainMenuPageOnIsReviewEnabledChanged()
        {
            if (this.isReviewEnabled != this.mainMenuPage.IsReviewEnabled)
            {
                this.isReviewEnabled = this.mainMenuPage.IsReviewEnabled;
                FileDataMapper.SetReviewMode(this.isReviewEnabled);
                SetPage(this.loadPage, true);
            }
        }

        /// <summary>
        /// Like the other tile handlers, it calls ClearFollowingPages before appending a freshly
        /// created page and navigating to it.
        /// </summary>
        private void SupportButtonClicked(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            using (Telemetry.CreateCommandContext("Show Support", "Main Menu Tile"))
            {
                try
                {
                    ClearFollowingPages();

                    var supportPage = new SupportPage();
                    AddPage(supportPage);

                    SetPage(supportPage, true);
                }
                catch (Exception ex)
                {
                    ExceptionDialog.Show(this, ex);
                }
            }
        }

        private void SettingsButtonClicked(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            using (Telemetry.CreateCommandContext("Show Settings", "Main Menu Tile"))
            {
                try
                {
                    ClearFollowingPages();

                    // Same consent page as on first run. GetNextPage applies the choice on Next
                    // and returns to the main menu.
                    var settingsPage = new ApplicationInsightsSettingsPage();
                    settingsPage.DataContext = new PModApplicationInsightsSettings();
                    AddPage(settingsPage);
                    SetPage(settingsPage, true);
                }
                catch (Exception ex)
                {
                    ExceptionDialog.Show(this, ex);
                }
            }
        }

        /// <summary>
        /// async void, so the await on the eval status sits inside the try and its failures reach
        /// the dialog.
        /// </summary>
        private async void LicenseButtonOnClick(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            using (Telemetry.CreateCommandContext("Open License", "Main Menu Tile"))
            {
                try
                {
                    ClearFollowingPages();

                    // Passing false marks the page as opened from the menu. Its Next is then bound
                    // to IsLicensed, and GetNextPage routes it through
                    // DisplayMainMenuOrRemoveEval.
                    var licensePage = new LicensePage(false, await this.currentLoader.GetIsEvalApplied());
                    licensePage.DataContext = EditVoicepackLicense.Instance;
                    AddPage(licensePage);

                    SetPage(licensePage, true);
                }
                catch (Exception ex)
                {
                    ExceptionDialog.Show(this, ex);
                }
            }
        }

        /// <summary>
        /// Opens the advanced UI on the same navigation data and hides this window. The Closed
        /// handler restores this window and uses the close flags to decide what happens next.
        /// </summary>
        private void SwitchToAdvancedUIButtonOnClick(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            using (Telemetry.CreateCommandContext("Open Advanced UI", "Main Menu Tile"))
            {
                try
                {
                    MainForm mainWindow = new MainForm();
                    mainWindow.DataContext = this.currentLoader.NavigationRoot;

                    mainWindow.Show();
                    ApplicationWindow.CurrentTopLevelWindow = mainWindow;

                    Telemetry.PushPageContext();

                    DateTime start = DateTime.UtcNow;

                    mainWindow.Closed += (o, args) =>
                                         {
                                             // When the application is terminating the page view
                                             // gets no parent; otherwise it is recorded as
                                             // returning to the main menu.
                                             var parent = mainWindow.TerminateEditVoicepackOnClose ? null : typeof(MainMenuPage);
                                             Telemetry.TrackPageView(typeof(MainForm), typeof(MainMenuPage), parent, DateTime.UtcNow - start);

                                             CurrentTopLevelWindow = this;
                                             if (mainWindow.TerminateEditVoicepackOnClose)
                                             {
                                                 this.Close();
                                             }
                                             else
                                             {
                                                 // A reload takes priority. The update is deferred
                                                 // until the main menu appears again after loading;
                                                 // without a reload, it starts immediately.
                                                 if (mainWindow.RequireReloadAfterClose)
                                                 {
                                                     SetPage(this.loadPage, true);
                                                     this.updateVoicepackWhenLoadingMainMenu = mainWindow.UpdateVoicepackOnClose;
                                                 }
                                                 else if (mainWindow.UpdateVoicepackOnClose)
                                                 {
                                                     this.ExecuteUpdateVoicepack();
                                                 }

                                                 this.Show();
                                             }
                                         };
                    // The window is hidden only after the advanced UI is shown and its Closed
                    // handler is attached.
                    this.Hide();
                }
                catch (Exception ex)
                {
                    ExceptionDialog.Show(this, ex);
                }
            }
        }

        /// <summary>
        /// Entry point for returning to the main menu; errors are shown in a dialog rather than
        /// propagated.
        /// </summary>
        public void MoveToMainMenu()
        {
            try
            {
                SetPage(GetPage<MainMenuPage>(), true);
            }
            catch (Exception e)
            {
                ExceptionDialog.Show(this, e);
            }
        }

        private void UpdateVoicepackButtonOnClick(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            using (Telemetry.CreateCommandContext("Update Voicepack", "Main Menu Tile"))
            {
                ExecuteUpdateVoicepack();
            }
        }

        /// <summary>
        /// Builds the update wizard: a start page, an installations page, a
        /// VoicepackSetPageCreator, a summary page and a perform page, all bound to one new
        /// settings object owned by disposableWhenSelectingMenuPage. If building fails, the error
        /// is shown and everything registered so far is disposed.
        /// </summary>
        private void ExecuteUpdateVoicepack()
        {
            try
            {
                this.ClearFollowingPages();

                var updateVoicepackSettings = new PModUpdateVoicepackSettings(this.currentLoader);
                this.disposableWhenSelectingMenuPage.Add(updateVoicepackSettings);

                UpdateVoicepackWizardStartPage startPage = new UpdateVoicepackWizardStartPage();
                startPage.IsStartPage = false;
                startPage.DataContext = updateVoicepackSettings;
                startPage.BackButtonEnabled = true;
                this.AddPage(startPage);

                var installationsPage = new UpdateVoicepackInstallationsPage();
                installationsPage.DataContext = updateVoicepackSettings;
                this.AddPage(installationsPage);

                this.voicepackSetPageCreator = new VoicepackSetPageCreator(this, updateVoicepackSettings);

                UpdateVoicepackWizardSummaryPage summaryPage = new UpdateVoicepackWizardSummaryPage(updateVoicepackSettings);
                summaryPage.NextButtonText = "Update";
                summaryPage.Description = "Review the settings before continuing with the update.";
                summaryPage.Title = "Confirm Settings";
                this.AddPage(summaryPage);

                UpdateVoicepackWizardPerformUpdatePage updatePage = new UpdateVoicepackWizardPerformUpdatePage();
                updatePage.BackButtonEnabled = false;
                updatePage.NextButtonEnabled = false;
                updatePage.DataContext = updateVoicepackSettings;
                updatePage.NextButtonText = "Done";
                updatePage.AutoSaveOnUpdate = true;
                this.AddPage(updatePage);

                this.SetPage(startPage, false);
            }
            catch (Exception ex)
            {
                ExceptionDialog.Show(this, ex);
                foreach (var disposable in this.disposableWhenSelectingMenuPage)
                {
                    disposable.Dispose();
                }
                this.disposableWhenSelectingMenuPage.Clear();
            }
        }

        /// <summary>
        /// Each check can overwrite nextPage, so later checks win, in this order: update routing,
        /// consent apply, menu-opened license page, support page. If none matched, the base
        /// navigation applies.
        /// </summary>
        protected override WizardPage GetNextPage(WizardPage currentPage)
        {
            WizardPage nextPage = null;
            var updateVoicepackSettings = currentPage.DataContext as PModUpdateVoicepackSettings;
            if (updateVoicepackSettings != null)
            {
                nextPage = this.UpdateVoicepackGetNextPage(updateVoicepackSettings);
            }

            var applicationInsightsSettings = currentPage.DataContext as PModApplicationInsightsSettings;
            if (applicationInsightsSettings != null)
            {
                // Next on a consent page saves the choice. It leads to the main menu only once
                // that page exists; on first run the base navigation decides instead.
                applicationInsightsSettings.Apply();
                if (mainMenuPage != null)
                {
                    nextPage = GetPage<MainMenuPage>();
                }
            }

            var licensePage = CurrentPage as LicensePage;
            if (licensePage != null && licensePage.IsOpenedFromStartScreen == false)
            {
                // The eval status is used only if its task has already finished, otherwise false
                // is assumed, so this synchronous method never waits on it.
                nextPage = DisplayMainMenuOrRemoveEval(false,currentLoader.GetIsEvalApplied().IsCompleted ? currentLoader.GetIsEvalApplied().Result : false);
            }

            if (CurrentPage is SupportPage)
            {
                nextPage = GetPage<MainMenuPage>();
            }

            return nextPage ?? base.GetNextPage(currentPage);
        }

        /// <summary>
        /// From the perform page, Next goes to the load page if the simulator data must be
        /// reloaded, otherwise to the main menu. From other update pages it takes the base next
        /// page, except that the start page jumps straight to the perform page when ChangeSettings
        /// is false. Whenever the target is the perform page, the update is started before
        /// navigating.
        /// </summary>
        private WizardPage UpdateVoicepackGetNextPage(PModUpdateVoicepackSettings settings)
        {
            if (CurrentPage is UpdateVoicepackWizardPerformUpdatePage)
            {
                if (FlightSimInfo.IsReloadRequired)
                {
                    return GetPage<LoadPage>();
                }
                else
                    return GetPage<MainMenuPage>();
            }
            else
            {
                if (CurrentPage is UpdateVoicepackInstallationsPage)
                {
                    // Resync runs before the next page is computed.
                    this.voicepackSetPageCreator.Resync();
                }

                var page = base.GetNextPage(CurrentPage);

                if (CurrentPage is UpdateVoicepackWizardStartPage && !settings.ChangeSettings)
                {
                    page = GetPage<UpdateVoicepackWizardPerformUpdatePage>();
                }

                var performUpdatePage = page as UpdateVoicepackWizardPerformUpdatePage;
                if (performUpdatePage != null)
                {
                    // Every simulator instance is wrapped as a PModFlightSimInfo for the update.
                    performUpdatePage.PerformUpdate(settings,
                                                    FlightSimInfo.GetFlightSimulatorInstances().
                                                        Select(fsi => new PModFlightSimInfo(fsi)),
                                                    this.currentLoader.NavigationRoot);
                }

                return page;
            }
        }
    }
}
