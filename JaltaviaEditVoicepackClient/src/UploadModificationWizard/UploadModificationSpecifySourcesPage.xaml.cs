namespace Jaltavia.EditVoicepack.Client.UploadModificationWizard
{
    /// <summary>
    /// Asks where the modification's recordings and pronunciation come from.
    /// </summary>
    public partial class UploadModificationSpecifySourcesPage
    {
        public UploadModificationSpecifySourcesPage()
        {
            InitializeComponent();
        }
    }
}
