/*
 * Integration tests that run the downloader end to end through the start script in the stub
 * folder, once per test class through its fixture. The fixture gives the process its own home,
 * temp and registry folders, a server log and a random port through environment variables, and
 * clears the install folder left by earlier runs. It then waits up to three minutes and loads the
 * server log. The tests compare the downloaded files byte for byte with the served ones, read the
 * file the started program wrote, and check status requests in the log with StubServer.InOrder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Downloader.Tests
{
    /// <summary>
    /// Runs the README's start command once, with a fresh home, temp and registry folder, and waits until the downloader exits.
    /// </summary>
    public class DownloaderRunFixture
    {
        /// <summary>
        /// With no arguments, the run uses the downloader's defaults, which DownloaderRunTests
        /// expect to put the files under tmp and the JSON path under home.
        /// </summary>
        public DownloaderRunFixture() : this(folder => string.Empty)
        {
        }

        /// <param name="arguments">The downloader's arguments, made from the run's folder.</param>
        protected DownloaderRunFixture(Func<string, string> arguments)
        {
            Folder = StubServer.NewFolder();
            foreach (var name in new[] { "home", "tmp", "registry" })
            {
                Directory.CreateDirectory(Path.Combine(Folder, name));
            }
            // Deleted first, so started.txt can only come from this run.
            InstallPath = Path.Combine(StubServer.Root, "src", "bin", "Debug", "net48", Program.ProductName);
            if (Directory.Exists(InstallPath))
            {
                Directory.Delete(InstallPath, true);
            }

            // UseShellExecute must be false for the EnvironmentVariables below to reach the child
            // process.
            var start = new ProcessStartInfo(Path.Combine(StubServer.Stubs, "start"), arguments(Folder)) { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = Path.Combine(Folder, "home");
            start.EnvironmentVariables["TMPDIR"] = Path.Combine(Folder, "tmp");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            start.EnvironmentVariables["SERVER_LOG"] = Path.Combine(Folder, "server.log");
            // Next excludes its upper bound, so the port is between 20000 and 29999; a random port
            // makes clashes between runs unlikely.
            start.EnvironmentVariables["PORT"] = new Random().Next(20000, 30000).ToString();
            using (var process = Process.Start(start))
            {
                // A hung run is killed after three minutes and Exited stays false, which the tests
                // that check Exited then report.
                Exited = process.WaitForExit(180000);
                if (!Exited)
                {
                    process.Kill();
                }
            }
            // Read only after the process has ended; a missing log makes the fixture throw.
            Log = System.IO.File.ReadAllLines(Path.Combine(Folder, "server.log"));
        }

        public string Folder { get; }
        public string InstallPath { get; }
        public bool Exited { get; }
        public string[] Log { get; }
    }

    /// <summary>
    /// The start command as the resume service starts the downloader: silent, with a temp folder and a data folder that does not exist yet.
    /// </summary>
    public sealed class SilentRunFixture : DownloaderRunFixture
    {
        /// <summary>
        /// Arguments in order: the quiet switch, the temp folder, two empty strings and the data
        /// folder, each quoted.
        /// </summary>
        public SilentRunFixture() : base(folder => $"/q \"{folder}/resume\" \"\" \"\" \"{Path.Combine(folder, "data")}\"")
        {
        }
    }

    public class SilentRunTests : IClassFixture<SilentRunFixture>
    {
        private readonly SilentRunFixture run;

        public SilentRunTests(SilentRunFixture run)
        {
            this.run = run;
        }

        [Fact]
        public void DownloadsIntoTheTempFolderArgumentAndStartsTheProgramWithTheDataFolder()
        {
            Assert.True(run.Exited, "The downloader did not exit by itself.");
            // The MSI must land in the resume folder given as an argument, not in the default temp
            // path.
            Assert.Equal(System.IO.File.ReadAllBytes(Path.Combine(StubServer.Stubs, "www", "installer", "BelvoTo.msi")),
                System.IO.File.ReadAllBytes(Path.Combine(run.Folder, "resume", "BelvoTo.msi")));
            // The patterns are regular expressions: statuses 1, 2 and 4 must appear in this order,
            // with the status 2 request carrying version 1.0.0.0.
            Assert.NotNull(StubServer.InOrder(run.Log, new[] { "&status=1&", @"&version=1\.0\.0\.0&.*&status=2&", "&status=4&" }));
            // The started program's started.txt must show game.json under the data folder
            // argument.
            Assert.Equal("InstallApp " + Path.Combine(run.Folder, "data", "game.json"),
                System.IO.File.ReadAllText(Path.Combine(run.InstallPath, "started.txt")).Trim());
        }
    }

    public class DownloaderRunTests : IClassFixture<DownloaderRunFixture>
    {
        private readonly DownloaderRunFixture run;

        public DownloaderRunTests(DownloaderRunFixture run)
        {
            this.run = run;
        }

        [Fact]
        public void StartUpReportsInitializationWithTheGamePackage()
        {
            Assert.Contains(run.Log, line => line.StartsWith("GET /action?") && line.Contains("&status=1&") && line.Contains("&apkPackageName=com.example.game"));
        }

        [Fact]
        public void SysInfoArrivesWithOsAndFreeDiskSpace()
        {
            // Empty os or hddFreeSpace fields would mean SysInfo sent nothing for them; in the
            // haxm field, + is an encoded space.
            Assert.Contains(run.Log, line => line.StartsWith("POST /sysinfo ") && !line.Contains("&os=&") && !line.Contains("&hddFreeSpace=&") && line.Contains("&haxm=VT+support"));
        }

        [Fact]
        public void DownloadsInstallsAndStartsTheInstalledProgram()
        {
            Assert.True(run.Exited, "The downloader did not exit by itself.");
            // Both installers are expected, so the test environment must report .NET 4.5.1 as
            // missing.
            foreach (var name in new[] { "BelvoTo.msi", "NDP451-KB2858728-x86-x64-AllOS-ENU.exe" })
            {
                Assert.Equal(System.IO.File.ReadAllBytes(Path.Combine(StubServer.Stubs, "www", "installer", name)),
                    System.IO.File.ReadAllBytes(Path.Combine(run.Folder, "tmp", "BelvoTo_resume", name)));
            }
            // Without a data folder argument, the JSON path falls under the .local/share folder in
            // HOME.
            Assert.Equal("InstallApp " + Path.Combine(run.Folder, "home", ".local", "share", "BelvoTo", "game.json"),
                System.IO.File.ReadAllText(Path.Combine(run.InstallPath, "started.txt")).Trim());
            Assert.NotNull(StubServer.InOrder(run.Log, new[] { "&status=8&", "&status=3&", "&status=4&" }));
        }
    }
}
