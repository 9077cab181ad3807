/*
 * Runs a WinForms downloader: it loads settings from the app config, keeps a single running
 * instance, reads an application JSON, checks the machine, and then opens MainForm. Main fixes the
 * order: configuration and the single-instance check come first, then the command-line overrides,
 * a network check, ReadApplicationData, Initialization and finally the message loop. Most state
 * lives in public static fields that these steps fill in and later code reads. A second instance
 * uses the named pipe "stop-downloader-pipe" to ask a silent-mode instance whether an MSI install
 * is running. That instance either waits for the install to finish or stops the running
 * downloader.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Cache;
using System.Web;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Downloader.Helpers;

namespace Downloader
{
    static class Program
    {
        /// <summary>
        /// Logger named after Program; it works only after XmlConfigurator.Configure has run at the
        /// start of Main.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string ProductName = "BelvoTo";
        public const string ProductVersion = "1.0.0.0";
        /// <summary>
        /// Read once from appSettings when the class initializes; it is null if the key is absent,
        /// and GetMsiUrl then fails and returns an empty string.
        /// </summary>
        public static readonly string InstallerUrl = ConfigurationManager.AppSettings["InstallerUrl"];
        public const string DotNetFramework451Url = "http://downloads.example/installer/NDP451-KB2858728-x86-x64-AllOS-ENU.exe";

        /// <summary>
        /// Passed to ActionStatus.SendSysInfo; no shown code assigns it, so it stays an empty
        /// string.
        /// </summary>
        private static string bandwidth = string.Empty;

        public static string gameJsonUrl;
        public static ApplicationData applicationData = null;
        /// <summary>
        /// Local path of the downloaded game JSON; Main builds it after ArgsConfig, so it uses any
        /// overridden localAppDataPath.
        /// </summary>
        public static string jsonFile = string.Empty;

        public static bool haxmInstalled = false;
        public static string haxmData = string.Empty;
        public static string virtualizationData = string.Empty;
        public static bool isVirtualizationEnabled;

        public static string sourceUrl = string.Empty;
        public static string installId = string.Empty;

        /// <summary>
        /// These four paths are defaults; ArgsConfig can replace them with command-line values
        /// before anything reads them.
        /// </summary>
        public static string localAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
        public static string localAppDataTempPath = Path.Combine(Path.GetTempPath(), "BelvoTo_resume");
        public static string profileUserPath = Environment.GetEnvironmentVariable("USERPROFILE");
        public static string desktopUserPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        public static string hwid = string.Empty;

        public static SysInfo sysInfo;

        public static bool isQuietMode = false;
        public static bool emulatorInstalled = false;
        /// <summary>
        /// Chooses both the MSI download key in GetMsiUrl and the detection tool folder in
        /// IsVirtualizationEnabled.
        /// </summary>
        public static bool is64OS = Wow.Is64BitOperatingSystem;
        public static string installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductName);

        /// <summary>
        /// Default retry count; Initialization replaces it only when the RetryCount setting parses
        /// as an int.
        /// </summary>
        public static int retryCount = 5;

        private const string APPGUID = "DD508370-31EB-4AC3-BE0D-58FBCBCD7BF9";

        /// <summary>
        /// Volatile because the pipe thread started in ArgsConfig reads it in a loop while other
        /// code sets it.
        /// </summary>
        public static volatile bool isMSIRunning = false;
        /// <summary>
        /// Set when a second instance finds that no MSI is running and stops the first one through
        /// ResumeServiceManager.
        /// </summary>
        public static bool isMSINeedResume = false;
        public static string emulatorType = string.Empty;
        public static string silentMode = "InstallApp";
        public static string silentModeArg = string.Empty;
        public static string msiUrl = string.Empty;
        public static string apkPackageName = string.Empty;
        
        /// <summary>
        /// Win32 call used by IsVirtualizationEnabled on systems other than Windows 7.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "IsProcessorFeaturePresent")]
        private static extern bool IsProcessorFeaturePresent(uint feature);
        
        [STAThread]
        private static void Main(string[] args)
        {
            // Logging must be configured before the first log call below.
            log4net.Config.XmlConfigurator.Configure();
            log.InfoFormat("--------------- Downloader started v. {0} ---------------", Application.ProductVersion);

            // The "Global\\" prefix makes the mutex name visible across all sessions, so one
            // instance per machine holds it; WaitOne(0) further down tests it without blocking.
            using (Mutex mutex = new Mutex(false, "Global\\" + APPGUID))
            {
                Application.ThreadException += new ThreadExceptionEventHandler(MainForm.UIThreadException);
                // CatchException sends UI-thread exceptions to MainForm.UIThreadException; this
                // must be set before any form is created.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                gameJsonUrl = ConfigurationManager.AppSettings["GameUrl"]?.ToString();
                emulatorType = ConfigurationManager.AppSettings["EmulatorType"]?.ToString();
                // Without a game JSON URL nothing can be downloaded, so the process logs the error
                // and exits before the single-instance check.
                if (string.IsNullOrEmpty(gameJsonUrl))
                {
                    log.Error("Game json url is null.");

                    Thread.Sleep(8000);
                    return;
                }

                // The mutex is already held, so this is a second instance. It asks the first
                // instance over the pipe what it is doing.
                if (!mutex.WaitOne(0, false))
                {
                    try
                    {
                        using (NamedPipeClientStream npClient = new NamedPipeClientStream("stop-downloader-pipe"))
                        {
                            // Connect throws TimeoutException after 1500 ms when no pipe server
                            // exists. Only a quiet-mode instance starts one, so a normal first
                            // instance leads to the "already running" warning.
                            npClient.Connect(1500);
                            // Byte 1 means an MSI install is running. The server keeps writing 1
                            // about once a second until the install ends, then closes the pipe, so
                            // ReadByte returns -1 and this wait loop ends.
                            if (npClient.ReadByte() == 1)
                            {
                                MessageBox.Show("BelvoToLauncher currently is installing. Please wait!", "Message", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                while (npClient.ReadByte() == 1)
                                {
                                    Thread.Sleep(1000);
                                }
                            }
                            else
                            {
                                // Byte 0 means the quiet instance is idle. This instance marks
                                // that the MSI work must resume and stops the other downloader,
                                // then carries on with startup itself.
                                isMSINeedResume = true;
                                ResumeServiceManager.StopDownloader();
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        log.Warn("Another instance already running!");
                        MessageBox.Show("Another instance already running!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    catch (Exception)
                    {
                        log.Warn("Another instance already running!");
                        MessageBox.Show("Another instance already running!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Makes relative paths resolve against the executable's folder whatever directory
                // the program was launched from.
                Directory.SetCurrentDirectory(Application.StartupPath);
                log.Info("Current directory: " + Application.StartupPath);

                // Arguments must be applied before jsonFile is built, because args[4] can change
                // localAppDataPath.
                if (args.Length != 0)
                {
                    ArgsConfig(args);
                }

                // Example: a GameUrl ending in "/data/game.json" gives jsonFile =
                // localAppDataPath\game.json.
                jsonFile = Path.Combine(localAppDataPath, Path.GetFileName(gameJsonUrl));
                log.Info("Path to json file: " + jsonFile);

                // Silent mode skips the connectivity check because it cannot ask the user to
                // retry.
                if (!isQuietMode)
                {
                    string[] pingServers = ConfigurationManager.AppSettings["PingServers"]?.Split(',');
                    // Loops until a ping server answers or the user picks Cancel; with no
                    // PingServers setting the check passes at once.
                    while (!NetworkConnectionCheck(pingServers))
                    {
                        DialogResult result = MessageBox.Show("Please enable your Internet connection.", "No network connection", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);

                        if (result == DialogResult.Cancel)
                        {
                            log.Info("No network connection. User has closed Downloader.");
                            return;
                        }
                    }
                }

                // ReadApplicationData must succeed first, because it fills apkPackageName and
                // sourceUrl, which the log context and ActionStatus use below.
                if (!ReadApplicationData(gameJsonUrl))
                {
                    log.Error("Failed to read application data of: " + gameJsonUrl);
                    return;
                }

                log4net.GlobalContext.Properties["emulatorId"] = Utility.Info.Hwid;
                log4net.GlobalContext.Properties["installationId"] = Utility.Info.InstallId;
                log4net.GlobalContext.Properties["version"] = Application.ProductVersion;
                log4net.GlobalContext.Properties["platform"] = "Windows";
                log4net.GlobalContext.Properties["apkPackageName"] = apkPackageName;

                // On failure the resume service is stopped, since Initialization may already have
                // started it.
                if (!Initialization())
                {
                    ResumeServiceManager.Stop();
                    log.Error("Initialization failed, quit.");

                    Thread.Sleep(8000);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());

                // Runs only after the main form closes and the message loop returns.
                ActionStatus.Stop();
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast with "as", so a non-Exception object is logged and sent as
            // null.
            log.Error("Current Domain unhandled exception.", e.ExceptionObject as Exception);
            ActionStatus.SendStatus(Status.GeneralError);
            ActionStatus.SendException(e.ExceptionObject as Exception);
            if (!isQuietMode)
            {
                MessageBox.Show(string.Format("Exception: {0}. At: {1}.", (e.ExceptionObject as Exception).Message, (e.ExceptionObject as Exception).StackTrace), "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Positional arguments: args[0] "/q" turns on quiet mode, and args[1] to args[4] replace
        /// the temp, profile, desktop and local app data paths. Positions 1–4 are read whether or
        /// not "/q" is given, and empty strings are skipped. Example: "/q C:\t" sets quiet mode and
        /// localAppDataTempPath = C:\t.
        /// </summary>
        private static void ArgsConfig(string[] args)
        {
            log.Info("Reading configuration arguments.");
            if (!string.IsNullOrEmpty(args[0]) && args[0] == "/q")
            {
                log.Info("Downloader work's in silent mode.");
                isQuietMode = true;
                // Background pipe server that answers a second instance: it streams 1s while an
                // MSI install runs, or sends a single 0. It serves one connection and then ends,
                // and IsBackground keeps it from holding the process open.
                Thread threadMsiCheck = new Thread(new ThreadStart(() =>
                {
                    using (NamedPipeServerStream npServer = new NamedPipeServerStream("stop-downloader-pipe"))
                    {
                        npServer.WaitForConnection();

                        // isMSIRunning is read once when the client connects; if it is false then,
                        // the client gets a 0 even if an install starts later.
                        if (isMSIRunning)
                        {
                            while (isMSIRunning)
                            {
                                Thread.Sleep(1000);
                                npServer.WriteByte(1);
                            }
                        }
                        else
                        {
                            npServer.WriteByte(0);
                        }
                    }
                }));
                threadMsiCheck.IsBackground = true;
                threadMsiCheck.Start();
            }
            if (args.Length >= 2 && !string.IsNullOrEmpty(args[1]))
            {
                log.Info("localAppDataTempPath: " + args[1]);
                localAppDataTempPath = args[1];    
            }
            if (args.Length >= 3 && !string.IsNullOrEmpty(args[2]))
            {
                log.Info("profileUserPath: " + args[2]);
                profileUserPath = args[2];
            }
            if (args.Length >= 4 && !string.IsNullOrEmpty(args[3]))
            {
                log.Info("desktopUserPath: " + args[3]);
                desktopUserPath = args[3];
            }
            if (args.Length >= 5 && !string.IsNullOrEmpty(args[4]))
            {
                log.Info("localAppDataPath: " + args[4]);
                localAppDataPath = args[4];
            }
        }

        /// <summary>
        /// Loads the remaining settings, detects the installed emulator and the hardware features,
        /// and sets up ActionStatus reporting. When nothing is installed it resolves the MSI URL
        /// and starts the resume service. It returns false only when that URL cannot be resolved.
        /// </summary>
        private static bool Initialization()
        {
            log.Info("Initialization.");

            if (int.TryParse(ConfigurationManager.AppSettings["RetryCount"], out int configRetryCount))
            {
                retryCount = configRetryCount;
            }
            // These two settings are null when the keys are missing; they are only logged here.
            silentMode = ConfigurationManager.AppSettings["SilentMode"];
            silentModeArg = ConfigurationManager.AppSettings["SilentModeArg"];
            log.Info("RetryCount: " + retryCount);
            log.Info("SilentMode: " + silentMode);
            log.Info("SilentModeArg: " + silentModeArg);
            // The emulator counts as installed when the MSI lookup by ProductName returns a
            // non-empty version.
            string appVersion = Downloader.Helpers.MsiInterop.GetProductVersion(Program.ProductName);
            emulatorInstalled = !string.IsNullOrEmpty(appVersion);

            log.Info(string.Format("Emulator installed: {0}. Emulator version: {1}", emulatorInstalled, appVersion));
            

            if (!Directory.Exists(localAppDataPath))
            {
                Directory.CreateDirectory(localAppDataPath);
                log.Info("Directory is created: " + localAppDataPath);
            }

            // hwid and installId must be set before ActionStatus.Initialize, which receives them.
            hwid = Utility.Info.Hwid;
            installId = Utility.Info.InstallId;
            sysInfo = new SysInfo(isQuietMode);

            // Windows 7 is detected by a case-insensitive substring match on the OS name from
            // SysInfo, which sends detection down the external tool path.
            isVirtualizationEnabled = IsVirtualizationEnabled(sysInfo.OS.ToLowerInvariant().Contains("windows 7"), is64OS, out virtualizationData);
            log.Info(string.Format("Virtualization enabled: {0}", isVirtualizationEnabled));
            ActionStatus.Initialize(installId, Application.ProductVersion, sourceUrl, isVirtualizationEnabled, hwid, emulatorType, apkPackageName);
            // IsHaxmInstalled fills haxmData, so it has to run before SendSysInfo sends that
            // value.
            haxmInstalled = IsHaxmInstalled();
            ActionStatus.SendSysInfo(sysInfo, haxmData, virtualizationData, bandwidth);
            ActionStatus.SendStatus(Status.DownloaderInitialization);

            if (isQuietMode)
            {
                ActionStatus.SendStatus(Status.DownloaderEnterSilentMode);
            }
            
            if (!emulatorInstalled)
            {
                // The MSI URL is needed only when the emulator is missing; an empty result aborts
                // startup through Main.
                msiUrl = GetMsiUrl(InstallerUrl, is64OS, isQuietMode);
                log.Info("MSI url: " + msiUrl);
                if (string.IsNullOrEmpty(msiUrl))
                {
                    log.Error("MSI url is empty.");
                    return false;
                }
                ResumeServiceManager.Start();
            }          

            log.Info("Initialization complete.");
            return true;
        }

        /// <summary>
        /// Checks hardware virtualization in one of two ways and puts a readable explanation in
        /// virtData. On Windows 7 it runs havtool.exe from havdetectiontool\sources\amd64 or \i386
        /// under the startup folder and returns true only for exit code 0. On other systems it asks
        /// IsProcessorFeaturePresent(21). Any exception is logged and reported, and the method
        /// returns false.
        /// </summary>
        public static bool IsVirtualizationEnabled(bool isWindows7, bool is64BitOS, out string virtData)
        {
            virtData = string.Empty;

            try
            {
                if (isWindows7)
                {
                    string architecture = is64BitOS ? "amd64" : "i386";
                    int exitCode = 0;

                    string filePath = @"havdetectiontool\sources\" + architecture + @"\havtool.exe";
                    filePath = Path.Combine(Application.StartupPath, filePath);

                    if (System.IO.File.Exists(filePath))
                    {
                        using (var process = new Process())
                        {
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.FileName = filePath;
                            process.StartInfo.Arguments = "/q";
                            process.StartInfo.CreateNoWindow = true;
                            process.Start();
                            process.WaitForExit();
                            exitCode = process.ExitCode;
                        }

                        // Example: exit code 2 sets the "not enabled" message and returns false.
                        // An unlisted code leaves virtData empty and also returns false.
                        switch (exitCode)
                        {
                            case 0:
                                virtData = "This computer is configured with hardware-assisted virtualization.";
                                break;
                            case 1:
                                virtData = "This computer does not have hardware-assisted virtualization.";
                                break;
                            case 2:
                                virtData = "Hardware-assisted virtualization is not enabled on this computer.";
                                break;
                            case 3:
                                virtData = "The configuration on this computer is not compatible with Windows Virtual PC.";
                                break;
                            case -1:
                                virtData = "Cannot run the hardware-assisted virtualization detection tool." + Environment.NewLine + "Error occurred while running the hardware-assisted virtualization detection tool.";
                                break;
                            case -2:
                                virtData = "Cannot run the hardware-assisted virtualization detection tool." + Environment.NewLine + "This tool will does not run on this operating system.";
                                break;
                            case -3:
                                virtData = "Cannot run the hardware-assisted virtualization detection tool." + Environment.NewLine + "This tool runs on computers that have a processor from Intel, AMD or VIA.";
                                break;
                            default:
                                break;
                        }

                        return exitCode == 0;
                    }

                    // A missing tool is treated as virtualization being unavailable, with no
                    // exception raised.
                    log.Warn("Can't find HAVTool file (virtualization is false): " + filePath);
                    return false;
                }

                // A true result is reported as virtualization enabled in the firmware, as the
                // messages below say.
                if (IsProcessorFeaturePresent(21))
                {
                    virtData = "Virtualization is enabled in the firmware.";
                    return true;
                }

                virtData = "Virtualization is disabled in the firmware.";
                return false;
            }
            catch (Exception e)
            {
                log.Error("Failed to detect virtualization.", e);
                ActionStatus.SendException(e);
                return false;
            }
        }

        /// <summary>
        /// Runs haxm_check.exe and returns true only when both the VT and the NX lines report
        /// "yes"; the trimmed output is kept in haxmData for the system-info report.
        /// </summary>
        public static bool IsHaxmInstalled()
        {
            try
            {
                string output = string.Empty;
                using (var process = new Process())
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.FileName = Path.Combine(Application.StartupPath, "haxm_check.exe");
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    // Standard output is read to the end before WaitForExit, so the child never
                    // blocks on a full output pipe.
                    output = process.StandardOutput.ReadToEnd();
                    haxmData = output.Trim();
                    process.WaitForExit();
                }

                // Splitting on the two labels leaves just the values. Example: "VT support --
                // yes\r\nNX support -- yes" gives ["yes\r\n", "yes"], so the result is true.
                // Output with one label or none gives fewer than two parts, so the result is
                // false.
                string[] strArr = output.Split(new string[] { "VT support -- ", "NX support -- " }, StringSplitOptions.RemoveEmptyEntries);
                bool value = (strArr.Length == 2);
                for (int i = 0; i < strArr.Length; i++)
                {
                    value &= strArr[i].Trim() == "yes";
                }

                return value;
            }
            catch (Exception e)
            {
                log.Error("Failed to detect VT/NX support.", e);
                ActionStatus.SendException(e);
                return false;
            }
        }

        /// <summary>
        /// Downloads the installer JSON and picks "downloadUrl" on 64-bit systems or
        /// "downloadUrlx86" otherwise. The URL is then checked with CheckUrl. Every failure is
        /// logged and reported, shown in a message box unless silent, and returns an empty string.
        /// </summary>
        private static string GetMsiUrl(string url, bool is64BitOS, bool isSilentMode)
        {
            log.Info("Getting MSI download url from: " + url);
            string msiUrl = string.Empty;
            try
            {
                // The random q parameter makes the URL different on each call, so an earlier
                // cached response is not reused.
                using (WebClient client = new WebClient())
                using (MemoryStream mStream = new MemoryStream(client.DownloadData(string.Format("{0}?q={1}", url, new Random().Next().ToString()))))
                using (StreamReader sr = new StreamReader(mStream))
                {
                    JObject o = JObject.Parse(sr.ReadToEnd());

                    // A missing key gives null, which the empty check below catches.
                    msiUrl = is64BitOS ? (string)o["downloadUrl"] : (string)o["downloadUrlx86"];
                }

                if (string.IsNullOrEmpty(msiUrl))
                {
                    log.Error("Url to .msi file is empty.");
                    ActionStatus.SendException(new Exception("Url to .msi file is empty."));
                    if (!isSilentMode)
                    {
                        MessageBox.Show("Url to .msi file is empty.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return string.Empty;
                }

                if (!CheckUrl(msiUrl))
                {
                    log.Error("Url not well formatted or unreachable: " + msiUrl);
                    ActionStatus.SendException(new Exception(string.Format("'{0}' Url not well formatted or unreachable.", msiUrl)));
                    if (!isSilentMode)
                    {
                        MessageBox.Show(string.Format("'{0}' Url not well formatted or unreachable.", msiUrl), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return string.Empty;
                }

                log.Info("MSI download url: " + msiUrl);
                return msiUrl;
            }
            catch (Exception e)
            {
                log.Error("Can't get json on address: " + url, e);
                ActionStatus.SendException(new Exception(string.Format("Can't get json on address: '{0}'. Reason: {1}", url, e.Message)));
                if (!isSilentMode)
                {
                    MessageBox.Show(string.Format("Can't get json on address: {0}\r\nReason:\r\n{1}", url, e.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Downloads the game JSON into jsonFile, deserializes it into applicationData and copies
        /// its package name and referrer URL into the static fields. Any failure returns false,
        /// which makes Main exit.
        /// </summary>
        private static bool ReadApplicationData(string jsonUrl)
        {
            log.Info("Reading application data from: " + jsonUrl);
            try
            {
                // The download target folder may not exist yet on the first run, and
                // Initialization, which also creates it, runs only later.
                Directory.CreateDirectory(localAppDataPath);
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(new Uri(jsonUrl + "?q=" + new Random().Next().ToString()), jsonFile);
                }

                if (System.IO.File.Exists(jsonFile))
                {
                    string jsonText = System.IO.File.ReadAllText(jsonFile);
                    applicationData = JsonConvert.DeserializeObject<ApplicationData>(jsonText);
                    apkPackageName = applicationData.ApkPackageName;
                    sourceUrl = applicationData.ReferrerUrl;
                    log.Info("Data read from json:" + Environment.NewLine + jsonText);
                    return true;
                }
                else
                {
                    log.Error("Can't find file: " + jsonFile);
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to read application data from: " + jsonUrl, e);

                // ActionStatus is set up here so the failure can be reported before Initialization
                // runs; when called from Main, installId and hwid are still empty strings at this
                // point.
                ActionStatus.Initialize(installId, Application.ProductVersion, sourceUrl, isVirtualizationEnabled, hwid, emulatorType, apkPackageName);
                
                ActionStatus.SendException(new Exception(string.Format("Exception during read Application Data. Url: {0}. {1}", jsonUrl, e.Message)));
                // Either way the method returns false; the dialog only delays that until the user
                // closes it.
                if (!isQuietMode && MessageBox.Show(e.Message, "Error during read application data.", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the URL is well formed and a HEAD request gets a response. A
        /// format error or any WebException, which includes HTTP error statuses thrown by
        /// GetResponse, returns false.
        /// </summary>
        public static bool CheckUrl(string url)
        {
            try
            {
                Uri URI = new Uri(url);
                if (URI.IsWellFormedOriginalString())
                {
                    HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    myHttpWebRequest.Method = "HEAD";
                    myHttpWebRequest.KeepAlive = false;
                    // The response is disposed at once, because only its arrival matters and an
                    // open response would keep the connection busy.
                    using (myHttpWebRequest.GetResponse())
                    {
                    }
                    return true;
                }
                return false;
            }
            catch (UriFormatException)
            {
                return false;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Treats the network as up when any configured site responds through
        /// SiteConnectionChecker. A null list, an empty list or an empty first entry skips the
        /// check and returns true.
        /// </summary>
        private static bool NetworkConnectionCheck(string[] siteAddresses)
        {
            log.Info("Initialization of network connection checking.");
            if (siteAddresses != null && siteAddresses.Length > 0 && !string.IsNullOrEmpty(siteAddresses[0]))
            {
                var siteConnection = new SiteConnectionChecker(siteAddresses);
                if (siteConnection.IsAnyResponse())
                {
                    log.Info("Connected to the Internet.");                  
                    return true;
                }
                else
                {
                    log.Info("Possibly no the Internet connection.");
                    return false;
                }
            }
            log.Info("List of sites for ping is empty. Skip of checking of the Internet connection.");
            return true;
        }
    }
}
