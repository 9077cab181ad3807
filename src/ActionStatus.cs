/*
 * Sends statistics messages to a shared list of queues. Initialize stores the identity values; on
 * its first call only, it builds and starts a statistics queue from the StatisticsUrl app setting,
 * plus a second queue when the log4net section yields one. The Send methods wrap the stored values
 * into one message and hand that same instance to every queue, and before Initialize they only log
 * a warning. Stop waits up to five seconds for all queues to drain, then stops them. The queue
 * list is locked on itself, and the initialized flag is read and set under that lock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using log4net;
using Downloader.StatisticsMessaging;

namespace Downloader
{
    /// <summary>
    /// Reports statuses, exceptions, system information and setup logs to every statistics queue.
    /// </summary>
    public static class ActionStatus
    {
        #region Fields
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string Source = "Downloader";
        private const string Platform = "Windows";
        private const int StopTimeoutSeconds = 5;

        /// <summary>
        /// Filled once under its own lock in Initialize and never cleared; Stop stops the queues
        /// but leaves them in the list and leaves initialized true.
        /// </summary>
        private static readonly List<IStatisticsMessagingQueue> queues = new List<IStatisticsMessagingQueue>();
        /// <summary>
        /// Set only after every queue has started, so Send never hands a message to a queue before
        /// its Start.
        /// </summary>
        private static volatile bool initialized;

        private static string installId;
        private static string version;
        private static string sourceUrl;
        private static bool virtualization;
        private static string hwid;
        private static string macAddress;
        private static string ipAddressLocal;
        private static string emulatorType;
        private static string apkPackageName;
        #endregion

        #region Methods
        /// <summary>
        /// Keeps the values that every message carries, with this machine's MAC and IP address. The first call also creates and starts the queues.
        /// </summary>
        public static void Initialize(string installId, string version, string sourceUrl, bool virtualization, string hwid, string emulatorType, string apkPackageName)
        {
            // These fields are overwritten on every call, even when the queues already exist, so a
            // second call changes the identity carried by later messages.
            ActionStatus.installId = installId;
            ActionStatus.version = version;
            ActionStatus.sourceUrl = sourceUrl;
            ActionStatus.virtualization = virtualization;
            ActionStatus.hwid = hwid;
            macAddress = Utility.Info.MacAddress;
            ipAddressLocal = Utility.Info.IpAddressLocal;
            ActionStatus.emulatorType = emulatorType;
            ActionStatus.apkPackageName = apkPackageName;

            lock (queues)
            {
                // A repeated call returns here after refreshing the values above; the queues are
                // created only once.
                if (initialized)
                {
                    return;
                }

                queues.Add(new StatisticsQueue { Url = ConfigurationManager.AppSettings["StatisticsUrl"], Source = Source });
                // When the log4net section yields no queue (null), only the statistics queue is
                // used.
                var logglyQueue = new LogglyQueue().GetLogglyQueue(ConfigurationManager.GetSection("log4net") as XmlElement);
                if (logglyQueue != null)
                {
                    logglyQueue.Source = Source;
                    queues.Add(logglyQueue);
                }

                foreach (var queue in queues)
                {
                    queue.Start();
                }
                initialized = true;
            }
            log.Info("Statistics queues are started.");
        }

        public static void SendStatus(Status status)
        {
            // Each message is a snapshot of the fields at send time; before Initialize they are
            // null or false, but Send drops the message in that case anyway.
            Send(new ActionMessage(status, hwid, macAddress, ipAddressLocal, installId, version, sourceUrl, virtualization, Platform, emulatorType, apkPackageName),
                "status " + status);
        }

        public static void SendException(Exception exception)
        {
            // The null-conditional keeps the description from throwing when exception is null; the
            // message still stores that null.
            Send(new ExceptionMessage(exception, hwid, macAddress, ipAddressLocal, installId, version, emulatorType, apkPackageName),
                "exception " + exception?.Message);
        }

        public static void SendSysInfo(SysInfo sysInfo, string haxmData, string virtualizationData, string bandwidth)
        {
            // sysInfo must not be null, because its properties are read here, before Send checks
            // initialization.
            Send(new SysInfoMessage(hwid, macAddress, ipAddressLocal, version, installId,
                sysInfo.Cpu, sysInfo.CpuUsage, sysInfo.OS, sysInfo.OSArchitecture, sysInfo.Ram, sysInfo.RamFree,
                sysInfo.HddFreeSpace, sysInfo.DotNetVersions, sysInfo.Gpu, haxmData, virtualizationData,
                bandwidth, emulatorType, sysInfo.OpenGLVersion, sysInfo.OpenGLVendor, sysInfo.OpenGLRendered,
                sysInfo.OpenGLExtensions), "sysinfo");
        }

        public static void SendFile(string path, FileMessage.UploadFileType fileType)
        {
            Send(new FileMessage(path, fileType, hwid, installId), "file " + path);
        }

        /// <summary>
        /// Gives the queues a few seconds to deliver what they hold, so the last statuses reach the servers, then stops them.
        /// </summary>
        public static void Stop()
        {
            // Example: with a queue still holding messages, the loop polls every 50 ms and gives
            // up after 5 s, so shutdown waits at most about five seconds and then stops the queues
            // even if messages remain.
            var deadline = DateTime.UtcNow.AddSeconds(StopTimeoutSeconds);
            while (DateTime.UtcNow < deadline && !queues.All(queue => queue.IsEmpty))
            {
                Thread.Sleep(50);
            }
            lock (queues)
            {
                foreach (var queue in queues)
                {
                    queue.Stop();
                }
            }
        }

        /// <summary>
        /// Hands the message to every queue. Before Initialize there are none, so it is only logged.
        /// </summary>
        private static void Send(IStatisticsMessage message, string description)
        {
            // The lock makes each message reach all queues before another caller's message starts,
            // and keeps Send from running while Initialize builds the list.
            lock (queues)
            {
                if (!initialized)
                {
                    log.Warn("Statistics are not initialized, not sent: " + description);
                    return;
                }

                foreach (var queue in queues)
                {
                    queue.Send(message);
                }
            }
        }
        #endregion
    }
}
