using System;

namespace Jaltavia.EditVoicepack.Client.Exceptions
{
    /// <summary>
    /// The backend refused a troubleshooting upload; the message is the backend's reason and is
    /// shown to the user as it is.
    /// </summary>
    public class UploadTroubleshootDataDeniedException : Exception
    {
        public UploadTroubleshootDataDeniedException(string message)
            : base(message)
        {
        }
    }
}
