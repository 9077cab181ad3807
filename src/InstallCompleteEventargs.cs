using System;

namespace Downloader
{
    /// <summary>
    /// Result of one installer run, raised by InstallationQueue.CompleteInstall.
    /// </summary>
    internal class InstallCompleteEventargs : EventArgs
    {
        public enum DownloadFileType
        {
            MSI,
            DotNet
        }

        public int ExitCode { get; set; }

        public DownloadFileType FileType { get; set; }
    }
}
