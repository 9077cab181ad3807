/*
 * Starts the Python logging server from stubs/ on a free loopback port and reads its request log.
 * Lines returns everything logged so far. WaitFor polls until given patterns match in order after
 * a skip count, and Detail extracts the body or saved-file path from one line. StatisticsFixture
 * creates one server per collection, makes it the proxy for all WebRequest traffic, puts stubs/
 * first on PATH, points Program.localAppDataPath at the server folder and initializes
 * ActionStatus. Parallel test runs are off for the whole assembly, so tests sharing the log cannot
 * interleave.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Downloader;
using Downloader.Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Downloader.Tests
{
    /// <summary>
    /// Runs stubs/server.py for the tests and reads its request log.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        /// <summary>
        /// Found once, by walking up from the test binaries' folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Stubs = Path.Combine(Root, "stubs");

        private readonly Process process;

        public StubServer()
        {
            Folder = NewFolder();
            Port = FreePort();
            LogPath = Path.Combine(Folder, "server.log");
            // The server gets the port, the www folder it serves files from, and the log path.
            process = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}/server.py\" {Port} \"{Stubs}/www\" \"{LogPath}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server prints its first line, taken to mean it is ready.
            process.StandardOutput.ReadLine();
        }

        public string Folder { get; }
        public int Port { get; }
        public string LogPath { get; }

        public string[] Lines()
        {
            // ReadWrite sharing allows reading while the server still holds the log open.
            // OpenOrCreate yields no lines before the first request instead of throwing.
            using (var reader = new StreamReader(new FileStream(LogPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Drops the empty piece after the final newline.
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Waits up to 20 s until the lines logged after the first skip ones match the patterns, in that order; returns those lines.
        /// </summary>
        public string[] WaitFor(int skip, params string[] patterns)
        {
            string[] found = null;
            // 200 tries, with 100 ms of sleep after each, make the 20 s limit.
            for (int i = 0; i < 200 && found == null; i++, Thread.Sleep(100))
            {
                // The whole log is re-read on every try, so lines written in between are seen.
                found = InOrder(Lines().Skip(skip).ToArray(), patterns);
            }
            Assert.True(found != null, "Not logged in order: " + string.Join(" | ", patterns) + "\n" + string.Join("\n", Lines().Skip(skip)));
            return found;
        }

        /// <summary>
        /// What the server logged after method and path: a form or JSON body, or the path of an uploaded file.
        /// </summary>
        public static string Detail(string line)
        {
            // For "POST /msilog?a=1 /tmp/x", the text after the second space is "/tmp/x".
            return line.Substring(line.IndexOf(' ', line.IndexOf(' ') + 1) + 1);
        }

        /// <summary>
        /// Each pattern takes the first matching line after the previous pattern's line, and no
        /// line serves two patterns. For lines A,B,A and patterns A,A, the first and third lines
        /// are returned. The result is null once a pattern runs out of lines.
        /// </summary>
        public static string[] InOrder(string[] lines, string[] patterns)
        {
            var found = new string[patterns.Length];
            int at = 0;
            for (int p = 0; p < patterns.Length; p++, at++)
            {
                while (at < lines.Length && !Regex.IsMatch(lines[at], patterns[p]))
                {
                    at++;
                }
                if (at == lines.Length)
                {
                    return null;
                }
                found[p] = lines[at];
            }
            return found;
        }

        public static string NewFolder()
        {
            // A dash-free GUID gives each call its own folder under temp/downloader-tests.
            string folder = Path.Combine(Path.GetTempPath(), "downloader-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited. That case
            // is ignored so Dispose still completes.
            try { process.Kill(); } catch (InvalidOperationException) { }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped so the server can
            // bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs parent folders until one holds stubs/server.py.
            while (!System.IO.File.Exists(Path.Combine(dir.FullName, "stubs", "server.py")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }

    /// <summary>
    /// The statistics as Program starts them, against the stand-in server, with stubs/ first on PATH.
    /// </summary>
    public sealed class StatisticsFixture : IDisposable
    {
        public StatisticsFixture()
        {
            Server = new StubServer();
            // All WebRequest traffic, whatever host it names, goes to the server, so example hosts
            // are answered and logged there.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Server.Port);
            // The colon separator matches a Unix PATH.
            Environment.SetEnvironmentVariable("PATH", StubServer.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Program.localAppDataPath = Server.Folder;
            // The source URL given here is the one StatisticsTests expects, URL-encoded, in action
            // lines.
            ActionStatus.Initialize(Info.InstallId, "1.0.0", "http://games.example/game?ref=ad&id=7", false, Info.Hwid, "BelvoTo", "com.example.game");
        }

        public StubServer Server { get; }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// Ties the "statistics" name to one StatisticsFixture instance, which all three test classes
    /// share and which is disposed after them.
    /// </summary>
    [CollectionDefinition("statistics")]
    public class StatisticsCollection : ICollectionFixture<StatisticsFixture>
    {
    }
}
