namespace Jaltavia.EditVoicepack.Client.BasicUI
{
    /// <summary>
    /// The step-by-step help of ExceptionControl (support page, forum and e-mail links from the
    /// backend, troubleshooting upload), shown without an error.
    /// </summary>
    public partial class SupportPage
    {
        public SupportPage()
        {
            InitializeComponent();
        }
    }
}
