/*
 * Pairs an identifier with a URI; the constants are the identifier strings a caller can compare
 * against Id to select a particular link.
 */
namespace Jaltavia.EditVoicepack.BackendData
{
    public class DirectUri
    {
        public const string HomepageUriId = "HOMEPAGE";
        public const string DownloadUriId = "DOWNLOAD";
        public const string TutorialsUriId = "TUTORIALS";
        public const string SupportUriId = "SUPPORT";
        public const string ForumUriId = "FORUM";
        public const string SupportEmailUriId = "SUPPORTEMAIL";
        public const string BuyLicenseUriId = "BUYLICENSE";

        public string Id { get; set; }
        
        public string Uri { get; set; }
    }
}
