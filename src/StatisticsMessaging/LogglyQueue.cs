/*
 * Sends statistics messages to Loggly's HTTP inputs endpoint as JSON or raw text, tagged by source
 * and message kind. GetLogglyQueue builds a configured instance from the LogglyAppender node of
 * the log4net XML, and the base class's worker thread then calls the Send overrides. Action sends
 * return false on failure and are retried; exception messages are accepted without being sent, and
 * sysinfo and file sends report success even when they fail, so those leave the queue after one
 * attempt.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Downloader.StatisticsMessaging {
	public class LogglyQueue : StatisticsMessagingQueue {
		public string Token { get; set; }
		/// <summary>
		/// Captured once when the queue object is created and added to every JSON payload.
		/// </summary>
		private readonly string MachineName = Environment.MachineName;

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Returns a new queue rather than configuring this one; the new queue has no Source, which
		/// must be set before sending because every URL reads Source[0]. With several
		/// LogglyAppender nodes, the last one's values win.
		/// </summary>
		public LogglyQueue GetLogglyQueue(XmlElement log4NetXml) {
			try {
				var rootUrl = string.Empty;
				var inputKey = string.Empty;
				if (log4NetXml == null) {
					log.Error("The 'log4net' section is not found in configuration.");
					return null;
				}

				foreach (XmlNode childNode in log4NetXml) {
					if (childNode.Attributes?["name"]?.Value != "LogglyAppender")
						continue;
					rootUrl = childNode.SelectSingleNode("rootUrl")?.Attributes?["value"]?.Value;
					inputKey = childNode.SelectSingleNode("inputKey")?.Attributes?["value"]?.Value;
				}

				// rootUrl is joined to "inputs" without a separator, so it needs a trailing slash
				// to form a path ending in /inputs.
				if (!string.IsNullOrEmpty(rootUrl) && !string.IsNullOrEmpty(inputKey))
					return new LogglyQueue {
						Url = rootUrl + "inputs",
						Token = inputKey
					};

				log.Error(
					"Some of 'rootUrl' or 'inputKey' elements in log4net configuration are null or not found.");
				return null;
			} catch (Exception ex) {
				log.Error("Error during parsing log4net configuration.", ex);
				return null;
			}
		}

		public override bool SendAction(ActionMessage message) {
			log.Info($"Sending status '{(int) message?.Status}' to {Url}.");
			try {
				// The camel-case resolver renames keys: MachineName becomes machineName, HWID
				// becomes hwid and IPAddress becomes ipAddress.
				var settings = new JsonSerializerSettings {
					ContractResolver = new CamelCasePropertyNamesContractResolver()
				};
				var isOk = false;
				// Null message fields serialize as JSON nulls, except Virtualization, which falls
				// back to false.
				var sendedObject = new {
					MachineName = MachineName,
					InstallId = message?.InstallId,
					HWID = message?.Hwid,
					IPAddress = message?.IpAddressLocal,
					MacAddress = message?.MacAddress,
					Virtualization = message?.Virtualization ?? false,
					Platform = message?.Platform,
					SourceUrl = message?.SourceUrl,
					Version = message?.Version,
					Status = (int) message?.Status,
					EmulatorType = message?.EmulatorType,
					ApkPackageName = message?.ApkPackageName,
					Date = DateTime.UtcNow
				};
				var buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendedObject, settings));
				// Only the first letter of Source is lower-cased: a Source of "Downloader" tags
				// the event downloader,belvoto,status.
				var request =
					(HttpWebRequest) WebRequest.Create(
						$"{Url}/{Token}/tag/{char.ToLowerInvariant(Source[0])}{Source.Substring(1)},belvoto,status");
				request.Method = "POST";
				request.KeepAlive = true;
				request.ContentType = "application/json";
				request.ContentLength = buffer.Length;

				using (var post = request.GetRequestStream())
					post.Write(buffer, 0, buffer.Length);

				// Only HTTP 200 counts as delivered; error statuses make GetResponse throw, and
				// the catch turns that into false so the base loop retries after a second.
				using (var response = (HttpWebResponse) request.GetResponse()) {
					isOk = response.StatusCode == HttpStatusCode.OK;
				}

				return isOk;
			} catch (Exception ex) {
				log.Error($"Can't send ActionLog status: '{(int) message?.Status}' to Loggly [{Url}]", ex);
				return false;
			}
		}

		/// <summary>
		/// Reports success without sending, so the base loop discards exception messages on this
		/// queue.
		/// </summary>
		public override bool SendException(ExceptionMessage message) {
			return true;
		}

		public override bool SendSysInfo(SysInfoMessage message) {
			log.Info($"Sending sysinfo to {Url}.");
			try {
				var settings = new JsonSerializerSettings {
					ContractResolver = new CamelCasePropertyNamesContractResolver()
				};
				var sendedObject = new {
					MachineName = MachineName,
					HWID = message?.Hwid,
					MacAddress = message?.MacAddress,
					IpAddress = message?.IpAddressLocal,
					Version = message?.Version,
					CpuType = message?.Cpu,
					CpuUsage = message?.CpuUsage,
					OsName = message?.Os,
					OsArchitecture = message?.OsArchitecture,
					RamTotal = message?.Ram,
					RamFree = message?.RamFree,
					DriveFreeMb = message?.HddFreeSpace,
					DotNetVersion = message?.DotNetVersions,
					VideoCardName = message?.Gpu,
					InstallId = message?.InstallId,
					Haxm = message?.Haxm,
					Vmm = message?.VirtualizationData,
					Bandwidth = message?.Bandwidth,
					EmulatorType = message?.EmulatorType,
					OpenGlVersion = message?.OpenGLVersion,
					OpenGlVendor = message?.OpenGLVendor,
					OpenGlRendered = message?.OpenGLRendered,
					OpenGlExtensions = message?.OpenGLExtensions,
					Date = DateTime.UtcNow
				};
				var buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendedObject, settings));
				var request =
					(HttpWebRequest) WebRequest.Create(
						$"{Url}/{Token}/tag/{char.ToLowerInvariant(Source[0])}{Source.Substring(1)},belvoto,sysInfo");
				request.Method = "POST";
				request.KeepAlive = true;
				request.ContentType = "application/json";
				request.ContentLength = buffer.Length;

				using (var post = request.GetRequestStream())
					post.Write(buffer, 0, buffer.Length);

				// The response is opened only to complete the request; its status is not checked.
				using (request.GetResponse()) {
				}

				return true;
			} catch (Exception ex) {
				log.Error($"Can't send sysinfo to statistics [{Url}]", ex);
				// Returns true on failure too, so a sysinfo message is dropped rather than
				// retried.
				return true;
			}
		}

		public override bool SendFile(FileMessage message) {
			try {
				// A missing file counts as handled, so the queue moves past it.
				if (!System.IO.File.Exists(message.FilePath)) {
					log.Warn($"File not found: {message.FilePath}.");
					return true;
				}

				log.Info($"Uploading file '{message?.FilePath}' to {Url}.");
				HttpWebRequest request = null;
				// The whole file is read as text and re-encoded as UTF-8 for the body.
				var logText = System.IO.File.ReadAllText(message.FilePath);
				var buffer = Encoding.UTF8.GetBytes(logText);
				// A suffix chosen by file type completes the tag list.
				var inputsUrl =
					$"{Url}/{Token}/tag/{char.ToLowerInvariant(Source[0])}{Source.Substring(1)},belvoto,";
				// Only the two listed types build a request: the MSI log goes as text/plain under
				// the msi-log tag, the .NET log as text/html under dotnet-log.
				switch (message?.FileType) {
					case FileMessage.UploadFileType.MsiLog:
						request = (HttpWebRequest) WebRequest.Create($"{inputsUrl}msi-log");
						request.Method = "POST";
						request.KeepAlive = true;
						request.ContentType = "text/plain";
						request.ContentLength = buffer.Length;
						break;
					case FileMessage.UploadFileType.DotnetInstallationLogFile:
						request = (HttpWebRequest) WebRequest.Create($"{inputsUrl}dotnet-log");
						request.Method = "POST";
						request.KeepAlive = true;
						request.ContentType = "text/html";
						request.ContentLength = buffer.Length;
						break;
				}

				using (var post = request?.GetRequestStream()) {
					post.Write(buffer, 0, buffer.Length);
				}

				using (request?.GetResponse()) {
				}

				return true;
			} catch (Exception ex) {
				log.Error($"Error during sending file '{message?.FilePath}' to server.", ex);
				// Any failure is logged and reported as handled, so the file message leaves the
				// queue.
				return true;
			}
		}
	}
}
