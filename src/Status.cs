namespace Downloader
{
    /// <summary>
    /// Statuses the downloader reports to the statistics servers, sent as their numbers.
    /// </summary>
    public enum Status
    {
        GeneralError,
        DownloaderInitialization,
        DownloaderEnterSilentMode,
        Start,
        Completed,
        UserCancellation,
        MSIInstallationError,
        MsiInstallerInsufficientPermission,
        DownloaderDotNetStartInstallation,
        DownloaderDotNetCompleteInstallation,
        DownloaderDotNetInstallationFailed
    }
}
