/*
 * Main editing window: a navigation tree on one side and a work area whose control changes with
 * the displayed node. The work area shows a modification view, a missing-modification view, or the
 * default list of child items. Status bar text combines a status set by the window itself with a
 * load status that can be written from a background thread, and every update is posted to the
 * dispatcher. Undo, redo, save, import and export commands are routed here. Saving runs on a
 * thread-pool thread and reports back through the dispatcher. The closing handler may cancel a
 * close to save first and then close again, and the public flags record how the window closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Jaltavia.EditVoicepack.Client.BasicUI;
using Jaltavia.EditVoicepack.Client.Controls;
using Jaltavia.EditVoicepack.Client.Extensions;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using Microsoft.Win32;
using System.ComponentModel;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;

namespace Jaltavia.EditVoicepack.Client
{
    public partial class MainForm : Window
    {
        /// <summary>
        /// Shared by all instances and built lazily by UacIcon on first read.
        /// </summary>
        private static ImageSource uacIcon;

        /// <summary>
        /// Created the first time a modification is displayed and reused for every later one; only
        /// its DataContext changes.
        /// </summary>
        private ModificationView modificationView;
        private MissingModificationView missingModificationView;

        // MainWindow and the status bar updates from the background thread, so this field is updated a few times on that thread
        private volatile string currentLoadStatusText;

        /// <summary>
        /// Takes precedence over currentLoadStatusText in RefreshStatusText; null or empty lets the
        /// load status show through.
        /// </summary>
        private string currentStatusText;
        /// <summary>
        /// The control currently in MainControlPanel. It is null until the first node change, and
        /// DisplayedNodeChanged then treats it as DefaultNodeList.
        /// </summary>
        private Control controlToRemoveFromWorkArea;

        public static readonly RoutedUICommand UpdateVoicepackCommand = new RoutedUICommand("Update Voicepack...", "UpdateVoicepack", typeof(MainForm));
        public static readonly RoutedUICommand RestoreVoicepackCommand = new RoutedUICommand("Restore Voicepack...", "RestoreVoicepack", typeof(MainForm));

        public static readonly RoutedUICommand AboutCommand = new RoutedUICommand("About EditVoicepack", "About", typeof(MainForm));
        public static readonly RoutedUICommand ExitCommand = new RoutedUICommand("Exit", "Exit", typeof(MainForm));
        public static readonly RoutedUICommand ReturnToBasicUICommand = new RoutedUICommand("Basic UI", "ReturnToBasicUI", typeof(MainForm));
        
        public static readonly RoutedUICommand NewModificationCommand = new RoutedUICommand("New Modification", "NewModification", typeof(MainForm));
        public static readonly RoutedUICommand NewGroupCommand = new RoutedUICommand("New Group", "NewGroup", typeof(MainForm));

        public static readonly RoutedUICommand ImportModificationCommand = new RoutedUICommand("Import Modification...", "ImportModification", typeof(MainForm));
        public static readonly RoutedUICommand ExportModificationCommand = new RoutedUICommand("Export Modification...", "ExportModification", typeof(MainForm));

        public static readonly RoutedUICommand UploadModificationCommand = new RoutedUICommand("Upload Modification...", "UploadModification", typeof(MainForm));

        public static readonly RoutedUICommand ExportCsvCommand = new RoutedUICommand("Export to CSV...", "ExportCSV", typeof(MainForm));

        /// <summary>
        /// Adds Ctrl shortcuts to five commands; the other commands get no gesture here.
        /// </summary>
        static MainForm()
        {
            UpdateVoicepackCommand.InputGestures.Add(new KeyGesture(Key.U, ModifierKeys.Control));
            NewModificationCommand.InputGestures.Add(new KeyGesture(Key.N, ModifierKeys.Control));
            ImportModificationCommand.InputGestures.Add(new KeyGesture(Key.I, ModifierKeys.Control));
            ExportModificationCommand.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
            UploadModificationCommand.InputGestures.Add(new KeyGesture(Key.L, ModifierKeys.Control));
        }

        /// <summary>
        /// Set by the constructor and cleared on Closed, so it is null once the window has closed.
        /// </summary>
        internal static MainForm Instance { get; private set; }

        public MainForm()
        {
            Instance = this;

            UndoBuffer = new UndoBuffer();

            InitializeComponent();

            // The tree's selection and the list's double-click both raise this one routed event.
            AddHandler(NavigatorView.DisplayedNodeChangedEvent, new RoutedPropertyChangedEventHandler<PModMyItem>(DisplayedNodeChanged));

            // The three DataContextChanged handlers run in subscription order each time a new
            // navigation root is assigned.
            DataContextChanged += (sender, args) =>
            {
                DefaultNodeList.DisplayedItems = NavigationRoot.Items;
            };

            DataContextChanged += (sender, args) =>
            {
                if (NavigationRoot != null)
                {
                    // A handler is added to each root that is ever assigned.
                    // OnNavigationRootPropertyChangedForLoadStatus detaches a replaced root the
                    // next time that root raises an event.
                    NavigationRoot.PropertyChanged += OnNavigationRootPropertyChangedForLoadStatus;
                }
            };

            DataContextChanged += (sender, args) =>
            {
                if (NavigationRoot != null)
                {
                    // Seeds the load status from the new root so the status bar does not wait for
                    // that root's next change notification.
                    currentLoadStatusText = NavigationRoot.LoadStatusText;
                    RefreshStatusText();
                }
            };

            // Added on Loaded, once outerPanel is part of the visual tree.
            Loaded += (sender, args) => OverlayAdorner<RunningFlightSimulatorDetected>.Overlay(outerPanel, new RunningFlightSimulatorDetected(this));

            // Unsubscribed in Closed so the shared monitor does not keep calling into a closed
            // window.
            FlightSimMonitor.Instance.PropertyChanged += FlightSimMonitorPropertyChangedEventHandler;
            Loaded += (sender, args) =>
            {
                // An error set before this window subscribed raises no change event here, so it is
                // checked once on load; later errors arrive through
                // FlightSimMonitorPropertyChangedEventHandler.
                if (FlightSimMonitor.Instance.Error != null)
                {
                    ExceptionDialog.Show(this, new Exception("Unable to scan your flight simulators for missing modifications", FlightSimMonitor.Instance.Error));
                }
            };

            Closed += (sender, args) =>
            {
                Instance = null;
                FlightSimMonitor.Instance.PropertyChanged -= FlightSimMonitorPropertyChangedEventHandler;
            };

            (NavigationSearchView.ToolTip as FrameworkElement).DataContext
             = new PModToolTipContentWithHints("Filter the navigation tree below.",
                                               "Groups containing items matching the search will remain visible, even if the group itself does not match the search.");
        }

        /// <summary>
        /// Can be read from any thread. Off the UI thread it calls itself through
        /// Dispatcher.Invoke, blocking the caller until the UI thread has read DataContext. The
        /// save worker relies on this.
        /// </summary>
        private PModNavigationRoot NavigationRoot
        {
            get
            {
                if (!Dispatcher.CheckAccess())
                    return (PModNavigationRoot)Dispatcher.Invoke(
                        new Func<object>(() => NavigationRoot), DispatcherPriority.Normal);

                return (PModNavigationRoot) DataContext;
            }
        }

        internal static ImageSource UacIcon
        {
            get
            {
                if (uacIcon == null)
                {
                    // Major version 6 and above have the stock shield icon; older systems get an
                    // empty DrawingImage. Freezing makes the shared image read-only and usable
                    // across threads.
                    if (Environment.OSVersion.Version.Major >= 6)
                    {
                        uacIcon = new StockIcon
                        {
                            Identifier = StockIconIdentifier.Shield,
                            Small = false
                        }.Bitmap;
                    }
                    else
                    {
                        uacIcon = new DrawingImage();
                    }

                    if (uacIcon.CanFreeze && !uacIcon.IsFrozen) uacIcon.Freeze();
                }
                return uacIcon;
            }
        }

        /// <summary>
        /// Set by Exit; WindowClosingHandler clears it when a close is cancelled.
        /// </summary>
        public bool TerminateEditVoicepackOnClose { get; set; }
        public bool UpdateVoicepackOnClose { get; set; }

        private void ClearStatusText()
        {
            currentStatusText = null;
            RefreshStatusText();
        }

        private void SetStatusText(string text)
        {
            currentStatusText = text;
            RefreshStatusText();
        }

        /// <summary>
        /// Safe to call from any thread because the work is queued to the dispatcher. Fields are
        /// read when the delegate runs, not when it is queued, so several quick calls all show the
        /// latest value. Precedence: explicit status, then load status, then "Ready".
        /// </summary>
        private void RefreshStatusText()
        {
            AsyncInvoke refreshStatus = () =>
                {
                    var text = currentStatusText;

                     if (string.IsNullOrEmpty(text))
                    {
                        text = currentLoadStatusText;
                    }

                    if (string.IsNullOrEmpty(text))
                    {
                        text = "Ready";
                    }

                    statusText.Text = text;
                };

            Dispatcher.BeginInvoke(DispatcherPriority.Normal, refreshStatus);
        }

        /// <summary>
        /// Events from a root that is no longer the DataContext detach this handler and are
        /// otherwise ignored.
        /// </summary>
        private void OnNavigationRootPropertyChangedForLoadStatus(object sender, PropertyChangedEventArgs e)
        {
            if (sender != NavigationRoot)
            {
                if (sender is PModNavigationRoot oldRoot)
                {
                    oldRoot.PropertyChanged -= OnNavigationRootPropertyChangedForLoadStatus;
                }
                return;
            }

            if (e.PropertyName == "LoadStatusText")
            {
                currentLoadStatusText = NavigationRoot.LoadStatusText;
                RefreshStatusText();
            }
        }

        /// <summary>
        /// Handles the routed event from both the tree and the list. It syncs the tree selection,
        /// picks the work-area control by the node's type, swaps it into MainControlPanel, and
        /// starts the background icon fade. Exceptions go to ApplicationWindow.OnException instead
        /// of propagating.
        /// </summary>
        private void DisplayedNodeChanged(object sender, RoutedEventArgs eTemp)
        {
            try
            {
                var e = (RoutedPropertyChangedEventArgs<PModMyItem>) eTemp;

                // Only assigns when the item differs, so a change that came from the tree is not
                // written back to it.
                if (!ReferenceEquals(Navigator.SelectedItem, e.NewValue))
                    Navigator.SelectedItem = e.NewValue;

                Control displayedControl = null;
                if (e.NewValue != null)
                {
                    if (e.NewValue is PModModification)
                    {
                        if (modificationView == null)
                        {
                            modificationView = new ModificationView();
                        }
                        displayedControl = modificationView;
                        modificationView.DataContext = e.NewValue;
                    }
                    else if (e.NewValue is PModMissingModification)
                    {
                        if (missingModificationView == null)
                        {
                            missingModificationView = new MissingModificationView();
                        }
                        displayedControl = missingModificationView;
                        missingModificationView.DataContext = e.NewValue;
                    }
                }

                // Any other node type, and null, shows DefaultNodeList. Null lists the root's
                // top-level items, and any other node lists its own Items.
                if (displayedControl == null)
                {
                    displayedControl = DefaultNodeList;

                    if (e.NewValue is null)
                    {
                        DefaultNodeList.DisplayedItems = NavigationRoot.Items;
                    }
                    else
                    {
                        DefaultNodeList.DisplayedItems = e.NewValue.Items;
                    }
                }

                if (controlToRemoveFromWorkArea is null)
                    controlToRemoveFromWorkArea = DefaultNodeList;

                // The new control is added before the old one is removed, and only when the two
                // differ. Reselecting another modification therefore keeps the same view and only
                // changes its DataContext.
                if (ReferenceEquals(controlToRemoveFromWorkArea, displayedControl) == false)
                {
                    MainControlPanel.Children.Add(displayedControl);
                    MainControlPanel.Children.Remove(controlToRemoveFromWorkArea);
                    controlToRemoveFromWorkArea = displayedControl;
                }

                // Compares the selected item's icon with the image on screen. Only a different
                // icon starts the 0.2 s fade to opacity 0; BackgroundImageFadeOutCompleted then
                // finishes the change.
                if (ReferenceEquals(WorkAreaBackgroundImage, backgroundImage.Source) == false)
                {
                    var animation = new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.2)));
                    animation.Completed += BackgroundImageFadeOutCompleted;
                    backgroundImage.BeginAnimation(OpacityProperty, animation);
                }
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }

        /// <summary>
        /// Reads WorkAreaBackgroundImage again at completion, so a selection made during the fade
        /// wins. It then fades back in to opacity 0.07 over 0.3 s.
        /// </summary>
        void BackgroundImageFadeOutCompleted(object sender, EventArgs e)
        {
            backgroundImage.Source = WorkAreaBackgroundImage;

            backgroundImage.BeginAnimation(OpacityProperty, new DoubleAnimation(0.07, new Duration(TimeSpan.FromSeconds(0.3))));
        }

        private ImageSource WorkAreaBackgroundImage
        {
            get
            {
                // With no selection the background image is cleared.
                if (Navigator.SelectedItem == null) return null;
                return Navigator.SelectedItem.Icon;
            }
        }

        /// <summary>
        /// Handled is set only when Undo succeeds; failures are reported through
        /// ApplicationWindow.OnException.
        /// </summary>
        public void UndoExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Undo"))
            {
                try
                {
                    UndoBuffer.Undo();
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }

        public void UndoCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = UndoBuffer.CanUndo;
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }

        public void RedoExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Redo"))
            {
                try
                {
                    UndoBuffer.Redo();
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }

        public void RedoCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = UndoBuffer.CanRedo;
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }

        /// <summary>
        /// Saves without closing.
        /// </summary>
        public void SaveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Save"))
            {
                Save(false, false);
            }
        }

        /// <summary>
        /// Queues the save to the thread pool, then disables the window and shows a wait cursor.
        /// AfterSavingCompletes is posted with BeginInvoke and cannot run until this UI-thread call
        /// returns, so it always clears the "Saving..." text set below rather than running before
        /// it.
        /// </summary>
        private void Save(bool exitAfterSaving, bool updateVoicepackAfterExit)
        {
            void AfterSavingCompletes(object exceptionObject)
            {
                ClearStatusText();
                IsEnabled = true;
                Mouse.OverrideCursor = null;
                if (exceptionObject != null)
                {
                    ApplicationWindow.OnException((Exception)exceptionObject);
                }
                else
                {
                    // Marked saved only on success. InvalidateRequerySuggested makes
                    // SaveCanExecute, which reads IsDirty, run again.
                    UndoBuffer.Saved();
                    CommandManager.InvalidateRequerySuggested();
                    if (exitAfterSaving)
                    {
                        try
                        {
                            // Close re-enters WindowClosingHandler, which copies
                            // isUpdateVoicepackClose. The finally block resets the flag whether or
                            // not the close goes ahead.
                            isUpdateVoicepackClose = updateVoicepackAfterExit;
                            Close();
                        }
                        finally
                        {
                            isUpdateVoicepackClose = false;
                        }
                    }
                }
            }

            try
            {
                var dataMapper = new FileDataMapper();

                void ThreadPoolWorkerMethod(object a)
                {
                    Exception exception = null;
                    try
                    {
                        // Storages are saved in order; the first exception stops the rest and is
                        // handed to AfterSavingCompletes.
                        foreach (var pds in NavigationRoot.DataStorages)
                        {
                            dataMapper.Save(pds.DataStorage, false, EditVoicepackLicense.Instance.IsLicensed);
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                    finally
                    {
                        // Posted in finally so the window is always re-enabled and the cursor
                        // restored, even when saving fails.
                        Dispatcher.BeginInvoke(
                            new ParameterizedThreadStart(AfterSavingCompletes), exception);
                    }
                }

                ThreadPool.QueueUserWorkItem(ThreadPoolWorkerMethod);

                SetStatusText("Saving...");
                IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }

        public void SaveCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Save is available only while the undo buffer reports unsaved changes.
                e.CanExecute = UndoBuffer.IsDirty;
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }

        /// <summary>
        /// True only for the duration of a Close call made for an update, so WindowClosingHandler
        /// can tell that kind of close apart.
        /// </summary>
        private bool isUpdateVoicepackClose = false;
        public void UpdateVoicepackExecuted(object sender, RoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Update Voicepack"))
            {
                try
                {
                    isUpdateVoicepackClose = true;
                    Close();
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
                finally
                {
                    isUpdateVoicepackClose = false;
                }
            }
        }

        /// <summary>
        /// A plain Close that sets neither TerminateEditVoicepackOnClose nor the update flag.
        /// </summary>
        private void ReturnToBasicUIExecuted(object sender, RoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Return to Basic"))
            {
                Close();
            }
        }

        private void ExitExecuted(object sender, RoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Exit"))
            {
                // WindowClosingHandler resets this if the user answers Yes or Cancel to the save
                // prompt.
                TerminateEditVoicepackOnClose = true;
                Close();
            }
        }

        private void EditVoicepackHomePageClick(object sender, RoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Open Homepage"))
            {
                GoToPage("https://homepage.example");
            }
        }

        /// <summary>
        /// Failures to start the process are reported instead of thrown.
        /// </summary>
        private void GoToPage(string uri)
        {
            try
            {
                Process.Start(uri);
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }

        /// <summary>
        /// Delegates to the selected item's own command and does nothing when no item is selected.
        /// </summary>
        public void NewModificationExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("New Modification"))
            {
                try
                {
                    if (Navigator == null) return;
                    if (Navigator.SelectedItem == null) return;
                    Navigator.SelectedItem.NewModificationCommand.Execute(null);
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }

        public void NewModificationCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Defaults to false so a missing navigator or selection disables the command.
                e.CanExecute = false;
                if (Navigator == null) return;
                if (Navigator.SelectedItem == null) return;
                e.CanExecute = Navigator.SelectedItem.NewModificationCommand.CanExecute(null);
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }

        public void ImportModificationExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Import Modification"))
            {
                try
                {
                    // Several files can be chosen at once. The filter offers both modification
                    // formats and any file.
                    var dlg = new OpenFileDialog
                    {
                        AddExtension = true,
                        CheckFileExists = true,
                        Multiselect = true,
                        DefaultExt = ".evpmod",
                        Filter = 
                            "EditVoicepack X Modifications (*.evpmod)|*.evpmod|" +
                            "EditVoicepack 3 Modifications (*.vcpmod)|*.vcpmod|" +
                            "All Files (*.*)|*.*"
                    };

                    if (dlg.ShowDialog(Application.Current.MainWindow) == true)
                    {
                        // ImportFiles returns a text report, which is shown in a modal window
                        // owned by this form.
                        var message = NavigationRoot.ImportFiles(dlg.FileNames);

                        var reportWindow = new TextReportWindow();
                        reportWindow.Owner = this;
                        reportWindow.textReport.Text = message;
                        reportWindow.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }

        public void ImportModificationCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Import is blocked while the root's loading indicator is visible.
            e.CanExecute = NavigationRoot != null && NavigationRoot.LoadingIndicatorVisibility != Visibility.Visible;
        }

        public void ExportCsvExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Export CSV"))
            {
                NavigationRoot.ExportToCsv(this);
            }
        }

        public bool RequireReloadAfterClose { get; set; }

        /// <summary>
        /// Yes: cancels this close and starts a save that closes again when it finishes. Cancel:
        /// cancels the close. No: lets the close go ahead with unsaved changes. Yes and Cancel both
        /// clear TerminateEditVoicepackOnClose.
        /// </summary>
        private void WindowClosingHandler(object sender, CancelEventArgs e)
        {
            if (UndoBuffer.IsDirty)
            {
                var saveQuestion = MessageBox.Show(this, "Do you want to save the changes?", "EditVoicepack",
                                                   MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                                   MessageBoxResult.Yes);
                if (saveQuestion != MessageBoxResult.No)
                {
                    e.Cancel = true;
                    TerminateEditVoicepackOnClose = false;
                }
                if (saveQuestion == MessageBoxResult.Yes)
                {
                    Save(true, isUpdateVoicepackClose);
                }
            }
            // IsDirty must be read before Clear. RequireReloadAfterClose is therefore true only
            // when the window closes after No discarded changes. The update request is copied
            // out on every close that goes ahead, because isUpdateVoicepackClose is reset as soon
            // as Close returns.
            if (!e.Cancel)
            {
                UpdateVoicepackOnClose = isUpdateVoicepackClose;
                RequireReloadAfterClose = UndoBuffer.IsDirty;
                UndoBuffer.Clear();
            }
        }

        /// <summary>
        /// Lets the user drag the window from the element wired to this handler.
        /// </summary>
        private void MoveWindowLeftButtonHandler(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Hides the toolbar template's overflow part and zeroes the margin of its main border.
        /// Template parts are found by name, and a part that is not found is skipped.
        /// </summary>
        private void ToolBar_OnLoaded(object sender, RoutedEventArgs e)
        {
            var toolBar = sender as ToolBar;

            var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
            if (overflowGrid != null)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
            if (mainPanelBorder != null)
            {
                mainPanelBorder.Margin = new Thickness();
            }
        }

        /// <summary>
        /// Created in the constructor before InitializeComponent, and shared by the undo, redo and
        /// save commands and the closing handler.
        /// </summary>
        internal UndoBuffer UndoBuffer { get; }

        #region Missing Modifications

        /// <summary>
        /// Shows the dialog only when the Error property changes to a non-null value.
        /// </summary>
        void FlightSimMonitorPropertyChangedEventHandler(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == nameof(FlightSimMonitor.Error)
                && FlightSimMonitor.Instance.Error != null)
            {
                ExceptionDialog.Show(this, new Exception("Unable to scan your flight simulators for missing modifications", FlightSimMonitor.Instance.Error));
            }
        }

        /// <summary>
        /// A parameterless delegate type, so the lambda in RefreshStatusText can be passed to
        /// Dispatcher.BeginInvoke, which takes a Delegate.
        /// </summary>
        private delegate void AsyncInvoke();

        #endregion
    }
}
