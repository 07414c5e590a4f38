using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Jaltavia.EditVoicepack.BackendData;

namespace Jaltavia.EditVoicepack.Client.BasicUI
{
    /// <summary>
    /// Support links from the backend plus the step-by-step help of ExceptionControl (support page,
    /// forum, e-mail, troubleshooting upload), shown without an error.
    /// </summary>
    public partial class SupportPage
    {
        public SupportPage()
        {
            InitializeComponent();

            ShowLink(homepageLink, DirectUri.HomepageUriId);
            ShowLink(tutorialsLink, DirectUri.TutorialsUriId);
        }

        /// <summary>
        /// A link stays hidden unless the backend knows its address.
        /// </summary>
        private static async void ShowLink(TextBlock link, string uriId)
        {
            var uri = await DirectUris.TryGetUrl(uriId);
            if (!string.IsNullOrEmpty(uri))
            {
                ((Hyperlink)link.Inlines.FirstInline).NavigateUri = new Uri(uri);
                link.Visibility = Visibility.Visible;
            }
        }

        private void HyperlinkClickEventHandler(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is Hyperlink hyperlink)
            {
                System.Diagnostics.Process.Start(hyperlink.NavigateUri.AbsoluteUri);
            }
        }
    }
}
