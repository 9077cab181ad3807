using System.Diagnostics;

namespace Downloader
{
    /// <summary>
    /// An installer queued in InstallationQueue: how to start it, and of which kind it is.
    /// </summary>
    internal class InstallData
    {
        public enum DownloadFileType
        {
            MSI,
            DotNet
        }

        public ProcessStartInfo ProcessStartInfo { get; set; }

        public DownloadFileType FileType { get; set; }
    }
}
