namespace Jaltavia.EditVoicepack.Client.UploadModificationWizard
{
    /// <summary>
    /// Asks for the e-mail address at which reviewers can reach the uploader.
    /// </summary>
    public partial class UploadModificationEmailPage
    {
        public UploadModificationEmailPage()
        {
            InitializeComponent();
        }
    }
}
