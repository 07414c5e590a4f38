namespace Jaltavia.EditVoicepack.Client.UploadModificationWizard
{
    /// <summary>
    /// Shows what will be uploaded; leaving it with Next starts the upload.
    /// </summary>
    public partial class UploadModificationSummaryPage
    {
        public UploadModificationSummaryPage()
        {
            InitializeComponent();
        }
    }
}
