/*
 * Runs the whole install from a small progress window. When its handle is created, it either
 * starts the already installed program or begins downloading on a background thread: the MSI, plus
 * the .NET Framework 4.5.1 installer when the registry shows an older release. Downloader events
 * are marshalled back with BeginInvoke. Once every file is complete, the installers are queued in
 * InstallationQueue, whose static events update the status label and, at the end, start the
 * program or report failure. Every path ends by closing the form, and in quiet mode SetVisibleCore
 * keeps it hidden yet still forces the handle that triggers the work.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Microsoft.Win32;

namespace Downloader
{
    /// <summary>
    /// Downloads the installers with progress, installs them in order, then starts the installed program.
    /// In quiet mode the window is never shown and the work runs all the same.
    /// </summary>
    public class MainForm : Form
    {
        #region Fields
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string DotNetSetupKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        /// <summary>
        /// Lowest Release value of .NET Framework 4.5.1.
        /// </summary>
        private const int DotNet451Release = 378675;

        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly Label progressLabel;

        private AsyncDownloader downloader;
        /// <summary>
        /// Guards OnHandleCreated, which runs again if the handle is ever recreated, so the work
        /// starts only once.
        /// </summary>
        private bool started;
        /// <summary>
        /// Set when installation is queued, so a later FileCompleted call cannot queue the
        /// installers a second time.
        /// </summary>
        private bool installing;
        #endregion

        #region Constructor
        public MainForm()
        {
            Text = Program.ProductName;
            ClientSize = new Size(420, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            statusLabel = new Label { Location = new Point(12, 12), Size = new Size(396, 20), Text = "Preparing download..." };
            progressBar = new ProgressBar { Location = new Point(12, 38), Size = new Size(396, 22) };
            progressLabel = new Label { Location = new Point(12, 68), Size = new Size(396, 20) };
            Controls.AddRange(new Control[] { statusLabel, progressBar, progressLabel });

            // The events are static, so these handlers stay subscribed for the life of the
            // process.
            InstallationQueue.StartInstall += InstallationQueue_StartInstall;
            InstallationQueue.CompleteInstall += InstallationQueue_CompleteInstall;
            InstallationQueue.AllFilesInstalledEvent += InstallationQueue_AllFilesInstalledEvent;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Reports a UI thread exception: it logs it, sends GeneralError and the exception to the
        /// statistics queues, and shows the details only outside quiet mode.
        /// </summary>
        public static void UIThreadException(object sender, ThreadExceptionEventArgs e)
        {
            log.Error("UI thread exception.", e.Exception);
            ActionStatus.SendStatus(Status.GeneralError);
            ActionStatus.SendException(e.Exception);
            if (!Program.isQuietMode)
            {
                MessageBox.Show(string.Format("Exception: {0}. At: {1}.", e.Exception.Message, e.Exception.StackTrace), "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Keeps the window hidden in quiet mode; its handle is still created, so the work starts.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // In quiet mode the window never becomes visible, so without this CreateHandle call no
            // handle would be made and OnHandleCreated would never start the work.
            if (Program.isQuietMode && !IsHandleCreated)
            {
                CreateHandle();
            }
            base.SetVisibleCore(value && !Program.isQuietMode);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (started)
            {
                return;
            }
            started = true;

            // When the program is already installed, nothing is downloaded.
            if (Program.emulatorInstalled)
            {
                StartEmulator();
                return;
            }

            Directory.CreateDirectory(Program.localAppDataTempPath);
            downloader = new AsyncDownloader { LocalDirectory = Program.localAppDataTempPath, MaxRetryCount = Program.retryCount };
            // The .NET installer is added before the MSI; FileCompleted later finds each file by
            // its URL rather than by position.
            if (!IsDotNet451Installed())
            {
                downloader.AddFile(Program.DotNetFramework451Url);
            }
            downloader.AddFile(Program.msiUrl, Program.isMSINeedResume);
            // Both events are raised on the download thread, so the handlers marshal to the UI
            // thread with BeginInvoke; the completed file arrives as the sender.
            downloader.DownloadingProgressChanged += (s, args) => BeginInvoke((Action)UpdateProgress);
            downloader.DownloadingFileCompleted += (s, args) => BeginInvoke((Action<File>)FileCompleted, (File)s);

            statusLabel.Text = "Downloading...";
            // A background thread, so it does not keep the process alive once the form closes.
            new Thread(downloader.StartDownload) { IsBackground = true }.Start();
        }

        private static bool IsDotNet451Installed()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(DotNetSetupKey))
                {
                    // A missing key, a missing value or a value that is not an int all count as
                    // not installed. Example: a Release of 378674 fails, 378675 passes.
                    return key?.GetValue("Release") is int release && release >= DotNet451Release;
                }
            }
            catch (Exception e)
            {
                log.Error("Can't read .NET Framework release.", e);
                return false;
            }
        }

        private void UpdateProgress()
        {
            // Clamped because the ProgressBar throws for a value outside its default 0 to 100
            // range.
            progressBar.Value = Math.Max(0, Math.Min(100, downloader.ProgressPercentage));
            if (downloader.TotalBytesReceived > 0)
            {
                progressLabel.Text = string.Format("{0} MB, {1}, {2} left", downloader.ProgressMBytes, downloader.AvgBandwidth, downloader.AvgTimeRemaining);
            }
        }

        /// <summary>
        /// Queues the installers once every file is complete: .NET Framework first, then the MSI.
        /// </summary>
        private void FileCompleted(File file)
        {
            // One failed file closes the form at once, without waiting for the other downloads.
            if (!file.IsComplete)
            {
                log.Error("Downloading failed: " + file.UrlPath);
                if (!Program.isQuietMode)
                {
                    MessageBox.Show("Can't download " + file.UrlPath, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Close();
                return;
            }
            // Every completed file calls this, and only the first call that finds all files
            // complete goes on.
            if (installing || !downloader.IsAllFilesComplete)
            {
                return;
            }
            installing = true;
            // Refreshes the bar and label to their final values, which the last progress event may
            // not have shown.
            UpdateProgress();

            var dotNetFile = downloader.Files.FirstOrDefault(f => f.UrlPath == Program.DotNetFramework451Url);
            if (dotNetFile != null)
            {
                InstallationQueue.Add(new InstallData { ProcessStartInfo = new ProcessStartInfo(dotNetFile.LocalPath, "/q /norestart"), FileType = InstallData.DownloadFileType.DotNet });
            }
            // First rather than FirstOrDefault, because the MSI URL is always added and must be in
            // Files.
            var msiFile = downloader.Files.First(f => f.UrlPath == Program.msiUrl);
            InstallationQueue.Add(new InstallData { ProcessStartInfo = new ProcessStartInfo(msiFile.LocalPath, $"INSTALLDIR=\"{Program.installPath}\""), FileType = InstallData.DownloadFileType.MSI });
            // Receives the number of downloaded files: two when .NET was needed, one otherwise.
            InstallationQueue.ExecuteInstallation(downloader.Files.Count);
        }

        private void InstallationQueue_StartInstall(object sender, EventArgs e)
        {
            // The installer path arrives as the sender; BeginInvoke lets the label be updated from
            // whatever thread raises the event.
            BeginInvoke((Action)(() => statusLabel.Text = "Installing " + Path.GetFileName(sender as string) + "..."));
        }

        private void InstallationQueue_CompleteInstall(object sender, InstallCompleteEventargs e)
        {
            BeginInvoke((Action)(() => statusLabel.Text = string.Format("{0} finished with code {1}.", Path.GetFileName(sender as string), e.ExitCode)));
        }

        private void InstallationQueue_AllFilesInstalledEvent(object sender, EventArgs e)
        {
            // Runs on the thread that raised the event; both paths close the form through
            // BeginInvoke.
            if (InstallationQueue.IsMsiInstalled)
            {
                StartEmulator();
                return;
            }
            log.Error("Installation failed.");
            if (!Program.isQuietMode)
            {
                MessageBox.Show("Installation failed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            BeginInvoke((Action)Close);
        }

        /// <summary>
        /// Starts the installed program with the silent mode arguments, then closes.
        /// </summary>
        private void StartEmulator()
        {
            // Expects the executable inside installPath to be named after the product.
            string path = Path.Combine(Program.installPath, Program.ProductName + ".exe");
            try
            {
                log.Info("Starting: " + path);
                // The program gets the silent-mode switch, its argument and the JSON file path,
                // which is quoted so spaces survive.
                Process.Start(path, $"{Program.silentMode} {Program.silentModeArg} \"{Program.jsonFile}\"");
            }
            catch (Exception e)
            {
                log.Error("Can't start: " + path, e);
                ActionStatus.SendException(e);
            }
            // Closes even when the start failed, so the form never stays open; BeginInvoke lets
            // this be called from the installation queue's thread.
            BeginInvoke((Action)Close);
        }
        #endregion
    }
}
