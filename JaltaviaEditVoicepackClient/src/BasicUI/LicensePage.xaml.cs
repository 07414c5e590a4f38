/*
 * Code-behind for the license page. It loads the licence text from an embedded RTF resource and
 * adjusts its buttons depending on whether it appears at startup or from the main menu. Typing a
 * key assigns it to the shared license instance; a rejected key shows an error message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Jaltavia.EditVoicepack.Client.BasicUI
{
    public partial class LicensePage
    {
        /// <summary>
        /// At startup, Back and Cancel are disabled. From the menu, Next is enabled only while
        /// IsLicensed is true and reads Done when no evaluation content is applied.
        /// </summary>
        public LicensePage(bool isStartScreen, bool isEvalApplied)
        {
            InitializeComponent();

            this.IsOpenedFromStartScreen = isStartScreen;

            using (Stream richTextFormatStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jaltavia.EditVoicepack.Client.DataFiles.License.rtf"))
            {
                this.EulaRichTextBox.Selection.Load(richTextFormatStream, DataFormats.Rtf);
            }

            if (isStartScreen)
            {
                this.BackButtonEnabled = false;
                this.CancelButtonEnabled = false;
            }
            else
            {
                this.SetBinding(WizardPage.NextButtonEnabledProperty, new System.Windows.Data.Binding("IsLicensed") { Source = EditVoicepackLicense.Instance });
                if (!isEvalApplied) {
                    this.NextButtonText = "Done";
                }
                // In this mode the instruction text refers to Back instead of Next.
                this.KeepEvalTextBlock.Text = this.KeepEvalTextBlock.Text.Replace("Next", "Back"); 
            }
        }

        public bool IsOpenedFromStartScreen { get; private set; }

        /// <summary>
        /// Blank input clears the error text. Otherwise the LicenseKey setter checks the key, and
        /// any exception it throws shows the message.
        /// </summary>
        private void OnLicenseKeyTextChanged(object sender, TextChangedEventArgs e)
        {
            var licenseBox = (TextBox)sender;
            if (String.IsNullOrEmpty(licenseBox.Text.Trim()))
            {
                this.LicenseKeyErrorTextBlock.Text = "";
            }
            else
            {
                try
                {
                    EditVoicepackLicense.Instance.LicenseKey = licenseBox.Text;
                }
                catch
                {
                    this.LicenseKeyErrorTextBlock.Text = "The licence key is not valid or only parts of it has been pasted above.";
                }
            }
        }

        /// <summary>
        /// Opens the hyperlink's absolute address with the system's default handler.
        /// </summary>
        public void HyperlinkClickEventHandler(object sender, RoutedEventArgs e)
        {
            var hyperlink = (e.OriginalSource as Hyperlink);
            if (hyperlink != null)
            {
                System.Diagnostics.Process.Start(hyperlink.NavigateUri.AbsoluteUri);
            }
        }
    }
}
