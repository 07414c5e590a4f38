using System.Windows;

namespace Jaltavia.EditVoicepack.Client
{
    ///<summary>Interaction logic for TextReportWindow.xaml.</summary>
    public partial class TextReportWindow: Window
    {
        ///<summary>Initializes a new instance of the <see cref="TextReportWindow"/> class.</summary>
        public TextReportWindow()
        {
            // This loads the window layout defined in TextReportWindow.xaml.
            this.InitializeComponent();
        }

        ///<summary>Handles the click event for the close button.</summary>
        ///<param name="sender">The Close button.</param>
        ///<param name="e">The click event.</param>
        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            // The Close button only closes the window; it sets no DialogResult.
            this.Close();
        }
    }
}
