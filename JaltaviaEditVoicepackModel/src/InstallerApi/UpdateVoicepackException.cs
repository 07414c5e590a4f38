using System;
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.InstallerApi
{
    /// <summary>
    /// A failed voice pack update, with what support needs to find the cause.
    /// </summary>
    public class UpdateVoicepackException : Exception
    {
        internal UpdateVoicepackException(Exception innerException, string details)
            : base("EditVoicepack could not update the voice pack.", innerException)
        {
            var messages = new List<string>();
            for (Exception exception = this; exception != null; exception = exception.InnerException)
            {
                messages.Add(exception.Message);
            }
            ExceptionMessages = messages.ToArray();
            DebugInformation = details + Environment.NewLine + Environment.NewLine + ToString();
        }

        /// <summary>
        /// This exception's message and those of its inner exceptions, outermost first.
        /// </summary>
        public string[] ExceptionMessages { get; }

        public string DebugInformation { get; }
    }
}
