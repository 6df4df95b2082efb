using System.Collections.Generic;

namespace InSight.Camera.Services
{
    /// <summary>
    /// The outcome of writing one kind of log for a set of images, one log file per image folder.
    /// </summary>
    public class ImageLogReport
    {
        public List<string> CreatedLogFiles { get; } = new List<string>();
        public List<FailedLogFile> FailedLogFiles { get; } = new List<FailedLogFile>();
        public int TotalImagesWritten { get; internal set; }

        /// <summary>
        /// Images of the folders whose log failed.
        /// </summary>
        public int TotalImagesFailed { get; internal set; }
    }

    public class FailedLogFile
    {
        public FailedLogFile(string logFilePath, string reason)
        {
            LogFilePath = logFilePath;
            Reason = reason;
        }

        public string LogFilePath { get; }
        public string Reason { get; }
    }
}
