/*
 * Carries an identifier, a blob URI and a deny-upload message as plain settable properties.
 */
namespace Jaltavia.EditVoicepack.BackendData
{
    public class GetUploadErrorDetailsTokenResponse
    {
        public string Id { get; set; }

        public string BlobUri { get; set; }

        public string DenyUploadMessage { get; set; }
    }
}
