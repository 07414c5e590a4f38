using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Jaltavia.EditVoicepack.Client.BasicUI
{
    /// <summary>
    /// The basic UI's menu. ApplicationWindow attaches its handlers to the tiles and the license
    /// link, and reloads the data in review mode when the review toggle changes.
    /// </summary>
    public partial class MainMenuPage
    {
        public MainMenuPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised each time the user switches the review toggle.
        /// </summary>
        public event Action IsReviewEnabledChanged;

        public bool IsReviewEnabled => ReviewCheckBox.IsChecked == true;

        private void ReviewCheckBoxClick(object sender, RoutedEventArgs e)
        {
            IsReviewEnabledChanged?.Invoke();
        }

        private void DownloadHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
        }
    }
}
