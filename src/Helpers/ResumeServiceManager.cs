using System;
using System.Reflection;
using System.ServiceProcess;
using log4net;

namespace Downloader.Helpers
{
    /// <summary>
    /// Controls the Windows service that restarts this downloader in silent mode (/q) to resume an interrupted setup.
    /// </summary>
    public static class ResumeServiceManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string ServiceName = "BelvoToResumeService";
        /// <summary>
        /// Custom command on which the service stops the silent downloader.
        /// </summary>
        private const int StopDownloaderCommand = 128;

        /// <summary>
        /// Starts the service when it is installed and not running.
        /// </summary>
        public static void Start()
        {
            try
            {
                using (var service = new ServiceController(ServiceName))
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                        log.Info("Resume service is started.");
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn("Can't start resume service: " + ServiceName, e);
            }
        }

        public static void Stop()
        {
            try
            {
                using (var service = new ServiceController(ServiceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        log.Info("Resume service is stopped.");
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn("Can't stop resume service: " + ServiceName, e);
            }
        }

        /// <summary>
        /// Asks the service to stop the silent downloader, so that the interactive one can take over.
        /// </summary>
        public static void StopDownloader()
        {
            try
            {
                using (var service = new ServiceController(ServiceName))
                {
                    service.ExecuteCommand(StopDownloaderCommand);
                    log.Info("Resume service is asked to stop the silent downloader.");
                }
            }
            catch (Exception e)
            {
                log.Warn("Can't ask resume service to stop the silent downloader: " + ServiceName, e);
            }
        }
    }
}
