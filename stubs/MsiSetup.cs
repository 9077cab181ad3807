// Stand-in for the maker's MsiSetup library (no registry serves it): runs msiexec on a package, as InstallationQueue uses it.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CommonProgressing.ExternalMsi
{
    /// <summary>
    /// Installs one MSI package with msiexec on a background thread and raises SetupComplete when it exits.
    /// </summary>
    public class MsiSetup
    {
        private readonly string arguments;
        private readonly bool quiet;

        public MsiSetup(string msiFile, string arguments, bool quiet)
        {
            MsiFile = msiFile;
            this.arguments = arguments;
            this.quiet = quiet;
            LogFile = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(msiFile) + "_install.log");
        }

        public event EventHandler SetupComplete;

        public string MsiFile { get; }

        public string LogFile { get; }

        public int ExitCode { get; private set; } = -1;

        /// <summary>
        /// Runs msiexec /i with the arguments and a verbose log; /qn when quiet, /passive otherwise.
        /// </summary>
        public void Start()
        {
            new Thread(() =>
            {
                var startInfo = new ProcessStartInfo("msiexec",
                    $"/i \"{MsiFile}\" {arguments} /l*v \"{LogFile}\" {(quiet ? "/qn" : "/passive")}")
                {
                    UseShellExecute = false
                };
                try
                {
                    using (var process = Process.Start(startInfo))
                    {
                        process.WaitForExit();
                        ExitCode = process.ExitCode;
                    }
                }
                catch (Exception)
                {
                    ExitCode = -1;
                }
                SetupComplete?.Invoke(this, EventArgs.Empty);
            }) { IsBackground = true }.Start();
        }
    }
}
