/*
 * Draws a waveform with a time scale, a selectable sample range and draggable markers, and plays
 * all or part of the samples. UpdateWaveLine stores size, zoom and a thread-safe snapshot in the
 * next* fields under lockObject and sets waveLineMustBeRedrawnEvent. A background thread, running
 * only while the control is visible, copies these values, builds and freezes a geometry, and hands
 * it back through updateThreadResult to a dispatcher callback that applies it and redraws the
 * scale and markers. Mouse handlers turn canvas X positions into sample indices and keep drag
 * state in fields between press, move and release. Weak property-change listeners trigger the
 * redraws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;

namespace Jaltavia.EditVoicepack.Client
{
    /// <summary>
    /// The wave line and the selection rectangle are placed in a canvas which supports shifting into the left/right.
    /// The scrollbar's range is handled in the function UpdateScrollBarLimits.
    /// </summary>
    public partial class WaveControl : UserControl, IWeakEventListener
    {
        /// <summary>
        /// Which selection edge, if any, a left-button drag is moving; None when no selection drag
        /// is active.
        /// </summary>
        private enum SelectionPoint { None = 0, Start, End }
        /// <summary>
        /// Scale lines and labels that UpdateScale added to container, kept so the next call can
        /// remove them before drawing new ones.
        /// </summary>
        private List<UIElement> scaleUIElements = new List<UIElement>();
        /// <summary>
        /// Marker lines that DrawMarkers added to container; they are removed and rebuilt on each
        /// redraw.
        /// </summary>
        private readonly List<UIElement> markerUIElements = new List<UIElement>();
        private SelectionPoint currentSelectionDrag = SelectionPoint.None;
        private Color scaleColor = Colors.Black;
        /// <summary>
        /// True between a left press on a marker (with CanEditMarkers set) and the matching
        /// release; mouse moves in that time reposition SelectedMarker.
        /// </summary>
        private bool selectedMarkerIsDragging;
        /// <summary>
        /// Sample distance between the press point and the grabbed selection edge or marker, so the
        /// item keeps its offset from the cursor while dragged. For example, pressing at sample
        /// 1003 on an edge at 1000 gives 3, and moving to 1100 then places the edge at 1097.
        /// </summary>
        private int? dragMouseOffset;
        /// <summary>
        /// Non-null only while a drag is active; without it GetDragSampleIndex returns null, so
        /// moves and releases outside a drag are ignored.
        /// </summary>
        private int? dragStartSampleIndex;
        /// <summary>
        /// Sample under the cursor at the last right-button press; the Insert Marker item adds its
        /// marker there.
        /// </summary>
        private int contextMenuSampleIndex;
        /// <summary>
        /// File whose events this control currently listens to, kept so RehookEvents can remove
        /// those listeners after WaveFile changes.
        /// </summary>
        private PModWaveFile hookedWaveFile;

        public WaveControl()
        {
            // Must run before SetColors, which assigns a brush to the selection element created
            // here.
            this.InitializeComponent();
            this.SetColors();
            // Starts the worker when the control becomes visible and stops it when hidden, so no
            // redraw work happens while unseen.
            this.IsVisibleChanged += (a, c) => { this.StartOrStopBackgroundThread(); };
            this.StartOrStopBackgroundThread();
            this.RehookEvents();
        }

        /// <summary>
        /// Each started thread receives its own terminate event as its argument. Clearing the field
        /// after Set therefore only tells that thread to stop, and a later show starts a new thread
        /// with a fresh event. A non-null field means a worker is running for the current visible
        /// period.
        /// </summary>
        private void StartOrStopBackgroundThread()
        {
            if (this.IsVisible)
            {
                if (this.terminateCurrentThreadEvent == null)
                {
                    // Background, so it does not keep the process alive, and below normal
                    // priority, so redrawing yields to the UI thread.
                    var backgroundThread = new Thread(UpdateWaveLineThread)
                        {
                            IsBackground = true, 
                            Priority = ThreadPriority.BelowNormal,
                            Name = "WaveControlUpdate"
                        };
                    this.terminateCurrentThreadEvent = new ManualResetEvent(false);
                    backgroundThread.Start(this.terminateCurrentThreadEvent);
                }
            }
            else
            {
                if (this.terminateCurrentThreadEvent != null)
                {
                    this.terminateCurrentThreadEvent.Set();
                    this.terminateCurrentThreadEvent = null;
                }
            }
        }

        /// <summary>
        /// Removes the listeners from the previously hooked file and its marker list before adding
        /// them to the current WaveFile, so a replaced file no longer triggers redraws here. With a
        /// null WaveFile only the removal happens.
        /// </summary>
        private void RehookEvents()
        {
            if (this.hookedWaveFile != null)
            {
                WeakPropertyChangedEventManager.RemoveListener(this.hookedWaveFile, this);
                WeakPropertyChangedEventManager.RemoveListener(this.hookedWaveFile.WaveMarkers, this);
            }
            this.hookedWaveFile = this.WaveFile;
            if (this.hookedWaveFile != null)
            {
                WeakPropertyChangedEventManager.AddListener(this.hookedWaveFile, this);
                // The markers are redrawn when one is added, removed, moved or (de)selected.
                this.hookedWaveFile.WaveMarkers.RelayMemberPropertyChanged = true;
                WeakPropertyChangedEventManager.AddListener(this.hookedWaveFile.WaveMarkers, this);
            }
        }

        /// <summary>
        /// When true, selection edges and markers are not picked up under the cursor, so they can
        /// be neither dragged nor highlighted by the cursor shape.
        /// </summary>
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(WaveControl), new UIPropertyMetadata(false));

        public bool CanSelect
        {
            get { return (bool)this.GetValue(CanSelectProperty); }
            set { this.SetValue(CanSelectProperty, value); }
        }
        public static readonly DependencyProperty CanSelectProperty =
            DependencyProperty.Register("CanSelect", typeof(bool), typeof(WaveControl), new UIPropertyMetadata(CanSelectChangedCallback));
        private static void CanSelectChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WaveControl)d).CanSelectChangedCallback();
        }

        /// <summary>
        /// Hides the selection rectangle when selecting is off; Hidden keeps its layout space.
        /// </summary>
        private void CanSelectChangedCallback()
        {
            this.selection.Visibility = this.CanSelect ? Visibility.Visible : Visibility.Hidden;
        }


        public bool CanEditMarkers
        {
            get { return (bool)this.GetValue(CanEditMarkersProperty); }
            set { this.SetValue(CanEditMarkersProperty, value); }
        }
        public static readonly DependencyProperty CanEditMarkersProperty =
            DependencyProperty.Register("CanEditMarkers", typeof(bool), typeof(WaveControl), new UIPropertyMetadata(CanEditMarkersChangedCallback));
        /// <summary>
        /// Clears every marker's IsSelected flag on any change of this property. When editing is
        /// turned off, SelectedMarker is also cleared.
        /// </summary>
        private static void CanEditMarkersChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveControl waveControl = (WaveControl)d;
            if (waveControl.WaveFile != null)
            {
                foreach (var marker in waveControl.WaveFile.WaveMarkers)
                {
                    marker.IsSelected = false;
                }
            }
            if (!(bool)e.NewValue)
            {
                waveControl.SelectedMarker = null;
            }
        }


        public PModWaveMarker SelectedMarker
        {
            get { return (PModWaveMarker)GetValue(SelectedMarkerProperty); }
            set { SetValue(SelectedMarkerProperty, value); }
        }
        public static readonly DependencyProperty SelectedMarkerProperty =
            DependencyProperty.Register("SelectedMarker", typeof(PModWaveMarker), typeof(WaveControl), 
            new UIPropertyMetadata(SelectedMarkerChangedCallback));
        /// <summary>
        /// Keeps the markers' own IsSelected flags in step with this property: the previous marker
        /// is deselected and the new one selected.
        /// </summary>
        private static void SelectedMarkerChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                ((PModWaveMarker)e.OldValue).IsSelected = false;
            }
            if (e.NewValue != null)
            {
                ((PModWaveMarker)e.NewValue).IsSelected = true;
            }
        }


        public bool IsMarkerSelected
        {
            get { return (bool)GetValue(IsMarkerSelectedProperty); }
        }
        public static readonly DependencyProperty IsMarkerSelectedProperty =
            DependencyProperty.Register("IsMarkerSelected", typeof(bool), typeof(WaveControl), new UIPropertyMetadata(false));


        public PModWaveFile WaveFile
        {
            get { return (PModWaveFile)GetValue(WaveFileProperty); }
            set { SetValue(WaveFileProperty, value); }
        }
        public static readonly DependencyProperty WaveFileProperty =
            DependencyProperty.Register("WaveFile", typeof(PModWaveFile), typeof(WaveControl),
            new UIPropertyMetadata(WaveFileChangedCallback));
        private static void WaveFileChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WaveControl)d).WaveFileChangedCallback((PModWaveFile)e.NewValue, (PModWaveFile)e.OldValue);
        }

        /// <summary>
        /// The body reads WaveFile directly instead of using the parameters.
        /// </summary>
        private void WaveFileChangedCallback(PModWaveFile newValue, PModWaveFile oldValue)
        {
            // The listeners move to the new file first; then its snapshot is taken and a redraw is
            // queued.
            this.RehookEvents();
            this.UpdateWaveLine(true);
            // The selection is clamped to the file, so a selection bound before it is clamped again.
            this.CoerceValue(SelectionStartSampleProperty);
            this.CoerceValue(SelectionEndSampleProperty);

            // Drops a selected marker that does not belong to the new file, then clears the
            // selection flag on each of the new file's markers.
            if (SelectedMarker != null && (WaveFile == null || !WaveFile.WaveMarkers.Contains(SelectedMarker))) SelectedMarker = null;

            if (WaveFile != null)
            {
                foreach (var m in WaveFile.WaveMarkers) m.IsSelected = false;
            }
        }

        public int SelectionStartSample
        {
            get { return (int)this.GetValue(SelectionStartSampleProperty); }
            set { this.SetValue(SelectionStartSampleProperty, value); }
        }
        public static readonly DependencyProperty SelectionStartSampleProperty =
            DependencyProperty.Register("SelectionStartSample", typeof(int), typeof(WaveControl), 
            new UIPropertyMetadata(0, SelectionStartSamplePropertyChangedCallback, SelectionStartSampleCoerceValueCallback));
        /// <summary>
        /// Re-coerces the end first so it stays above the new start, then recomputes
        /// SelectionWidth. For example, raising the start to 600 with the end at 500 pushes the end
        /// to 601, and the width becomes 1.
        /// </summary>
        private static void SelectionStartSamplePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(SelectionEndSampleProperty);
            WaveControl waveControl = (WaveControl)d;
            d.SetValue(selectionWidthPropertyKey, waveControl.SelectionEndSample - waveControl.SelectionStartSample);
        }
        /// <summary>
        /// Clamps the start to 0..SampleLength-1, or to 0 when there is no file. For example, with
        /// 1000 samples, -5 becomes 0 and 1200 becomes 999.
        /// </summary>
        private static object SelectionStartSampleCoerceValueCallback(DependencyObject d, object value)
        {
            WaveControl waveControl = (WaveControl)d;
            int startSample = (int)value;
            if (waveControl.WaveFile == null) return 0;
            else if (startSample < 0) return 0;
            else if (startSample > (waveControl.WaveFile.SampleLength - 1)) return (int)waveControl.WaveFile.SampleLength - 1;
            return startSample;
        }

        public int SelectionEndSample
        {
            get { return (int)this.GetValue(SelectionEndSampleProperty); }
            set { this.SetValue(SelectionEndSampleProperty, value); }
        }
        public static readonly DependencyProperty SelectionEndSampleProperty =
            DependencyProperty.Register("SelectionEndSample", typeof(int), typeof(WaveControl),
            new UIPropertyMetadata(0, SelectionEndSamplePropertyChangedCallback, SelectionEndSampleCoerceValueCallback));
        /// <summary>
        /// Only the width needs refreshing here; the start is not re-coerced when the end moves.
        /// </summary>
        private static void SelectionEndSamplePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveControl waveControl = (WaveControl)d;
            d.SetValue(selectionWidthPropertyKey, waveControl.SelectionEndSample - waveControl.SelectionStartSample);
        }
        /// <summary>
        /// Keeps the end above the start and below SampleLength, or at 0 when there is no file.
        /// With 1000 samples and a start of 200, an end of 150 becomes 201 and an end of 5000
        /// becomes 999.
        /// </summary>
        private static object SelectionEndSampleCoerceValueCallback(DependencyObject d, object value)
        {
            WaveControl waveControl = (WaveControl)d;
            int endSample = (int)value;
            if (waveControl.WaveFile == null) return 0;
            else if (endSample <= waveControl.SelectionStartSample) return waveControl.SelectionStartSample + 1;
            else if (endSample >= waveControl.WaveFile.SampleLength) return (int)waveControl.WaveFile.SampleLength - 1;
            return endSample;
        }

        /// <summary>
        /// SelectionWidth is read-only to callers; only the two change callbacks set it, through
        /// this key, as end minus start.
        /// </summary>
        private static readonly DependencyPropertyKey selectionWidthPropertyKey =
            DependencyProperty.RegisterReadOnly("SelectionWidth", typeof(int), typeof(WaveControl), new UIPropertyMetadata());
        public static readonly DependencyProperty SelectionWidthProperty = selectionWidthPropertyKey.DependencyProperty;
        public int SelectionWidth
        {
            get { return (int)GetValue(SelectionWidthProperty); }
        }


        public int ZoomLevel
        {
            get { return (int)this.GetValue(ZoomLevelProperty); }
            set { this.SetValue(ZoomLevelProperty, value); }
        }
        public static readonly DependencyProperty ZoomLevelProperty =
            DependencyProperty.Register("ZoomLevel", typeof(int), typeof(WaveControl),
                new UIPropertyMetadata(1, ZoomLevelChangedCallback, ZoomLevelCoerceCallback));
        /// <summary>
        /// Zoom out is enabled above 1 and zoom in below 10, matching the coercion range. The
        /// redraw reuses the existing snapshot because the data has not changed.
        /// </summary>
        private static void ZoomLevelChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveControl that = (WaveControl)d;
            that.zoomOutButton.IsEnabled = (int)e.NewValue > 1;
            that.zoomInButton.IsEnabled = (int)e.NewValue < 10;
            that.UpdateWaveLine(false);
        }
        /// <summary>
        /// Limits zoom to 1..10, the factor by which the drawn wave is wider than the visible area;
        /// 0 becomes 1 and 12 becomes 10.
        /// </summary>
        private static object ZoomLevelCoerceCallback(DependencyObject d, object value)
        {
            if ((int)value < 1) return 1;
            else if ((int)value > 10) return 10;
            return value;
        }
  

        /// <summary>
        /// Picks the scale colour and the selection colour from candidate lists, each chosen to
        /// stand apart from the control's dark system colour and from colours already picked.
        /// GetBestColor falls back to the first candidate when none is far enough away.
        /// </summary>
        private void SetColors()
        {
            List<Color> usedColors = new List<Color>{SystemColors.ControlDarkColor};
            this.scaleColor = this.GetBestColor(usedColors,
                SystemColors.ControlDarkDarkColor, SystemColors.ControlTextColor,
                Colors.Black, Colors.DarkGray, Colors.Brown, Colors.CadetBlue);
            usedColors.Add(this.scaleColor);
            Color markerColor = this.GetBestColor(usedColors,
                SystemColors.HighlightColor, Colors.Blue, Colors.DarkBlue, Colors.DarkGray, Colors.Green);
            usedColors.Add(markerColor);
            this.selection.Fill = new SolidColorBrush(markerColor);
            // A frozen brush cannot be changed afterwards and is cheaper for WPF to render.
            this.selection.Fill.Freeze();
            Color sampleMarkerColor = this.GetBestColor(usedColors, Colors.DarkGreen, Colors.DarkMagenta);
            usedColors.Add(sampleMarkerColor);
        }

        /// <summary>
        /// Set by UpdateWaveLine to ask the worker for a new geometry; the worker resets it under
        /// lockObject when it takes the request.
        /// </summary>
        private readonly ManualResetEvent waveLineMustBeRedrawnEvent = new ManualResetEvent(false);
        /// <summary>
        /// Guards the next*, current*, updateThreadResult and rendered-width fields shared by the
        /// UI thread and the worker.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// Written by the UI thread in UpdateWaveLine and replaced only when the wave data changed,
        /// so size or zoom changes reuse it.
        /// </summary>
        private PModWaveFileThreadSafeDataSnapshot nextSnapshot;
        /// <summary>
        /// The snapshot the worker draws from, copied from nextSnapshot at the start of each pass.
        /// </summary>
        private PModWaveFileThreadSafeDataSnapshot currentSnapshot;

        /// <summary>
        /// Geometry built by the worker and not yet applied by the UI thread; null means no
        /// dispatcher callback is pending.
        /// </summary>
        private Geometry updateThreadResult;
        /// <summary>
        /// The current* sizes and zoom are the worker's copies of the next* values, taken under the
        /// lock, so one pass works on a consistent set even if the UI changes them meanwhile.
        /// </summary>
        private double currentControlWidth;
        private double nextControlWidth;
        private double currentControlHeight;
        private double nextControlHeight;
        private double currentZoomLevel;
        private double nextZoomLevel;
        /// <summary>
        /// currentRenderedWidth is the width of the worker's latest geometry. renderedWidth is the
        /// width of the geometry the UI thread last applied, used to stretch it until a new one
        /// arrives.
        /// </summary>
        private double currentRenderedWidth;
        private double renderedWidth;

        private ManualResetEvent terminateCurrentThreadEvent;

        /// <summary>
        /// Loops until its terminate event is set, waking on either event. Each pass takes the
        /// pending request and waits briefly so bursts of requests collapse into one drawing. It
        /// then builds the geometry at zoom times control width and posts it to the UI thread.
        /// Whenever a newer request is already signalled, the pass is abandoned with continue, and
        /// the next pass takes the newer values.
        /// </summary>
        private void UpdateWaveLineThread(object terminateEventObject)
        {
            WaitHandle terminateEvent = (WaitHandle)terminateEventObject;
            WaitHandle[] waitEvents = { terminateEvent, this.waveLineMustBeRedrawnEvent };
            bool didRedraw = false;
            bool reportNextError = true;
            while (!terminateEvent.WaitOne(0))
            {
                try
                {
                    didRedraw = false;
                    int index = WaitHandle.WaitAny(waitEvents);
                    // Index 0 is the terminate event, which takes priority when both events are
                    // set.
                    if (index == 0) break;

                    lock (this.lockObject)
                    {
                        // Resetting inside the lock, before copying the values, means a request
                        // made after the copy sets the event again and is not lost.
                        this.waveLineMustBeRedrawnEvent.Reset();
                        if (this.currentSnapshot != this.nextSnapshot)
                        {
                            this.currentSnapshot = this.nextSnapshot;
                        }
                        this.currentControlWidth = this.nextControlWidth;
                        this.currentControlHeight = this.nextControlHeight;
                        this.currentZoomLevel = this.nextZoomLevel;
                    }

                    // Give the other thread a little time to queue up more updates.
                    Thread.Sleep(10);
                    // A request that arrived during the sleep starts a new pass, so the values
                    // just copied are replaced by newer ones.
                    if (WaitHandle.WaitAny(waitEvents, 0) != WaitHandle.WaitTimeout) continue;
                    
                    short[] rawSamples = null;
                    if (this.currentSnapshot != null)
                    {
                        rawSamples = this.currentSnapshot.RawData;

                        // Ignore this update if another is waiting.
                        if (WaitHandle.WaitAny(waitEvents, 0) != WaitHandle.WaitTimeout) continue;
                    }

                    // Full drawing width in pixels. With zoom 2 and a 500-pixel control the wave
                    // is 1000 pixels wide, and the scroll bar shows half of it at a time.
                    double estimatedWidth = this.currentZoomLevel * this.currentControlWidth;
                    StreamGeometry geometry = new StreamGeometry();
                    if (rawSamples != null && rawSamples.Length > 1 && this.currentControlWidth > 0 && this.currentControlHeight > 0)
                    {
                        using (StreamGeometryContext context = geometry.Open())
                        {
                            // Pixels per sample. Above 0.1, each sample becomes a polyline point;
                            // otherwise each pixel column summarises its samples. For example,
                            // 44100 samples over 1000 pixels give about 0.023, so the column
                            // branch is taken with roughly 44 samples per column.
                            var xScaling = estimatedWidth / rawSamples.Length;
                            // Maps the full 16-bit sample range onto 90% of the control height, so
                            // a full-scale sample reaches about 0.45 of the height on either side
                            // of zero.
                            var yScaling = this.currentControlHeight / UInt16.MaxValue * 0.9;
                            if (xScaling > 0.1)
                            {
                                Point currentPoint = new Point(0, 0);
                                context.BeginFigure(currentPoint, false, false);
                                for (int sampleIndex = 0; sampleIndex < rawSamples.Length; sampleIndex++)
                                {
                                    Point point = new Point(xScaling * sampleIndex, yScaling * rawSamples[sampleIndex]);
                                    // Consecutive identical points are skipped to keep the
                                    // geometry small.
                                    if (!point.Equals(currentPoint))
                                    {
                                        currentPoint = point;
                                        context.LineTo(point, true, true);
                                    }
                                }
                            }
                            else
                            {
                                // One point per pixel column for the largest scaled sample in that
                                // column and one for the smallest.
                                Point[] topPoints = new Point[(int)Math.Ceiling(estimatedWidth)];
                                Point[] bottomPoints = new Point[(int)Math.Ceiling(estimatedWidth)];
                                for (int currentX = 0; currentX < estimatedWidth; currentX++)
                                {
                                    // A column's samples run from round(x/xScaling) up to, but not
                                    // including, round((x+1)/xScaling), capped at the sample
                                    // count. The last column stops at estimatedWidth rather than
                                    // at x+1.
                                    var startSampleIndex = (int)Math.Round(currentX / xScaling);
                                    var endSampleIndex = Math.Min(rawSamples.Length, (int)Math.Round(Math.Min(currentX + 1, estimatedWidth) / xScaling));
                                    double top = short.MinValue;
                                    double bottom = short.MaxValue;
                                    for (int sampleIndex = startSampleIndex; sampleIndex < endSampleIndex; sampleIndex++)
                                    {
                                        var sampleValue = rawSamples[sampleIndex] * yScaling;
                                        top = Math.Max(sampleValue, top);
                                        bottom = Math.Min(sampleValue, bottom);
                                    }
                                    // topPoints receives the column minimum and bottomPoints the
                                    // column maximum.
                                    topPoints[currentX] = new Point(currentX, bottom);
                                    bottomPoints[currentX] = new Point(currentX, top);
                                }

                                // The closed, filled figure starts at the right edge, runs right
                                // to left along the maxima, then left to right along the minima,
                                // forming a band around the wave. A point is dropped when the next
                                // point in the direction of travel has the same Y, so a flat run
                                // becomes one horizontal segment.
                                Point figureStartPoint = new Point(estimatedWidth, bottomPoints.Last().Y);
                                context.BeginFigure(figureStartPoint, true, true);
                                for (int pointIndex = bottomPoints.Length - 1; pointIndex >= 0; pointIndex--)
                                {
                                    Point point = bottomPoints[pointIndex];
                                    if (pointIndex > 0 && bottomPoints[pointIndex - 1].Y == point.Y) continue;
                                    context.LineTo(point, true, true);
                                }
                                for (int pointIndex = 0; pointIndex < topPoints.Length; pointIndex++)
                                {
                                    Point point = topPoints[pointIndex];
                                    if (pointIndex < topPoints.Length - 1 && topPoints[pointIndex + 1].Y == point.Y) continue;
                                    context.LineTo(point, true, true);
                                }
                                Point figureEndPoint = new Point(estimatedWidth, topPoints.Last().Y);
                                context.LineTo(figureEndPoint, true, true);
                                // The closing line back to the start is added only when the end
                                // point differs from it.
                                if (!figureEndPoint.Equals(figureStartPoint)) context.LineTo(figureStartPoint, true, true);
                            }

                            // A stroked vertical line from minus to plus half the control height,
                            // placed at three times the drawn width and added in both branches. It
                            // makes the geometry's bounds cover the full control height whatever
                            // the sample values are.
                            context.BeginFigure(
                                new Point(3 * estimatedWidth, -this.currentControlHeight / 2), false, false);
                            context.LineTo(
                                new Point(3 * estimatedWidth, this.currentControlHeight / 2), true, false);
                        }
                    }

                    // Freezing lets the UI thread use this geometry even though it was built on
                    // the worker.
                    geometry.Freeze();

                    // Ignore this update if a newer update is already queued.
                    if (WaitHandle.WaitAny(waitEvents, 0) != WaitHandle.WaitTimeout) continue;

                    bool updateQueued;
                    lock (this.lockObject)
                    {
                        // A non-null result means a dispatcher callback is already queued and has
                        // not run yet. Replacing the result lets that callback apply this newer
                        // geometry instead.
                        updateQueued = this.updateThreadResult != null;
                        this.updateThreadResult = geometry;
                        this.currentRenderedWidth = estimatedWidth;
                    }

                    // Don't queue another update if one is already queued.
                    // The UI thread will pick up the newest value when it runs, which should be very soon.
                    if (!updateQueued)
                    {
                        // Runs on the UI thread at ApplicationIdle. It applies the newest geometry
                        // and records its width for stretching. It then refreshes the scale from
                        // the next snapshot's length and rate, using the current snapshot's rate
                        // when that is 0, and coerces marker positions to the sample length.
                        // Clearing updateThreadResult inside the lock lets the worker queue a
                        // fresh callback for its next result.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(() =>
                            {
                                int sampleLength = 0;
                                int samplesPerSecond = 0;
                                lock (this.lockObject)
                                {
                                    // Only apply the result if it is not null
                                    // or if the WaveFile has changed (e.g. it is a new null).
                                    if (this.updateThreadResult != null || this.WaveFile == null)
                                    {
                                        this.waveGeometryDrawing.Geometry = this.updateThreadResult;
                                    }
                                    this.updateThreadResult = null;
                                    this.renderedWidth = this.currentRenderedWidth;
                                    if (this.nextSnapshot != null)
                                    {
                                        samplesPerSecond = this.nextSnapshot.SamplesPerSecond;
                                        sampleLength = this.nextSnapshot.LengthEstimate;
                                    }
                                    if (samplesPerSecond == 0)
                                    {
                                        if (this.currentSnapshot != null) samplesPerSecond = this.currentSnapshot.SamplesPerSecond;
                                    }

                                    this.UpdateScale(sampleLength, samplesPerSecond, this.renderedWidth);

                                    if (this.WaveFile != null && this.WaveFile.WaveMarkers != null)
                                    {
                                        this.WaveFile.WaveMarkers.CooercePositions(sampleLength);
                                    }
                                }
                            }));
                    }
                    // A completed pass resets the error throttle, so the next failure is reported
                    // again.
                    didRedraw = true;
                    reportNextError = true;
                }
                catch (Exception e)
                {
                    // Reports only the first of a run of consecutive failures, so a pass that
                    // keeps failing does not flood telemetry.
                    if (reportNextError)
                    {
                        Telemetry.TrackException(e);
                        reportNextError = false;
                    }
                }
            }

            // If the loop ended without finishing a drawing in its last pass, the request event is
            // set again so the next worker started redraws straight away.
            if (!didRedraw) this.waveLineMustBeRedrawnEvent.Set();
        }

        /// <summary>
        /// Clips the drawing to the sizer's bounds so the wider, scrolled wave does not paint
        /// outside the control.
        /// </summary>
        private void SizeChangedEventHandler(object sender, RoutedEventArgs e)
        {
            this.UpdateWaveLine(false);

            this.sizer.Clip = new RectangleGeometry(new Rect(0, 0, this.sizer.ActualWidth, this.sizer.ActualHeight));
            playMarker.Height = this.sizer.ActualHeight - 4;
        }

        private void ZoomInClickEventHandler(object sender, RoutedEventArgs e)
        {
            this.ZoomLevel++;
        }

        private void ZoomOutClickEventHandler(object sender, RoutedEventArgs e)
        {
            this.ZoomLevel--;
        }

        private void PlayClickEventHandler(object sender, RoutedEventArgs e)
        {
            this.Play();
        }

        /// <summary>
        /// Plays the selection when selecting is on, otherwise the whole file; the overload clamps
        /// int.MaxValue to the sample count.
        /// </summary>
        public void Play()
        {
            int startSample = this.CanSelect ? this.SelectionStartSample : 0;
            int endSample = this.CanSelect ? this.SelectionEndSample : int.MaxValue;
            this.Play(startSample, endSample);
        }

        /// <summary>
        /// Clamps the end to the sample count and plays nothing for a file without data or an empty
        /// or inverted range. A partial range is copied into its own array; for example, samples
        /// 100..300 give a 200-sample array. The samples are then encoded as ADPCM wave data at the
        /// file's rate and handed to SoundPlayerAsync with their duration.
        /// </summary>
        public void Play(int startSample, int endSample)
        {
            if (this.WaveFile == null) return;
            short[] rawSamples = this.WaveFile.RawData;
            if (rawSamples == null) return;
            if (endSample > rawSamples.Length) endSample = rawSamples.Length;
            if (startSample >= endSample) return;

            if (startSample > 0 || endSample < rawSamples.Length)
            {
                var allRawSamples = rawSamples;
                rawSamples = new short[endSample - startSample];
                Array.Copy(allRawSamples, startSample, rawSamples, 0, rawSamples.Length);
            }
            byte[] waveData = Jaltavia.EditVoicepack.DataModel.WaveFile.GetAdpcmWaveData(
                (uint)this.WaveFile.SamplesPerSecond, rawSamples, null);

            // Time to play the file is exactly the number of samples divided by the SampleRate.
            var timeToPlayFile = (double)rawSamples.Length / this.WaveFile.SamplesPerSecond;
            // For example, 22050 samples at 22050 per second give one second.
            SoundPlayerAsync.PlaySound(waveData, null, TimeSpan.FromSeconds(timeToPlayFile));
        }

        private void ScrollBarValueChangedEventHandler(object sender, RoutedEventArgs e)
        {
            // Shifts the wave canvas left by the scroll offset; the scroll bar's range is set in
            // UpdateScrollBarLimits.
            this.translateTransform.X = -this.scrollBar.Value;
        }

        /// <summary>
        /// The content is ZoomLevel times the visible width, so the scroll range is the extra
        /// width. Zoom 3 on a 500-pixel control gives a maximum of 1000 with a 500-pixel viewport,
        /// and zoom 1 gives a range of 0. Arrow steps move an eighth of the visible width.
        /// </summary>
        private void UpdateScrollBarLimits()
        {
            this.scrollBar.Maximum = this.sizer.ActualWidth * (this.ZoomLevel - 1);
            this.scrollBar.SmallChange = this.sizer.ActualWidth / 8;
            if (this.scrollBar.Track != null) this.scrollBar.Track.ViewportSize = this.sizer.ActualWidth;
        }

        /// <summary>
        /// Runs on the UI thread. Under the lock it records size and zoom for the worker, plus a
        /// new snapshot only when the data changed. It then updates the scroll limits and the scale
        /// at once, using the width of the last applied geometry, and finally wakes the worker. The
        /// wave itself catches up when the worker's result arrives.
        /// </summary>
        private void UpdateWaveLine(bool waveDataChanged)
        {
            int sampleLength = 0;
            int samplesPerSecond = 0;
            double alreadyRenderedWidth = 0;
            lock (this.lockObject)
            {
                this.nextControlWidth = this.sizer.ActualWidth;
                this.nextControlHeight = this.sizer.ActualHeight;
                this.nextZoomLevel = this.ZoomLevel;
                if (waveDataChanged)
                {
                    this.nextSnapshot = this.WaveFile == null ? null : this.WaveFile.GetThreadSafeSnapshot();
                }
                if (this.nextSnapshot != null)
                {
                    sampleLength = this.nextSnapshot.LengthEstimate;
                    samplesPerSecond = this.nextSnapshot.SamplesPerSecond;
                }
                alreadyRenderedWidth = this.renderedWidth;
            }
            this.UpdateScrollBarLimits();
            this.UpdateScale(sampleLength, samplesPerSecond, alreadyRenderedWidth);
            this.waveLineMustBeRedrawnEvent.Set();
        }

        /// <summary>
        /// Last nonzero sample rate seen, used when a call passes 0, for instance before a snapshot
        /// reports its rate.
        /// </summary>
        private int lastSamplesPerSecond;
        /// <summary>
        /// Rebuilds the time scale. It removes the previous lines and labels, then, when length,
        /// rate and width are all positive, sets the two scale transforms and draws a line and a
        /// label at each interval. Markers are redrawn at the end in every case, since their
        /// positions depend on scaleToSamples.
        /// </summary>
        private void UpdateScale(int sampleLength, int samplesPerSecond, double alreadyRenderedWidth)
        {
            if (samplesPerSecond == 0) samplesPerSecond = this.lastSamplesPerSecond;
            else this.lastSamplesPerSecond = samplesPerSecond;

            foreach (UIElement ui in this.scaleUIElements)
            {
                this.container.Children.Remove(ui);
            }
            this.scaleUIElements.Clear();

            if (sampleLength > 0 && samplesPerSecond > 0 && this.sizer.ActualWidth > 0)
            {
                if (alreadyRenderedWidth > 0)
                {
                    // Stretches the already drawn geometry to the new total width until the worker
                    // delivers one at the right width. Drawn at 1000 pixels and then zoomed to 3
                    // on 500 pixels, it is scaled by 1.5.
                    this.instantWaveWidthUpdateTransform.ScaleX = this.sizer.ActualWidth * this.ZoomLevel / alreadyRenderedWidth;
                }
                else
                {
                    this.instantWaveWidthUpdateTransform.ScaleX = 1;
                }
                // Pixels per sample over the whole zoomed width, used to place markers.
                this.scaleToSamples.ScaleX = this.sizer.ActualWidth * this.ZoomLevel / sampleLength;
                // The loop steps the interval through 1, 2 and 5 times powers of ten, from 0.001
                // upward: factors 2 and 0 double it, and factor 1 multiplies it by 2.5. It stops
                // at the first interval at least 50 pixels wide. For example, 2 seconds on 500
                // pixels at zoom 1 is 250 pixels per second, so 0.1 s gives 25 pixels and 0.2 s
                // gives 50, and 0.2 is used. Decimal keeps the repeated additions and the labels
                // exact.
                decimal scaleLabelInterval = 0.0005m;
                int lastMultiplicationFactor = 2;
                double sampleLengthInSeconds = (double)sampleLength / samplesPerSecond;

                double pixelsPerSecond = this.sizer.ActualWidth * this.ZoomLevel / sampleLengthInSeconds;
                int minimumPixelsInInterval = 50;
                for (double pixelsInInterval = 0; pixelsInInterval < minimumPixelsInInterval; )
                {
                    if (lastMultiplicationFactor != 1) scaleLabelInterval *= 2;
                    else scaleLabelInterval = scaleLabelInterval * 5/2;

                    lastMultiplicationFactor++;
                    if (lastMultiplicationFactor > 2) lastMultiplicationFactor = 0;

                    pixelsInInterval = (double)scaleLabelInterval * pixelsPerSecond;
                }

                // Lines start one interval in and stop before the end, so none is drawn at 0 or
                // exactly at the file's length. With 0.2 s over 2 s this gives 0.2 to 1.8, with
                // labels such as 0.2s or 1.0s.
                for (decimal t = scaleLabelInterval; t < (decimal)sampleLengthInSeconds; t += scaleLabelInterval)
                {
                    double lineX = (double)t * pixelsPerSecond;
                    Line scaleLine = new Line();
                    this.container.Children.Add(scaleLine);
                    scaleLine.Stroke = new SolidColorBrush(this.scaleColor);
                    scaleLine.StrokeThickness = 1;
                    scaleLine.X1 = lineX;
                    scaleLine.X2 = lineX;
                    scaleLine.Y1 = 0;
                    scaleLine.Y2 = this.sizer.ActualHeight;
                    this.scaleUIElements.Add(scaleLine);

                    Label scaleLabel = new Label();
                    scaleLabel.Content = string.Format("{0:0.0####}s", t);
                    scaleLabel.FontSize = SystemFonts.MessageFontSize * 0.75;
                    scaleLabel.SnapsToDevicePixels = true;
                    // Moves the label to the bottom once its height is known.
                    scaleLabel.SizeChanged += ScaleLabelSizeChanged;
                    scaleLabel.Padding = new Thickness(2);
                    scaleLabel.Margin = new Thickness(0);

                    this.container.Children.Add(scaleLabel);
                    this.scaleUIElements.Add(scaleLabel);
                    Canvas.SetTop(scaleLabel, 0);
                    Canvas.SetLeft(scaleLabel, lineX);
                }
            }
            this.DrawMarkers();
        }

        /// <summary>
        /// Draws each marker as a line over the full height in its MarkerBrush (white while
        /// selected), at its sample scaled to pixels like the selection.
        /// </summary>
        private void DrawMarkers()
        {
            foreach (UIElement ui in this.markerUIElements)
            {
                this.container.Children.Remove(ui);
            }
            this.markerUIElements.Clear();
            if (this.WaveFile == null) return;
            foreach (var marker in this.WaveFile.WaveMarkers)
            {
                // Marker positions are sample indices; at 0.02 pixels per sample, a marker at
                // 22050 is drawn at x 441.
                var x = marker.Position * this.scaleToSamples.ScaleX;
                var markerLine = new Line { X1 = x, X2 = x, Y2 = this.sizer.ActualHeight, Stroke = marker.MarkerBrush, StrokeThickness = 2 };
                this.container.Children.Add(markerLine);
                this.markerUIElements.Add(markerLine);
            }
        }

        /// <summary>
        /// Aligns each label's bottom with the sizer's bottom once layout gives the label a nonzero
        /// height.
        /// </summary>
        private void ScaleLabelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged && e.NewSize.Height > 0)
            {
                Canvas.SetTop((Label)e.OriginalSource, this.sizer.ActualHeight - e.NewSize.Height);
            }
        }
        private Color GetBestColor(IList<Color> usedColors, params Color[] availableColors)
        {
            return this.GetBestColor(usedColors, (IList<Color>)availableColors);
        }

        /// <summary>
        /// Returns the first candidate whose squared RGB distance to every used colour exceeds 2500
        /// (50 squared). It returns the first candidate when none qualifies or no colour is used
        /// yet. For example, against black, DarkGray at 169 on each channel is about 85700 away and
        /// would qualify. Alpha is ignored, and null lists or an empty candidate list throw.
        /// </summary>
        private Color GetBestColor(IList<Color> usedColors, IList<Color> availableColors)
        {
            if (availableColors == null) throw new ArgumentNullException("availableColors");
            if (usedColors == null) throw new ArgumentNullException("usedColors");
            if (availableColors.Count == 0) throw new ArgumentException("At least one available color must be specified");

            Color best = availableColors[0];
            if (usedColors.Count > 0)
            {
                foreach (Color ac in availableColors)
                {
                    var dist = long.MaxValue;
                    foreach (Color uc in usedColors)
                    {
                        var dist2 = ((uc.R - ac.R) * (uc.R - ac.R));
                        dist2 += ((uc.G - ac.G) * (uc.G - ac.G));
                        dist2 += ((uc.B - ac.B) * (uc.B - ac.B));
                        dist = Math.Min(dist, dist2);
                    }
                    if (dist > 50 * 50)
                    {
                        best = ac;
                        break;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Shows a horizontal resize cursor while dragging, or when hovering within reach of a
        /// selection edge or, with marker editing on, of a marker. The event is marked handled in
        /// every case.
        /// </summary>
        private void OverlayQueryCursor(object sender, QueryCursorEventArgs e)
        {
            if (!this.IsReadOnly)
            {
                var mousePosition = (int)Math.Round(e.GetPosition(this.scaledCanvas).X);
                if (this.currentSelectionDrag != SelectionPoint.None || this.selectedMarkerIsDragging) e.Cursor = Cursors.SizeWE;
                else if (!this.IsReadOnly && this.GetSelectionEndPointFromSample(mousePosition) != SelectionPoint.None ||
                    this.CanEditMarkers && this.GetWaveMarkerFromSample(mousePosition) != null)
                {
                    e.Cursor = Cursors.SizeWE;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Decides which selection edge a canvas position grabs. Positions on scaledCanvas are
        /// treated as sample indices, so 5 screen pixels are converted into that unit through
        /// screen coordinates; at 0.02 pixels per sample this is about 250 samples. A position
        /// beyond that reach from both edges grabs nothing. Otherwise the nearer edge wins, and a
        /// tie goes to End.
        /// </summary>
        private SelectionPoint GetSelectionEndPointFromSample(int sampleIndex)
        {
            if (!this.CanSelect) return SelectionPoint.None;
            if (this.IsReadOnly) return SelectionPoint.None;
            // Translate a pixel offset of 5 into the wave scale.
            Point dragOffset = this.scaledCanvas.PointToScreen(new Point(sampleIndex, 0));
            dragOffset.Offset(5, 0);
            double maxSampleOffset = this.scaledCanvas.PointFromScreen(dragOffset).X - sampleIndex;

            var distFromMinSelPoint = Math.Abs(sampleIndex - this.SelectionStartSample);
            var distFromMaxSelPoint = Math.Abs(sampleIndex - this.SelectionEndSample);
            if (distFromMinSelPoint > maxSampleOffset && distFromMaxSelPoint > maxSampleOffset) return SelectionPoint.None;
            if (distFromMinSelPoint < distFromMaxSelPoint) return SelectionPoint.Start;
            return SelectionPoint.End;
        }

        /// <summary>
        /// Returns the marker nearest to the position within the same 5-pixel reach. It returns
        /// null when markers cannot be picked or none is close enough.
        /// </summary>
        private PModWaveMarker GetWaveMarkerFromSample(int sampleIndex)
        {
            if (this.IsReadOnly) return null;
            if (this.WaveFile == null || this.WaveFile.WaveMarkers.Count == 0) return null;

            // Translate a pixel offset of 5 into the wave scale.
            Point dragOffset = this.scaledCanvas.PointToScreen(new Point(sampleIndex, 0));
            dragOffset.Offset(5, 0);
            double maxSampleOffset = this.scaledCanvas.PointFromScreen(dragOffset).X - sampleIndex;

            return this.WaveFile.WaveMarkers
                .Select(marker => new { marker, dist = Math.Abs(sampleIndex - marker.Position) })
                .Where(a => a.dist < maxSampleOffset)
                .OrderBy(a => a.dist)
                .Select(a => a.marker)
                .FirstOrDefault();
        }

        /// <summary>
        /// A right press selects the marker under the cursor, or clears the selection, and
        /// remembers the position for Insert Marker. A left press first tries a selection edge,
        /// which takes precedence, then a marker. That marker becomes SelectedMarker even when
        /// editing is off, but it is dragged only when CanEditMarkers is set. Capturing the mouse
        /// keeps moves and the release coming to the overlay after the cursor leaves it.
        /// </summary>
        private void OverlayMouseDown(object sender, MouseButtonEventArgs e)
        {
            int sampleIndex = (int)Math.Round(e.GetPosition(this.scaledCanvas).X);
            if (e.ChangedButton == MouseButton.Right)
            {
                this.SelectedMarker = this.GetWaveMarkerFromSample(sampleIndex);
                this.contextMenuSampleIndex = sampleIndex;
            }
            if (e.ChangedButton != MouseButton.Left) return;
            this.dragStartSampleIndex = null;
            this.dragMouseOffset = null;
            this.currentSelectionDrag = this.GetSelectionEndPointFromSample(sampleIndex);
            if (this.currentSelectionDrag != SelectionPoint.None)
            {
                this.overlayRectangle.CaptureMouse();
                this.dragStartSampleIndex = (this.currentSelectionDrag == SelectionPoint.End ? this.SelectionEndSample : this.SelectionStartSample);
                e.Handled = true;
            }
            else
            {
                this.SelectedMarker = this.GetWaveMarkerFromSample(sampleIndex); 
                if (this.CanEditMarkers)
                {
                    this.selectedMarkerIsDragging = this.SelectedMarker != null;
                    if (this.selectedMarkerIsDragging)
                    {
                        this.dragStartSampleIndex = this.SelectedMarker.Position;
                        this.overlayRectangle.CaptureMouse();
                        e.Handled = true;
                    }
                }
            }
            // On a grab, dragMouseOffset becomes the distance between the click and the grabbed
            // point, and dragStartSampleIndex stays non-null so later moves are handled.
            if (e.Handled)
            {
                this.dragMouseOffset = sampleIndex - this.dragStartSampleIndex.Value;
                this.dragStartSampleIndex = sampleIndex;
            }
        }


        /// <summary>
        /// Cursor position minus the grab offset, or null when no drag is under way.
        /// </summary>
        private int? GetDragSampleIndex(MouseEventArgs e)
        {
            if (this.dragStartSampleIndex == null || this.dragMouseOffset == null) return null;
            int sampleIndex = (int)Math.Round(e.GetPosition(this.scaledCanvas).X);
            return sampleIndex - this.dragMouseOffset.Value;
        }

        /// <summary>
        /// Applies each move to whichever was grabbed: the selection edge or the selected marker.
        /// </summary>
        private void OverlayMouseMove(object sender, MouseEventArgs e)
        {
            var pos = this.GetDragSampleIndex(e);
            if (pos == null) return;

            if (this.currentSelectionDrag != SelectionPoint.None)
            {
                this.SetSelectionEndPoint(pos.Value);
                e.Handled = true;
            }
            else if (this.selectedMarkerIsDragging)
            {
                this.SetMarkerPosition(pos.Value);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Applies the final position and ends the drag. After a marker drag, the file is played
        /// from its start up to the marker's new position. Drag state is cleared only when one of
        /// the two drags was ended.
        /// </summary>
        private void OverlayMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            var pos = this.GetDragSampleIndex(e);
            if (pos == null) return;

            if (this.currentSelectionDrag != SelectionPoint.None)
            {
                this.SetSelectionEndPoint(pos.Value);
                this.overlayRectangle.ReleaseMouseCapture();
                this.currentSelectionDrag = SelectionPoint.None;
                e.Handled = true;
            }
            if (this.selectedMarkerIsDragging)
            {
                this.SetMarkerPosition(pos.Value);
                this.overlayRectangle.ReleaseMouseCapture();
                this.selectedMarkerIsDragging = false;
                this.Play(0,this.SelectedMarker.Position );
                e.Handled = true;
            }
            if (e.Handled)
            {
                this.dragStartSampleIndex = null;
                this.dragMouseOffset = null;
            }
        }

        /// <summary>
        /// Clamps the marker to 0..SampleLength-1; with 1000 samples, a drag to 1500 leaves it at
        /// 999.
        /// </summary>
        private void SetMarkerPosition(int sampleIndex)
        {
            if (sampleIndex < 0) sampleIndex = 0;
            if (sampleIndex >= this.WaveFile.SampleLength) sampleIndex = (int)this.WaveFile.SampleLength - 1;
            this.SelectedMarker.Position = sampleIndex;
        }

        /// <summary>
        /// Keeps the dragged edge at least one sample from the other edge and inside the file
        /// before setting it; the property coercion then applies its own limits.
        /// </summary>
        private void SetSelectionEndPoint(int sampleIndex)
        {
            switch (this.currentSelectionDrag)
            {
                case SelectionPoint.Start:
                    if (sampleIndex >= this.SelectionEndSample) sampleIndex = this.SelectionEndSample - 1;
                    if (sampleIndex < 0) sampleIndex = 0;
                    this.SelectionStartSample = sampleIndex;
                    break;
                case SelectionPoint.End:
                    if (sampleIndex <= this.SelectionStartSample) sampleIndex = this.SelectionStartSample + 1;
                    if (sampleIndex > this.WaveFile.SampleLength) sampleIndex = (int)this.WaveFile.SampleLength;
                    this.SelectionEndSample = sampleIndex;
                    break;
            }
        }

        #region IWeakEventListener Members

        /// <summary>
        /// A RawData change on the file takes a new snapshot and redraws the wave. Any change
        /// reported by the marker list, including relayed changes of single markers, redraws the
        /// markers. Other file properties are ignored, and every event is reported as handled.
        /// </summary>
        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (managerType == typeof(WeakPropertyChangedEventManager) && sender == this.WaveFile)
            {
                var propertyChangedArgs = (PropertyChangedEventArgs)e;

                switch (propertyChangedArgs.PropertyName)
                {
                    case "RawData":
                        this.UpdateWaveLine(true);
                        break;
                }
            }
            else if (this.WaveFile != null && sender == this.WaveFile.WaveMarkers)
            {
                this.DrawMarkers();
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Insert needs marker editing, a writable control and a non-empty file. Delete
        /// additionally needs a selected marker, so it is never enabled when Insert is not.
        /// </summary>
        private void ContextMenuOpenedHandler(object sender, RoutedEventArgs e)
        {
            insertMarkerMenuItem.IsEnabled = CanEditMarkers && !IsReadOnly && WaveFile != null && WaveFile.SampleLength > 0;
            deleteMarkerMenuItem.IsEnabled = insertMarkerMenuItem.IsEnabled && SelectedMarker != null;
        }

        /// <summary>
        /// Adds a marker at the last right-press position and makes it the selected marker.
        /// </summary>
        private void InsertMarkerMenuItemClickHandler(object sender, RoutedEventArgs e)
        {
            SelectedMarker = WaveFile.WaveMarkers.AddNewItem(contextMenuSampleIndex, true);
        }

        /// <summary>
        /// Removes the selected marker from the file's marker list and clears the selection.
        /// </summary>
        private void DeleteMarkerMenuItemClickHandler(object sender, RoutedEventArgs e)
        {
            if (SelectedMarker != null)
            {
                WaveFile.WaveMarkers.RemoveExistingItem(SelectedMarker);
                SelectedMarker = null;
            }
        }
    }
}
