using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace Downloader.Tests
{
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
            int skip = server.Lines().Length;
            string msi = Path.Combine(server.Folder, "rejected.msi");
            System.IO.File.WriteAllText(msi, "not a Windows Installer package");

            Install(new InstallData { ProcessStartInfo = new ProcessStartInfo(msi, $"INSTALLDIR=\"{server.Folder}/app\""), FileType = InstallData.DownloadFileType.MSI });

            Assert.False(InstallationQueue.IsMsiInstalled);
            var lines = server.WaitFor(skip, @"^GET /action\?.*&status=3&", $@"^GET /action\?.*&status={(int)Status.MSIInstallationError}&", @"^POST /msilog\?");
            Assert.Contains("Error 1620", System.IO.File.ReadAllText(StubServer.Detail(lines[2])));
            server.WaitFor(skip, @"^POST /inputs/downloader-input-key/tag/downloader,belvoto,msi-log .*Error 1620");
        }

        [Fact]
        public void FailedDotNetSetupEndsInInstallationFailedWithItsLogZipped()
        {
            int skip = server.Lines().Length;
            string log = Path.Combine(Path.GetTempPath(), $"Microsoft .NET Framework 4.5.1 Setup_{DateTime.Now:yyyyMMdd}_235959.html");
            System.IO.File.WriteAllText(log, "<html>setup failed</html>");
            try
            {
                Install(new InstallData { ProcessStartInfo = new ProcessStartInfo("false") { UseShellExecute = false }, FileType = InstallData.DownloadFileType.DotNet });

                var lines = server.WaitFor(skip, @"^GET /action\?.*&status=8&", @"^POST /dotnetInstall\?", $@"^GET /action\?.*&status={(int)Status.DownloaderDotNetInstallationFailed}&");
                using (var zip = new ZipArchive(System.IO.File.OpenRead(StubServer.Detail(lines[1]))))
                using (var entry = new StreamReader(zip.Entries.Single(e => e.Name == Path.GetFileName(log)).Open()))
                {
                    Assert.Equal("<html>setup failed</html>", entry.ReadToEnd());
                }
                server.WaitFor(skip, "^POST /inputs/downloader-input-key/tag/downloader,belvoto,dotnet-log <html>setup failed</html>$");
            }
            finally
            {
                System.IO.File.Delete(log);
            }
        }

        [Fact]
        public void ResumingAFileAlreadyWholeCompletesItWithoutDownloadingAgain()
        {
            int skip = server.Lines().Length;
            string folder = StubServer.NewFolder();
            System.IO.File.Copy(Path.Combine(StubServer.Stubs, "www", "games", "game.json"), Path.Combine(folder, "game.json"));
            var downloader = new AsyncDownloader { LocalDirectory = folder };
            downloader.AddFile("http://downloads.example/games/game.json", true);
            File completed = null;
            downloader.DownloadingFileCompleted += (sender, e) => completed = (File)sender;

            downloader.StartDownload();

            Assert.True(completed?.IsComplete);
            Assert.True(downloader.IsAllFilesComplete);
            Assert.DoesNotContain(server.Lines().Skip(skip), line => line.StartsWith("GET /games/game.json"));
        }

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
