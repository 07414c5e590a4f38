/*
 * Hosts an ordered list of WizardPage objects in a window, builds a framed view with a header for
 * each page shown, and slides between pages with short fade animations. AddPage shows the first
 * page added. The Next and Previous handlers move through the list via the overridable GetNextPage
 * and GetPreviousPage, and all navigation ends in SetPage. SetPage also reports how long each page
 * was viewed, through CompletePageViewTelemetry. The Closing handler lets the current page delay
 * closing before the last page view is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shell;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.Client.Extensions;
using SystemColors = System.Windows.SystemColors;

namespace Jaltavia.EditVoicepack.Client
{
    public partial class WizardWindow : Window
    {
        /// <summary>
        /// Shown 48 px high in every page header, and at the top right of the start image on start
        /// pages.
        /// </summary>
        public static readonly DependencyProperty IconImageProperty =
            DependencyProperty.Register("IconImage", typeof(ImageSource), typeof(WizardWindow));

        /// <summary>
        /// Side image for pages with IsStartPage; when it is null, the start page is drawn without
        /// the side column.
        /// </summary>
        public static readonly DependencyProperty StartImageProperty =
            DependencyProperty.Register("StartImage", typeof(ImageSource), typeof(WizardWindow));

        /// <summary>
        /// List order defines forward and backward. currentPage stays null until the first SetPage.
        /// </summary>
        List<WizardPage> pages = new List<WizardPage>();
        WizardPage currentPage = null;

        /// <summary>
        /// Content wrappers that are animating out and will be removed from contentArea, oldest
        /// first. One is dequeued each time a transition's fade animation completes.
        /// </summary>
        Queue<UIElement> animationCleanup = new Queue<UIElement>();

        /// <summary>
        /// originatingPageType becomes the predecessor reported for the first page view.
        /// </summary>
        public WizardWindow(Type originatingPageType)
        {
            // The telemetry information keeps track of how often a given page
            // was the last one to be visited before the one being set here.
            lastPageType = originatingPageType;

            InitializeComponent();

            uacShieldIcon.Source = MainForm.UacIcon;

            // Once loaded, overlay the layout with the check for a running
            // flight simulator.
            Loaded += (sender, args) => OverlayAdorner<RunningFlightSimulatorDetected>.Overlay(LayoutRoot, new RunningFlightSimulatorDetected(this));
        }

        public ImageSource IconImage
        {
            get { return (ImageSource)GetValue(IconImageProperty); }
            set { SetValue(IconImageProperty, value); }
        }

        public ImageSource StartImage
        {
            get { return (ImageSource)GetValue(StartImageProperty); }
            set { SetValue(StartImageProperty, value); }
        }

        #region Page navigation

        /// <summary>
        /// Shows the specified WizardPage, rendered with surrounding
        /// styled information. Can animate lateral movement transitions.
        /// </summary>
        internal void SetPage(WizardPage page, bool showAnimation = true)
        {
            if (page == null) throw new ArgumentNullException("page");

            // Choosing the page already shown does nothing, so navigating past either end of the
            // list is a no-op.
            if (page != currentPage)
            {
                // set/determine a unique ID for the new page.
                // when the window is opened, it is given the type of WizardPage()
                // that it was opened from. Track changes away from that one too.
                Type pageType = page.GetType();
                // A plain WizardPage only wraps a control, so its content's type identifies the
                // step; such pages need non-null Content here.
                if (pageType == typeof(WizardPage))
                    pageType = page.Content.GetType();

                // Runs before the view is swapped, so the time counted for the outgoing page ends
                // now.
                CompletePageViewTelemetry(pageType);
                
                int oldPageIndex = -1;
                int newPageIndex = -1;

                // These indexes pick the slide direction, and a page not in the list gives -1. For
                // example, leaving index 2 for a page not in the list tests 2 < -1, which is
                // false, so it slides in backward. With no current page, or with one already
                // removed from the list, oldPageIndex stays -1 and the view is swapped without
                // animation.
                if (currentPage != null)
                    oldPageIndex = pages.IndexOf(currentPage);
                newPageIndex = pages.IndexOf(page);

                DockPanel outerContentControl = new DockPanel();
                outerContentControl.Style = (Style)Resources["BackgroundFilled"];
                // Each wrapper gets its own TranslateTransform; the animation branches below cast
                // RenderTransform to this type when sliding.
                outerContentControl.RenderTransform = new TranslateTransform(0, 0);

                DockPanel innerContentControl = new DockPanel();
                innerContentControl.Margin = new Thickness(8);

                #region page title header

                TextBlock pageTitle = new TextBlock();
                Binding titleBinding = new Binding("Title");
                titleBinding.Source = page;
                pageTitle.SetBinding(TextBlock.TextProperty, titleBinding);
                pageTitle.FontWeight = FontWeights.Bold;
                pageTitle.TextWrapping = TextWrapping.Wrap;

                TextBlock pageDescription = new TextBlock();
                Binding descriptionBinding = new Binding("Description");
                descriptionBinding.Source = page;
                pageDescription.SetBinding(TextBlock.TextProperty, descriptionBinding);
                pageDescription.TextWrapping = TextWrapping.Wrap;

                // Start pages: an optional side image with the icon over its top right, then a
                // title 1.5 times larger and the description above the content.
                if (page.IsStartPage)
                {
                    ImageSource sideImage = StartImage;
                    if (sideImage != null)
                    {
                        Grid outerImage = new Grid();
                        outerImage.SetValue(DockPanel.DockProperty, Dock.Left);

                        Image theImage = new Image();
                        theImage.Source = sideImage;
                        outerImage.Children.Add(theImage);

                        Image iconImage = new Image();
                        iconImage.HorizontalAlignment = HorizontalAlignment.Right;
                        iconImage.VerticalAlignment = VerticalAlignment.Top;
                        iconImage.Margin = new Thickness(12);
                        iconImage.Source = IconImage;
                        iconImage.Height = 48;
                        outerImage.Children.Add(iconImage);

                        outerContentControl.Children.Add(outerImage);
                    }

                    outerContentControl.Children.Add(innerContentControl);

                    pageTitle.SetValue(DockPanel.DockProperty, Dock.Top);
                    // Scales the TextBlock's default font size.
                    pageTitle.FontSize *= 1.5;
                    pageTitle.Margin = new Thickness(0, 10, 0, 20);
                    innerContentControl.Children.Add(pageTitle);

                    pageDescription.SetValue(DockPanel.DockProperty, Dock.Top);
                    pageDescription.Margin = new Thickness(0, 0, 0, 8);
                    innerContentControl.Children.Add(pageDescription);
                }
                else
                {
                    // Other pages: a header bar with the icon on the right, the title and an
                    // indented description, then a one-pixel divider above the content.
                    DockPanel outerPageHeader = new DockPanel();
                    // Dragging the header moves the window; DragMove needs the left button held,
                    // which this event ensures.
                    outerPageHeader.MouseLeftButtonDown += (sender, args) => DragMove();
                    outerPageHeader.SetValue(DockPanel.DockProperty, Dock.Top);
                    outerContentControl.Children.Add(outerPageHeader);

                    Image iconImage = new Image();
                    iconImage.Source = IconImage;
                    iconImage.Height = 48;
                    iconImage.Margin = new Thickness(4);
                    iconImage.SetValue(DockPanel.DockProperty, Dock.Right);
                    outerPageHeader.Children.Add(iconImage);

                    pageTitle.SetValue(DockPanel.DockProperty, Dock.Top);
                    pageTitle.FontSize *= 1.1;
                    pageTitle.Margin = new Thickness(12, 8, 0, 0);
                    outerPageHeader.Children.Add(pageTitle);

                    pageDescription.Margin = new Thickness(30, 0, 0, 0);
                    outerPageHeader.Children.Add(pageDescription);

                    Canvas divider = new Canvas();
                    divider.Height = 1;
                    divider.SetValue(DockPanel.DockProperty, Dock.Top);
                    divider.Background = new SolidColorBrush(SystemColors.ControlColor);
                    outerContentControl.Children.Add(divider);

                    outerContentControl.Children.Add(innerContentControl);
                    innerContentControl.Margin = new Thickness(30, 8, 30, 8);
                }

                #endregion

                // A WPF element can have only one parent, so a page shown earlier is detached from
                // its previous wrapper before being added to the new one.
                if (page.Parent != null)
                    (page.Parent as Panel).Children.Remove(page);
                innerContentControl.Children.Add(page);

                // Clearing also drops any wrappers that are still fading out.
                if (oldPageIndex < 0 || !showAnimation)
                {
                    // this is our first page, or no animation is wanted.
                    contentArea.Children.Clear();
                    contentArea.Children.Add(outerContentControl);
                }
                else if (oldPageIndex < newPageIndex)
                {
                    // shift to the left, going forward.
                    int i = contentArea.Children.Count - 1;
                    // Finds the topmost child that is not already leaving. Example: children are
                    // [P2, P1] with P1 still fading out, and P3 is requested. i starts at 1 and P1
                    // is skipped; at i=0 the loop stops on P2. P3 is then inserted at 0, giving
                    // [P3, P2, P1].
                    while (i >= 0)
                    {
                        if (!animationCleanup.Contains(contentArea.Children[i]))
                            break;

                        i--;
                    }

                    UIElement oldContent = contentArea.Children[i];
                    // Inserting below the old content keeps it on top, so it fades and slides 200
                    // px left to reveal the new page underneath.
                    contentArea.Children.Insert(i, outerContentControl);
                    // FillBehavior.Stop returns opacity and offset to their base values at the
                    // end. The element itself is removed in AnimationCompleted when the fade ends.
                    DoubleAnimation fadeOut = new DoubleAnimation(1, 0,
                        new Duration(TimeSpan.FromSeconds(0.4)), FillBehavior.Stop);
                    // Only the fade signals completion, so each transition dequeues exactly one
                    // element.
                    fadeOut.Completed += AnimationCompleted;
                    // Full acceleration: the old page starts slowly and leaves fast.
                    fadeOut.AccelerationRatio = 1.0;
                    DoubleAnimation moveLeft = new DoubleAnimation(0, -200,
                        fadeOut.Duration, FillBehavior.Stop);
                    moveLeft.AccelerationRatio = 1.0;

                    TranslateTransform trans = (TranslateTransform)oldContent.RenderTransform;
                    // Queued before the animation starts, so the Completed handler finds it.
                    animationCleanup.Enqueue(oldContent);
                    oldContent.BeginAnimation(OpacityProperty, fadeOut);
                    trans.BeginAnimation(TranslateTransform.XProperty, moveLeft);
                }
                else
                {
                    // shift to the right, going backward.
                    for (int i = contentArea.Children.Count - 1; i >= 0; i--)
                    {
                        // Going back, the topmost child that is not already leaving is only queued
                        // for removal; it stays still underneath the new page.
                        if (!animationCleanup.Contains(contentArea.Children[i]))
                        {
                            animationCleanup.Enqueue(contentArea.Children[i]);
                            break;
                        }
                    }

                    // Added last, so the new page is drawn on top. It fades in from 0 and slides
                    // from -200 px to its place, and the deceleration makes it settle slowly.
                    contentArea.Children.Add(outerContentControl);
                    DoubleAnimation fadeIn = new DoubleAnimation(0, 1,
                        new Duration(TimeSpan.FromSeconds(0.4)), FillBehavior.Stop);
                    fadeIn.Completed += AnimationCompleted;
                    fadeIn.DecelerationRatio = 1.0;
                    DoubleAnimation moveCenter = new DoubleAnimation(-200, 0,
                        fadeIn.Duration, FillBehavior.Stop);
                    moveCenter.DecelerationRatio = 1.0;

                    TranslateTransform trans = (TranslateTransform)(outerContentControl.RenderTransform);
                    outerContentControl.BeginAnimation(OpacityProperty, fadeIn);
                    trans.BeginAnimation(TranslateTransform.XProperty, moveCenter);
                }

                // Set only after the view is built. Making the page the DataContext lets bindings
                // on the window resolve against the page's properties.
                currentPage = page;
                DataContext = page;
                // Hook for subclasses; the base version does nothing.
                CurrentPageChanged();

                // Reset any taskbar progress indication left over from the previous page.
                TaskbarItemInfo info = Application.Current.MainWindow.TaskbarItemInfo;
                // This is the application's main window, not necessarily this wizard, and it may
                // have no TaskbarItemInfo.
                if (info != null)
                {
                    info.ProgressState = TaskbarItemProgressState.None;
                    info.ProgressValue = 0;
                }
            }
        }

        /// <summary>
        /// Called when the current page changes due to page navigation or something.
        /// </summary>
        protected virtual void CurrentPageChanged()
        {
        }

        /// <summary>
        /// lastPageType is the predecessor of the page being viewed and currentPageType is that
        /// page. lastPageChange is when the page became visible, and it is null until the first
        /// page is set.
        /// </summary>
        Type lastPageType, currentPageType;
        DateTime? lastPageChange;
        /// <summary>
        /// Worked case: the window is opened from type X, shows P1 and then P2, and is then closed.
        /// SetPage(P1) sends no event because no time is recorded yet; the predecessor stays X and
        /// a context is pushed. SetPage(P2) reports P1 with predecessor X, next page P2 and the
        /// elapsed time, then pops a context, and the predecessor becomes P1. Closing passes null:
        /// P2 is reported after P1, a context is popped and none is pushed, so pushes and pops stay
        /// paired.
        /// </summary>
        void CompletePageViewTelemetry(Type nextPageType)
        {
            // Send a PageView event for the page we're leaving.
            if (lastPageChange.HasValue)
            {
                Telemetry.TrackPageView(currentPageType, lastPageType, nextPageType,
                    DateTime.UtcNow - lastPageChange.Value);

                // Remove the context for actions completed in that page.
                Telemetry.PopPageContext();
            }

            // Set values for next call. Before the first page there is no current page, so the
            // originating page type stays the predecessor.
            lastPageType = currentPageType ?? lastPageType;
            currentPageType = nextPageType;
            lastPageChange = DateTime.UtcNow;

            // Add a context for actions completed in the next page, if any.
            if (nextPageType != null)
                Telemetry.PushPageContext();
        }

        /// <summary>
        /// Removes the oldest leaving element. This matches the right one because every transition
        /// lasts the same 0.4 s, so fades finish in the order they were queued.
        /// </summary>
        void AnimationCompleted(object sender, EventArgs e)
        {
            contentArea.Children.Remove(animationCleanup.Dequeue());
        }

        /// <summary>
        /// Setting goes through SetPage, so it animates and rejects null.
        /// </summary>
        protected WizardPage CurrentPage
        {
            get { return currentPage; }
            set
            {
                SetPage(value);
            }
        }

        /// <summary>
        /// Later pages are only appended; the shown page stays the same.
        /// </summary>
        public void AddPage(WizardPage page)
        {
            pages.Add(page);

            if (pages.Count == 1)
            {
                // When the first page is added to the wizard,
                // then that is effectively the new current page.
                SetPage(page);
            }
        }

        /// <summary>
        /// Does not change the shown page. Inserting before it shifts the indexes, which affects
        /// the next slide direction.
        /// </summary>
        public void InsertPage(int index, WizardPage page)
        {
            pages.Insert(index, page);
        }

        public int NumberOfPages
        {
            get { return pages.Count(); }
        }

        /// <summary>
        /// If the shown page is removed, the window first steps back to the previous page. When
        /// that page is first in the list, GetPreviousPage returns it unchanged and SetPage does
        /// nothing. Returns whether the page was in the list.
        /// </summary>
        public bool RemovePage(WizardPage page)
        {
            if (CurrentPage == page)
            {
                SetPage(GetPreviousPage(currentPage));
            }

            return pages.Remove(page);
        }

        /// <summary>
        /// First page of type T or a subclass in list order; First throws InvalidOperationException
        /// if there is none.
        /// </summary>
        protected T GetPage<T>() where T : WizardPage
        {
            return pages.OfType<T>().First();
        }

        /// <summary>
        /// Same lookup, but returns null when no page matches.
        /// </summary>
        protected T TryGetPage<T>() where T : WizardPage
        {
            return pages.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Drops every page after the shown one; the shown page must be in the list for the loop to
        /// stop.
        /// </summary>
        protected void ClearFollowingPages()
        {
            while(pages.Last() != currentPage)
                pages.RemoveAt(pages.Count - 1);
        }

        protected void AddPage(string title, string description, Control content)
        {
            AddPage(new WizardPage(title, description, content));
        }

        /// <summary>
        /// Wraps navigation in a telemetry command context. Failures, including those from
        /// GetNextPage overrides, are shown in an exception dialog instead of leaving the handler.
        /// </summary>
        void NextPageExecuted(object sender, RoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Next Page"))
            {
                try
                {
                    SetPage(GetNextPage(currentPage));
                }
                catch (Exception exc)
                {
                    ExceptionDialog.Show(this, exc);
                }
            }
        }

        /// <summary>
        /// Same as NextPageExecuted, but moving backward.
        /// </summary>
        void PreviousPageExecuted(object sender, RoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Previous Page"))
            {
                try
                {
                    SetPage(GetPreviousPage(currentPage));
                }
                catch (Exception exc)
                {
                    ExceptionDialog.Show(this, exc);
                }
            }
        }
        
        /// <summary>
        /// Default forward step: the next page in list order, or the same page at the end, which
        /// SetPage ignores. A page not in the list gives index -1, so the first page is returned.
        /// Subclasses can override this to skip or choose pages.
        /// </summary>
        protected virtual WizardPage GetNextPage(WizardPage currentPage)
        {
            WizardPage newPage = currentPage;
            int currentIndex = pages.IndexOf(currentPage);
            if (currentIndex + 1 < pages.Count)
                newPage = pages[currentIndex + 1];
            return newPage;
        }

        /// <summary>
        /// Default backward step: the previous page, or the same page at index 0. A page not found
        /// gives -1 - 1 = -2, which fails the test, so the same page is returned.
        /// </summary>
        protected virtual WizardPage GetPreviousPage(WizardPage currentPage)
        {
            WizardPage newPage = currentPage;
            int currentIndex = pages.IndexOf(currentPage);
            if (currentIndex - 1 >= 0)
                newPage = pages[currentIndex - 1];
            return newPage;
        }

        #endregion

        /// <summary>
        /// The page receives Close as its callback, so it can close the window later, which runs
        /// this handler again.
        /// </summary>
        void WindowClosingEventHandler(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Let the current page decide whether closing is cancelled for now;
            // it calls back when the window can close.
            var current = CurrentPage;
            if (current != null)
            {
                // Replaces any earlier Cancel value with the page's decision.
                e.Cancel = current.CancelWindowClosing(Close);
            }

            // Only when the window really closes: the final page view is sent with no next page,
            // its context is popped, and telemetry is flushed.
            if (!e.Cancel)
            {
                CompletePageViewTelemetry(null);
                ApplicationInsightsTelemetry.Flush();
            }
        }
    }
}
