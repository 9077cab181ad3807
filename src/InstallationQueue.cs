using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using System.Reflection;
using log4net;
using System.Threading;
using Downloader.StatisticsMessaging;

using CommonProgressing.ExternalMsi;
using System.ServiceProcess;
using System.Management;
using System.Windows.Forms;

namespace Downloader
{
    internal class InstallationQueue
    {
        #region Fields

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static Queue<InstallData> installationQueue = new Queue<InstallData>();
        private static volatile int filesInstalled = 0;
        #endregion

        #region Properties
        /// <summary>
        /// Returns true if MSI is installed correctly.
        /// </summary>
        public static bool IsMsiInstalled { get; private set; } = true;
        #endregion

        #region Events
        /// <summary>
        /// Occurs when all files are installed.
        /// </summary>
        public static event EventHandler<EventArgs> AllFilesInstalledEvent;
        /// <summary>
        /// Occurs when start installation process.
        /// </summary>
        public static event EventHandler<EventArgs> StartInstall;
        /// <summary>
        /// Occurs when installation process is complete.
        /// </summary>
        public static event EventHandler<InstallCompleteEventargs> CompleteInstall;
        #endregion

        #region Methods
        /// <summary>
        /// Add process with arguments to queue.
        /// </summary>
        /// <param name="installData"></param>
        public static void Add(InstallData installData)
        {
            lock (installationQueue)
            {
                installationQueue.Enqueue(installData);
            }

            log.InfoFormat("Add process start info file: '{0}', arguments: '{1}' type of '{2}'",
                installData?.ProcessStartInfo?.FileName,
                installData?.ProcessStartInfo?.Arguments,
                installData?.FileType);
        }
        /// <summary>
        /// Execute process with arguments from queue.
        /// </summary>
        public static void ExecuteInstallation(int filesToInstall)
        {
            Thread installationThread = new Thread(delegate (object state)
            {
                while (Interlocked.CompareExchange(ref filesInstalled, filesToInstall, filesToInstall) != filesToInstall)
                {
                    InstallData installData = null;
                    lock (installationQueue)
                    {
                        if (installationQueue.Count > 0)
                        {
                            installData = installationQueue.Dequeue();
                        }
                    }
                    if (installData != null)
                    {
                        var eventArgs = new InstallCompleteEventargs();

                        if (installData?.FileType == InstallData.DownloadFileType.MSI)
                        {
                            try
                            {
                                var filePath = installData?.ProcessStartInfo?.FileName;
                                log.Debug($"MSI file path: '{filePath}'.");

                                var msiSetup = new MsiSetup(installData?.ProcessStartInfo?.FileName, installData?.ProcessStartInfo?.Arguments, Program.isQuietMode);
                                msiSetup.SetupComplete += MsiSetup_SetupComplete;

                                Program.isMSIRunning = true;
                                StartInstall?.Invoke(filePath, null);
                                ActionStatus.SendStatus(Status.Start);
                                msiSetup.Start();
                            }
                            catch (Exception exp)
                            {
                                log.Error("Error during starting installation of MSI.", exp);
                                ActionStatus.SendException(new Exception($"Error during starting installation of MSI. {exp}"));
                                IsMsiInstalled = false;
                                Program.isMSIRunning = false;
                                Interlocked.Increment(ref filesInstalled);
                            }
                        }
                        else
                        {
                            using (var process = new Process())
                            {
                                process.StartInfo = installData?.ProcessStartInfo;
                                var started = false;

                                try
                                {
                                    log.Info($"Start process: '{installData?.ProcessStartInfo?.FileName}' with arguments: '{installData?.ProcessStartInfo?.Arguments}'");
                                    started = process.Start();
                                }
                                catch (Exception exp)
                                {
                                    log.Error($"Starting of process: '{process?.StartInfo?.FileName}' with arguments: '{process?.StartInfo?.Arguments}' has error: {exp.Message}", exp);
                                    ActionStatus.SendException(new Exception($"Starting of process: '{process?.StartInfo?.FileName}' with arguments: '{process?.StartInfo?.Arguments}' has error: {exp.Message}"));
                                }

                                var filePath = process?.StartInfo?.FileName ?? string.Empty;

                                StartInstall?.Invoke(filePath, null);

                                if (installData?.FileType == InstallData.DownloadFileType.DotNet)
                                {
                                    eventArgs.FileType = InstallCompleteEventargs.DownloadFileType.DotNet;
                                    ActionStatus.SendStatus(Status.DownloaderDotNetStartInstallation);
                                }

                                if (started)
                                {
                                    process.WaitForExit();
                                }
                                var exitCode = started ? process.ExitCode : -1;

                                eventArgs.ExitCode = exitCode;


                                CompleteInstall?.Invoke(filePath, eventArgs);


                                log.Info($"Process: '{installData?.ProcessStartInfo?.FileName}' exited with code: {exitCode}.");

                                if (installData?.FileType == InstallData.DownloadFileType.DotNet)
                                {
                                    if (exitCode == 0)
                                    {
                                        log.Info(".NET Framework installation is complete.");
                                        ActionStatus.SendStatus(Status.DownloaderDotNetCompleteInstallation);
                                    }
                                    else if (exitCode == 3010)
                                    {
                                        log.Info("A restart is required to complete the installation of .NET Framework. This message indicates success.");
                                    }
                                    else
                                    {
                                        log.Error($".NET Framework installation is failed with code: {exitCode}");
                                        var logNameStartWith = $"Microsoft .NET Framework 4.5.1 Setup_{DateTime.Now.ToString("yyyyMMdd")}_*.html";
                                        var tempDirectory = Program.isQuietMode ? new DirectoryInfo(@"C:\Windows\Temp") : new DirectoryInfo(Path.GetTempPath());
                                        if (Directory.Exists(tempDirectory.FullName))
                                        {
                                            var dotNetLogFile = tempDirectory.GetFiles(logNameStartWith, SearchOption.TopDirectoryOnly).OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                                            if (dotNetLogFile != null)
                                            {
                                                ActionStatus.SendFile(dotNetLogFile.FullName, FileMessage.UploadFileType.DotnetInstallationLogFile);
                                            }
                                        }

                                        ActionStatus.SendStatus(Status.DownloaderDotNetInstallationFailed);
                                    }
                                }

                                Interlocked.Increment(ref filesInstalled);
                            }
                        }
                    }
                }
                AllFilesInstalledEvent?.Invoke(null, null);
            });
            installationThread.IsBackground = true;
            installationThread.Start();


        }
        /// <summary>
        /// Handles completion of the MSI setup.
        /// </summary>
        private static void MsiSetup_SetupComplete(object sender, EventArgs e)
        {
            var setup = sender as MsiSetup;
            if (setup != null)
            {
                int exitCode = setup.ExitCode;
                string logMsiFilePath = setup.LogFile;
                if (exitCode == 0)
                {
                    IsMsiInstalled = true;
                    Program.isMSIRunning = false;
                    log.Info("MSI installation complete.");
                    ActionStatus.SendStatus(Status.Completed);
                }
                else if (exitCode == 1602)
                {
                    IsMsiInstalled = false;
                    Program.isMSIRunning = false;
                    log.Error("MSI installation failed with 1602 code.");
                    ActionStatus.SendStatus(Status.UserCancellation);
                }
                else if (exitCode == 1633)
                {/*Install Error:1633 The platform being installed to is not supported by this installer*/
                    IsMsiInstalled = false;
                    Program.isMSIRunning = false;
                    log.Error("MSI installation failed with 1633 code. The platform being installed to is not supported by the installer.");
                    ActionStatus.SendStatus(Status.MSIInstallationError);
                    ActionStatus.SendException(new Exception("MSI installation failed with 1633 code. The platform being installed to is not supported by the installer."));
                }
                else
                {
                    log.Info($"MSI installation failed.");
                    IsMsiInstalled = false;
                    try
                    {
                        var logText = string.Empty;
                        if (System.IO.File.Exists(logMsiFilePath))
                        {
                            logText = System.IO.File.ReadAllText(logMsiFilePath);
                            if (!string.IsNullOrEmpty(logText) && logText.Contains("Error 1925. You do not have sufficient privileges"))
                            {
                                log.Error("MSI installation failed with 1925 code.");
                                ActionStatus.SendStatus(Status.MsiInstallerInsufficientPermission);
                            }

                        }
                        ActionStatus.SendStatus(Status.MSIInstallationError);
                        ActionStatus.SendException(new Exception("MSI is not installed correctly."));
                        if (System.IO.File.Exists(logMsiFilePath))
                        {
                            ActionStatus.SendFile(logMsiFilePath, FileMessage.UploadFileType.MsiLog);
                        }
                    }
                    catch (Exception exp)
                    {
                        log.Error($"Exception during processing of the MSI installation error.", exp);
                        ActionStatus.SendException(new Exception($"Exception during processing of the MSI installation error. {exp}"));
                    }
                    Program.isMSIRunning = false;
                }

                CompleteInstall?.Invoke(setup.MsiFile, new InstallCompleteEventargs()
                {
                    ExitCode = exitCode,
                    FileType = InstallCompleteEventargs.DownloadFileType.MSI
                });
                Interlocked.Increment(ref filesInstalled);
            }
        }
        #endregion
    }



}
