/*
 * Code-behind for the loading screen. It shows the assembly version, lets loading code update a
 * progress line from any thread, and fills in the homepage link once its address is looked up.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using Jaltavia.EditVoicepack.BackendData;

namespace Jaltavia.EditVoicepack.Client.BasicUI
{
    public partial class LoadPage
    {
        public LoadPage()
        {
            this.InitializeComponent();

            string versionString = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (versionString.EndsWith(".0"))
            {
                versionString = versionString.Substring(0, versionString.Length - 2);
            }
            this.versionTextBlock.Text = "Version: " + versionString;

            this.UpdateHomepageLink();
        }

        /// <summary>
        /// Posts the change to the page's dispatcher, so callers need not be on the UI thread.
        /// </summary>
        public void SetProgressText(string text)
        {
            Action action = delegate { this.loadProgressText.Text = text; };
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);
        }

        public void HyperlinkClickEventHandler(object sender, RoutedEventArgs e)
        {
            var hyperlink = (e.OriginalSource as Hyperlink);
            if (hyperlink != null)
            {
                System.Diagnostics.Process.Start(hyperlink.NavigateUri.AbsoluteUri);
            }
        }

        /// <summary>
        /// async void; the link keeps its existing target when the lookup returns null or an empty
        /// string.
        /// </summary>
        public async void UpdateHomepageLink()
        {
            var uri = await DirectUris.TryGetUrl("HOMEPAGE");
            if(!string.IsNullOrEmpty(uri))
            {
                this.homepageHyperlink.NavigateUri = new Uri(uri);
            }
        }
    }
}
