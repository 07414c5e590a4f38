using System;
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Scanning a simulator installation failed.
    /// </summary>
    public class ScanFlightSimulatorInstallationException : Exception
    {
        public ScanFlightSimulatorInstallationException(string message, string log, IEnumerable<string> fileNamePathsStack, Exception innerException)
            : base(message, innerException)
        {
            Log = log;
            FileNamePathsStack = fileNamePathsStack;
        }

        /// <summary>
        /// What the scan did up to the failure, the failure last.
        /// </summary>
        public string Log { get; }

        /// <summary>
        /// The folders and files being read when the scan failed, the outermost first.
        /// </summary>
        public IEnumerable<string> FileNamePathsStack { get; }
    }
}
