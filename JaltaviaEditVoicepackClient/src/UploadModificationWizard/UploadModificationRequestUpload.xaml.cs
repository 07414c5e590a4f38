namespace Jaltavia.EditVoicepack.Client.UploadModificationWizard
{
    /// <summary>
    /// Checks with the server whether the modification may be uploaded; the wizard moves on by itself once it may.
    /// </summary>
    public partial class UploadModificationRequestUpload
    {
        public UploadModificationRequestUpload()
        {
            InitializeComponent();
        }
    }
}
