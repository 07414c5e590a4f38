/*
 * A UserControl that carries one wizard step: its content, plus dependency properties that the
 * hosting wizard window reads to draw the page header and set up the navigation. The window binds
 * its header text to Title and Description and picks the start-page layout from IsStartPage. It
 * also makes the shown page its DataContext, so the button-related properties can be reached
 * through bindings. The constructors set the navigation defaults, and subclasses can override
 * CancelWindowClosing to hold the window open until they are ready.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jaltavia.EditVoicepack.Client
{
    public class WizardPage : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the string properties default to null and the plain bool
        /// properties to false until the constructor assigns them.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(WizardPage));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register("Description", typeof(string), typeof(WizardPage));

        /// <summary>
        /// Not set by the constructor, so it stays false unless a page turns it on. When true, the
        /// window uses the start layout with a side image and a larger title instead of the header
        /// bar.
        /// </summary>
        public static readonly DependencyProperty IsStartPageProperty =
            DependencyProperty.Register("IsStartPage", typeof(bool), typeof(WizardPage));

        public static readonly DependencyProperty DisplayNavigationPanelProperty =
            DependencyProperty.Register("DisplayNavigationPanel", typeof(bool), typeof(WizardPage));

        public static readonly DependencyProperty NextButtonEnabledProperty =
            DependencyProperty.Register("NextButtonEnabled", typeof(bool), typeof(WizardPage));

        public static readonly DependencyProperty NextButtonTextProperty =
            DependencyProperty.Register("NextButtonText", typeof(string), typeof(WizardPage));

        /// <summary>
        /// The only property given explicit metadata; its default of false matches the implicit
        /// bool default of the others.
        /// </summary>
        public static readonly DependencyProperty UacShieldOnNextButtonProperty =
            DependencyProperty.Register("UacShieldOnNextButton", typeof(bool), typeof(WizardPage), new UIPropertyMetadata(false));

        public static readonly DependencyProperty BackButtonEnabledProperty =
            DependencyProperty.Register("BackButtonEnabled", typeof(bool), typeof(WizardPage));

        public static readonly DependencyProperty CancelButtonEnabledProperty =
            DependencyProperty.Register("CancelButtonEnabled", typeof(bool), typeof(WizardPage));

        /// <summary>
        /// These are local values, which in WPF take precedence over style setters. A style
        /// therefore cannot change these five defaults; assign the properties directly instead.
        /// </summary>
        public WizardPage()
        {
            NextButtonText = "Next >";
            NextButtonEnabled = true;
            BackButtonEnabled = true;
            CancelButtonEnabled = true;
            DisplayNavigationPanel = true;
        }

        /// <summary>
        /// Wraps an existing control as the page content. When such a plain WizardPage is shown,
        /// the window records the content's type rather than WizardPage for page-view telemetry,
        /// which keeps wrapped steps apart.
        /// </summary>
        public WizardPage(string title, string description, Control hostedControl)
            : this()
        {
            Title = title;
            Description = description;
            Content = hostedControl;
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public bool IsStartPage
        {
            get { return (bool)GetValue(IsStartPageProperty); }
            set { SetValue(IsStartPageProperty, value); }
        }

        public bool DisplayNavigationPanel
        {
            get { return (bool)GetValue(DisplayNavigationPanelProperty); }
            set { SetValue(DisplayNavigationPanelProperty, value); }
        }

        public bool NextButtonEnabled
        {
            get { return (bool)GetValue(NextButtonEnabledProperty); }
            set { SetValue(NextButtonEnabledProperty, value); }
        }

        public string NextButtonText
        {
            get { return (string)GetValue(NextButtonTextProperty); }
            set { SetValue(NextButtonTextProperty, value); }
        }

        public bool UacShieldOnNextButton
        {
            get { return (bool)GetValue(UacShieldOnNextButtonProperty); }
            set { SetValue(UacShieldOnNextButtonProperty, value); }
        }

        public bool BackButtonEnabled
        {
            get { return (bool)GetValue(BackButtonEnabledProperty); }
            set { SetValue(BackButtonEnabledProperty, value); }
        }

        public bool CancelButtonEnabled
        {
            get { return (bool)GetValue(CancelButtonEnabledProperty); }
            set { SetValue(CancelButtonEnabledProperty, value); }
        }

        /// <summary>
        /// Return true to keep the window open for now. The page must then invoke the callback
        /// (the wizard window's Close, or the application window's return to the main menu) once
        /// closing may go ahead. The base page never blocks closing.
        /// </summary>
        public virtual bool CancelWindowClosing(System.Action callbackWhenWindowCanClose)
        {
            // Returning false lets the window close at once; the base page neither stores nor
            // calls the callback.
            return false;
        }
    }
}
