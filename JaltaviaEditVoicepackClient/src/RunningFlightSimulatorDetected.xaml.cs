/*
 * Shows an overlay listing other running programs that must be closed, and disables the element it
 * covers while that list is showing. All instances of the control share one static view model,
 * created by the first constructor, whose dispatcher timer scans processes every 0.2 seconds. Each
 * scan updates the title collection and the overlay visibility, and raises property changes. The
 * control listens to those changes through its weak event listener and sets the covered element's
 * IsEnabled from the current visibility.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;

namespace Jaltavia.EditVoicepack.Client
{
    ///<summary>UserControl that displays a list of running flight simulators if any are running; otherwise hides itself.</summary>
    public partial class RunningFlightSimulatorDetected: UserControl, IWeakEventListener
    {
        ///<summary>The element that this control overlays.</summary>
        private readonly UIElement elementToDisable;

        ///<summary>The static reference to the view model instance.</summary>
        private static ViewModel viewModelInstance;

        ///<summary>Initializes a new instance of the <see cref="RunningFlightSimulatorDetected"/> class.</summary>
        ///<param name="elementToDisable">The element that this control overlays.</param>
        public RunningFlightSimulatorDetected(UIElement elementToDisable)
        {
            // The element must be stored before the listener is registered, because every property
            // change dereferences it.
            this.elementToDisable = elementToDisable;
			this.InitializeComponent();

            // The view model is static, so only the first control starts a timer; later controls
            // bind to the same instance and the same title list.
            if (viewModelInstance == null)
            {
                viewModelInstance = new ViewModel();
            }

			this.DataContext = viewModelInstance;
            WeakPropertyChangedEventManager.AddListener(viewModelInstance, this);
        }

        ///<summary>Receives the weak event.</summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            // This runs on every property change, Description included, and recomputes the state
            // from visibility rather than from the event arguments, so repeated events give the
            // same result.
            this.elementToDisable.IsEnabled = viewModelInstance.OverlayVisibility != Visibility.Visible;
            return true;
        }

        ///<summary>The view model.</summary>
        private class ViewModel: INotifyPropertyChanged
        {
            ///<summary>The current control visibility.</summary>
            private Visibility visibility = Visibility.Hidden;

            ///<summary>Initializes a new instance of the <see cref="ViewModel"/> class.</summary>
            public ViewModel()
            {
                this.FlightSimulatorTitles = new ObservableCollection<string>();

                // DispatcherTimer raises Tick on the dispatcher thread, so the handler can change
                // the bound collection directly.
                var timer = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(0.2) };
                timer.Tick += this.TimerOnTick;
                timer.Start();
            }

            ///<summary>Occurs when a property value changes.</summary>
            public event PropertyChangedEventHandler PropertyChanged;

            ///<summary>Gets or sets the overlay visibility.</summary>
            public Visibility OverlayVisibility
            {
                get
                {
                    return this.visibility;
                }

                set
                {
                    // Telemetry and notification fire only on a real change, so a scan that
                    // repeats the previous state sends nothing.
                    if (this.visibility != value)
                    {
                        this.visibility = value;
                        this.OnPropertyChanged();

                        if (this.visibility == Visibility.Visible)
                        {
                            Telemetry.TrackEvent("Flight Simulator Running");
                        }
                        else
                        {
                            Telemetry.TrackEvent("Flight Simulator Closed");
                        }
                    }
                }
            }

            ///<summary>Gets the description.</summary>
            public string Description
            {
                get
                {
                    // Only a count of exactly one gives the singular wording.
                    return this.FlightSimulatorTitles.Count == 1
                        ? "Please close the following program when running EditVoicepack XL:"
                        : "Please close the following programs when running EditVoicepack XL:";
                }
            }

            ///<summary>Gets the Flight Simulator title instances.</summary>
            public ObservableCollection<string> FlightSimulatorTitles { get; }

            ///<summary>The handler for the timer.</summary>
            ///<param name="sender">The timer object.</param>
            ///<param name="eventArgs">The event.</param>
            private void TimerOnTick(object sender, EventArgs eventArgs)
            {
                try
                {
                    // Names are uppercased and deduplicated, and "editvoicepack" is always added
                    // so other running copies of this program are also checked.
                    var processNames = FlightSimInfo.GetFlightSimulatorInstances()
                        .Select(fsi => fsi.FlightSimulatorDefinition.ProcessName.ToUpperInvariant()).Distinct().Union(new[] { "editvoicepack" }).ToList();
                    var processes = processNames
                        .SelectMany(name => Process.GetProcessesByName(name), (name, process) => new { name, process }).ToList();
                    // Processes with an empty window title get a fallback. Processes whose name
                    // starts with EDITVOICEPACK are kept only if their title, uppercased, starts
                    // with "EDITVOICEPACK X". For example, a copy with no window title gets
                    // "EditVoicepack", which fails that test and is dropped. The current process
                    // is always excluded. Remaining titles are sorted and deduplicated.
                    var titles = processes
                        .Where(a => a.process.Id != Process.GetCurrentProcess().Id)
                        .Select(a => new { a, windowTitle = string.IsNullOrEmpty(a.process.MainWindowTitle) ? "Flight Simulator" : a.process.MainWindowTitle })
                        .Select(a => new { a, evpTitle = string.IsNullOrEmpty(a.a.process.MainWindowTitle) ? "EditVoicepack" : a.a.process.MainWindowTitle })
                        .Select(a => new { a, isEditVoicepack = a.a.a.process.ProcessName.ToUpperInvariant().StartsWith("EDITVOICEPACK") })
                        .Where(a => !a.isEditVoicepack || a.a.evpTitle.ToUpperInvariant().StartsWith("EDITVOICEPACK X"))
                        .Select(a => new { a, windowTitle = a.isEditVoicepack ? a.a.evpTitle : a.a.a.windowTitle })
                        .OrderBy(a => a.windowTitle)
                        .Select(a => a.windowTitle).Distinct().ToList();
                    // The titles are read; the processes' handles are released at once.
                    processes.ForEach(a => a.process.Dispose());
                    // Visibility is set before the list is refilled, so the overlay may briefly
                    // show the previous titles.
                    if (titles.Any())
                    {
                        this.OverlayVisibility = Visibility.Visible;

                        this.FlightSimulatorTitles.Clear();
                        // At most four titles are shown. For example, six matching titles leave
                        // the first four in sorted order.
                        foreach (var item in titles.Take(4))
                        {
                            this.FlightSimulatorTitles.Add(item);
                        }

                        // Description depends on the collection count, so it is raised by hand
                        // after the refill.
                        this.OnPropertyChanged("Description");
                    }
                    else
                    {
                        // The title list is not cleared when hidden; it keeps the last titles
                        // until the next detection.
                        this.OverlayVisibility = Visibility.Hidden;
                    }
                }
                catch (Exception ex)
                {
                    // A failed scan is only reported; visibility and titles keep their previous
                    // values until a later tick succeeds.
                    Telemetry.TrackException(ex);
                }
            }

            ///<summary>Called when [property changed].</summary>
            ///<param name="propertyName">Name of the property.</param>
            private void OnPropertyChanged([CallerMemberName]string propertyName = null)
            {
                // With CallerMemberName, a call from the OverlayVisibility setter raises
                // "OverlayVisibility".
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
