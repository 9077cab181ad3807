/*
 * Checks what the statistics layer sends. ActionStatus calls must reach the server in call order
 * and carry the hwid and install id. LogglyQueue, built from a log4net appender element, must post
 * camel-cased JSON to a tagged input. StatisticsQueue must send a refused message again before
 * anything queued after it. Every request goes through the fixture's proxy, so the server logs it
 * whatever host the URL names.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Downloader.StatisticsMessaging;
using Downloader.Utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Downloader.Tests
{
    [Collection("statistics")]
    public class StatisticsTests
    {
        private readonly StubServer server;

        public StatisticsTests(StatisticsFixture fixture)
        {
            server = fixture.Server;
        }

        [Fact]
        public void StatusExceptionSysInfoAndMsiLogArriveInOrderWithHwidAndInstallId()
        {
            int skip = server.Lines().Length;
            string msiLog = Path.Combine(server.Folder, "msi.log");
            System.IO.File.WriteAllText(msiLog, "MSI log text");

            // These four calls are made in the same order the WaitFor patterns below expect.
            ActionStatus.SendStatus(Status.DownloaderInitialization);
            ActionStatus.SendException(new InvalidOperationException("probe failure"));
            ActionStatus.SendSysInfo(new SysInfo(true), "VT support -- yes", "Virtualization is enabled.", string.Empty);
            ActionStatus.SendFile(msiLog, FileMessage.UploadFileType.MsiLog);

            // Form encoding turns the space in the message into +, which the pattern escapes.
            var lines = server.WaitFor(skip, @"^GET /action\?.*&status=1&", "^POST /exception .*probe\\+failure", "^POST /sysinfo ", @"^POST /msilog\?");
            // The source URL from StatisticsFixture travels encoded with lowercase hex, so its own
            // query string stays inside one parameter.
            Assert.Contains("&sourceUrl=http%3a%2f%2fgames.example%2fgame%3fref%3dad%26id%3d7&", lines[0]);
            Assert.Contains("instId=" + Info.InstallId, lines[0]);
            Assert.Contains("instId=" + Info.InstallId, lines[1]);
            Assert.Contains("instId=" + Info.InstallId, lines[2]);
            // The MSI log upload names the id installId, while the other three requests use
            // instId.
            Assert.Contains("installId=" + Info.InstallId, lines[3]);
            Assert.All(lines, line => Assert.Contains("hwid=" + Info.Hwid, line));
            Assert.Equal("MSI log text", System.IO.File.ReadAllText(StubServer.Detail(lines[3])));
        }

        [Fact]
        public void LogglyQueueFromLog4NetXmlPostsCamelCasedJsonToTaggedInput()
        {
            int skip = server.Lines().Length;
            // The post path is built from rootUrl and inputKey, followed by the tag list.
            var queue = new LogglyQueue().GetLogglyQueue(Log4NetXml("<rootUrl value=\"http://logs.example/\" /><inputKey value=\"token1\" />"));
            queue.Source = "Downloader";

            Assert.True(queue.SendAction(new ActionMessage(Status.Completed, "HW1", "MAC1", "192.0.2.1", "install1", "1.0.0", "http://games.example/game", true, "Windows", "BelvoTo", "com.example.game")));

            // For a JSON post, Detail is the body. Its keys are camel-cased.
            var json = JObject.Parse(StubServer.Detail(server.WaitFor(skip, "^POST /inputs/token1/tag/downloader,belvoto,status ")[0]));
            Assert.Equal("HW1", (string)json["hwid"]);
            Assert.Equal("install1", (string)json["installId"]);
            Assert.Equal("192.0.2.1", (string)json["ipAddress"]);
            Assert.Equal((int)Status.Completed, (int)json["status"]);
            Assert.Equal("com.example.game", (string)json["apkPackageName"]);
            Assert.True((bool)json["virtualization"]);
        }

        [Fact]
        public void GetLogglyQueueReturnsNullWithoutInputKey()
        {
            // Without inputKey, no queue is built and the result is null.
            Assert.Null(new LogglyQueue().GetLogglyQueue(Log4NetXml("<rootUrl value=\"http://logs.example/\" />")));
        }

        [Fact]
        public void RefusedMessageStaysAtHeadAndGoesOutAgain()
        {
            int skip = server.Lines().Length;
            var queue = new StatisticsQueue { Url = "http://stats.example/refused", Source = "Downloader" };
            queue.Start();
            queue.Send(Message(Status.Start));
            queue.Send(Message(Status.Completed));

            // The first message goes to /refused, and the server answers 404.
            server.WaitFor(skip, @"^GET /refused/action\?hwid=RETRY.* 404");
            // The URL is changed while the queue runs. The next try reads the new value.
            queue.Url = "http://stats.example";

            // The refused first message (status=3) is sent again to the new URL before status=4
            // goes out, showing it stayed at the head of the queue.
            server.WaitFor(skip, @"^GET /refused/action\?hwid=RETRY.*&status=3&", @"^GET /action\?hwid=RETRY.*&status=3&", @"^GET /action\?hwid=RETRY.*&status=4&");
            queue.Stop();
        }

        private static ActionMessage Message(Status status)
        {
            // The hwid RETRY lets the patterns pick these messages out of the shared log.
            return new ActionMessage(status, "RETRY", "MAC1", "192.0.2.1", "install1", "1.0.0", string.Empty, false, "Windows", "BelvoTo", "com.example.game");
        }

        /// <summary>
        /// Wraps the given elements in an appender named LogglyAppender under a log4net root and
        /// returns that root.
        /// </summary>
        private static XmlElement Log4NetXml(string appenderContent)
        {
            var xml = new XmlDocument();
            xml.LoadXml("<log4net><appender name=\"LogglyAppender\">" + appenderContent + "</appender></log4net>");
            return xml.DocumentElement;
        }
    }
}
