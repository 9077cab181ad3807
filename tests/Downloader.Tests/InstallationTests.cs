/*
 * Exercises installation and download end to end against the server shared by the statistics
 * collection. Each test first counts the request-log lines already written, then drives
 * InstallationQueue or AsyncDownloader, and then waits for new lines to appear in a required
 * order. Installs go through Install, which blocks on AllFilesInstalledEvent, so every assertion
 * runs after the queue has finished its one item. Parallel runs are turned off for the assembly,
 * so one test's requests never mix into another's skip range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace Downloader.Tests
{
    /// <summary>
    /// Joining the "statistics" collection injects the shared StatisticsFixture, so its proxy, PATH
    /// and ActionStatus settings are in place before any test here runs.
    /// </summary>
    [Collection("statistics")]
    public class InstallationTests
    {
        /// <summary>
        /// InstallationQueue counts every file it has installed in this process.
        /// </summary>
        private static int filesInstalled;

        private readonly StubServer server;

        public InstallationTests(StatisticsFixture fixture)
        {
            server = fixture.Server;
        }

        [Fact]
        public void MsiThatMsiexecRejectsEndsInInstallationErrorWithItsLogUploaded()
        {
            // The log is shared by every test in the collection. Counting its lines first lets
            // WaitFor look only at requests this test causes.
            int skip = server.Lines().Length;
            string msi = Path.Combine(server.Folder, "rejected.msi");
            // Plain text behind an .msi name, so running it as a package fails.
            System.IO.File.WriteAllText(msi, "not a Windows Installer package");

            Install(new InstallData { ProcessStartInfo = new ProcessStartInfo(msi, $"INSTALLDIR=\"{server.Folder}/app\""), FileType = InstallData.DownloadFileType.MSI });

            // The flag must stay false when the MSI run does not succeed.
            Assert.False(InstallationQueue.IsMsiInstalled);
            // The required order is a status=3 action, then the MSIInstallationError action, then
            // the MSI log upload. The third match is read back below.
            var lines = server.WaitFor(skip, @"^GET /action\?.*&status=3&", $@"^GET /action\?.*&status={(int)Status.MSIInstallationError}&", @"^POST /msilog\?");
            // For an upload line, Detail is the path where the server saved the file, so the
            // uploaded log text can be checked.
            Assert.Contains("Error 1620", System.IO.File.ReadAllText(StubServer.Detail(lines[2])));
            // The same log text must also be posted to the tagged input, with msi-log among its
            // tags.
            server.WaitFor(skip, @"^POST /inputs/downloader-input-key/tag/downloader,belvoto,msi-log .*Error 1620");
        }

        [Fact]
        public void FailedDotNetSetupEndsInInstallationFailedWithItsLogZipped()
        {
            int skip = server.Lines().Length;
            // The name is that of a .NET Framework setup log dated today, placed in the temp
            // folder. The DotNet failure path must find it there and upload it.
            string log = Path.Combine(Path.GetTempPath(), $"Microsoft .NET Framework 4.5.1 Setup_{DateTime.Now:yyyyMMdd}_235959.html");
            System.IO.File.WriteAllText(log, "<html>setup failed</html>");
            try
            {
                // Runs the program named false, looked up on PATH (which has stubs/ first), so the
                // setup step does not succeed.
                Install(new InstallData { ProcessStartInfo = new ProcessStartInfo("false") { UseShellExecute = false }, FileType = InstallData.DownloadFileType.DotNet });

                // The required order is a status=8 action, then the /dotnetInstall upload, then
                // the DownloaderDotNetInstallationFailed status.
                var lines = server.WaitFor(skip, @"^GET /action\?.*&status=8&", @"^POST /dotnetInstall\?", $@"^GET /action\?.*&status={(int)Status.DownloaderDotNetInstallationFailed}&");
                // The upload is a zip. Its entry named after the log must hold the log text
                // unchanged.
                using (var zip = new ZipArchive(System.IO.File.OpenRead(StubServer.Detail(lines[1]))))
                using (var entry = new StreamReader(zip.Entries.Single(e => e.Name == Path.GetFileName(log)).Open()))
                {
                    Assert.Equal("<html>setup failed</html>", entry.ReadToEnd());
                }
                // The trailing $ makes the tagged post carry exactly the log text and nothing
                // after it.
                server.WaitFor(skip, "^POST /inputs/downloader-input-key/tag/downloader,belvoto,dotnet-log <html>setup failed</html>$");
            }
            finally
            {
                // The log is removed even when an assertion fails, so a later run on the same day
                // does not pick up a leftover file.
                System.IO.File.Delete(log);
            }
        }

        [Fact]
        public void ResumingAFileAlreadyWholeCompletesItWithoutDownloadingAgain()
        {
            int skip = server.Lines().Length;
            string folder = StubServer.NewFolder();
            // A complete copy is put in place first, so the resume finds nothing missing.
            System.IO.File.Copy(Path.Combine(StubServer.Stubs, "www", "games", "game.json"), Path.Combine(folder, "game.json"));
            var downloader = new AsyncDownloader { LocalDirectory = folder };
            downloader.AddFile("http://downloads.example/games/game.json", true);
            File completed = null;
            // Here File is the downloader's own type, which has IsComplete; that is why
            // file-system calls elsewhere spell out System.IO.File.
            downloader.DownloadingFileCompleted += (sender, e) => completed = (File)sender;

            downloader.StartDownload();

            // If the event never fired, completed?.IsComplete is null and Assert.True fails, so
            // this also proves the event was raised.
            Assert.True(completed?.IsComplete);
            Assert.True(downloader.IsAllFilesComplete);
            // With no new GET for the file, the existing bytes were kept without being fetched
            // again.
            Assert.DoesNotContain(server.Lines().Skip(skip), line => line.StartsWith("GET /games/game.json"));
        }

        [Fact]
        public void InstallersThatCannotStartStillEndTheQueueAsFailed()
        {
            int skip = server.Lines().Length;
            // The path does not exist and shell execute is off, so starting it throws. The queue
            // must still report the DotNet failure.
            Install(new InstallData { ProcessStartInfo = new ProcessStartInfo(Path.Combine(server.Folder, "missing-setup.exe")) { UseShellExecute = false }, FileType = InstallData.DownloadFileType.DotNet });
            server.WaitFor(skip, $@"^GET /action\?.*&status={(int)Status.DownloaderDotNetInstallationFailed}&");

            // A name containing a NUL character cannot be started. Install still needs
            // AllFilesInstalledEvent to fire, and the MSI flag must stay false.
            Install(new InstallData { ProcessStartInfo = new ProcessStartInfo("bad\0name.msi"), FileType = InstallData.DownloadFileType.MSI });
            Assert.False(InstallationQueue.IsMsiInstalled);
        }

        [Fact]
        public void ResumingFromAServerThatIgnoresTheRangeKeepsOnlyTheWholeFile()
        {
            string served = StubServer.NewFolder(), folder = StubServer.NewFolder();
            byte[] whole = System.IO.File.ReadAllBytes(Path.Combine(StubServer.Stubs, "www", "games", "game.json"));
            System.IO.File.WriteAllBytes(Path.Combine(served, "game.json"), whole);
            // The local copy holds only the first 10 bytes, so a resume would ask for the rest
            // starting at byte 10.
            System.IO.File.WriteAllBytes(Path.Combine(folder, "game.json"), whole.Take(10).ToArray());
            int port = StubServer.FreePort();
            // Python's http.server serves the folder on a free loopback port. -u unbuffers its
            // output so the first line arrives promptly.
            using (var plain = Process.Start(new ProcessStartInfo("python3", $"-u -m http.server {port} --bind 127.0.0.1 --directory \"{served}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // Its first output line is taken as the sign that it is listening.
                    plain.StandardOutput.ReadLine();
                    var downloader = new AsyncDownloader { LocalDirectory = folder };
                    downloader.AddFile($"http://127.0.0.1:{port}/game.json", true);

                    downloader.StartDownload();

                    // Appending a full response to the 10 kept bytes would make the file longer
                    // than whole, and this comparison would then fail.
                    Assert.Equal(whole, System.IO.File.ReadAllBytes(Path.Combine(folder, "game.json")));
                }
                finally
                {
                    // The server is killed in finally so it does not outlive a failing test.
                    plain.Kill();
                }
            }
        }

        [Fact]
        public void DownloaderMadeFromAUrlListDownloadsIntoTheCurrentFolder()
        {
            // The current directory is process-wide, so it is saved here and restored in finally
            // for the other tests.
            string folder = StubServer.NewFolder(), current = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                // The URL-list constructor sets no LocalDirectory, so the file must land in the
                // current folder, which was just made new and empty.
                var downloader = new AsyncDownloader(new List<string> { "http://downloads.example/games/game.json" });
                using (var done = new ManualResetEventSlim())
                {
                    downloader.DownloadingFileCompleted += (sender, e) => done.Set();
                    downloader.StartDownload();
                    Assert.True(done.Wait(TimeSpan.FromSeconds(20)), "Download did not finish.");
                }
                Assert.Equal(System.IO.File.ReadAllBytes(Path.Combine(StubServer.Stubs, "www", "games", "game.json")),
                    System.IO.File.ReadAllBytes(Path.Combine(folder, "game.json")));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        /// <summary>
        /// Runs one item through InstallationQueue and blocks for up to 30 s until
        /// AllFilesInstalledEvent fires. The handler is attached before Add and ExecuteInstallation
        /// so an early event is not missed. It is detached in finally, because a later install
        /// would otherwise call Set on this already-disposed event, which throws
        /// ObjectDisposedException.
        /// </summary>
        private static void Install(InstallData installData)
        {
            using (var done = new ManualResetEventSlim())
            {
                EventHandler<EventArgs> handler = (sender, e) => done.Set();
                InstallationQueue.AllFilesInstalledEvent += handler;
                try
                {
                    InstallationQueue.Add(installData);
                    InstallationQueue.ExecuteInstallation(++filesInstalled);
                    Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "Installation did not finish.");
                }
                finally
                {
                    InstallationQueue.AllFilesInstalledEvent -= handler;
                }
            }
        }
    }
}
