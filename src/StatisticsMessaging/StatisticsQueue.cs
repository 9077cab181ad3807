/*
 * Sends statistics messages to an HTTP service under Url: actions as a GET query to /action,
 * exceptions and system info as form-encoded POSTs to /exception and /sysinfo, and log files as
 * uploads to /msilog or /dotnetInstall. Each call builds its own WebClient and stamps the request
 * with the current UTC time instead of any time carried in the message. Action and exception sends
 * return false on failure so the base queue retries them; sysinfo and file sends return true even
 * on failure, so those messages are dropped.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Web;
using log4net;

namespace Downloader.StatisticsMessaging {
	public class StatisticsQueue : StatisticsMessagingQueue {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public override bool SendAction(ActionMessage message) {
			log.Info($"Sending status '{(int) message?.Status}' to {Url}.");
			try {
				// Only sourceUrl and the date are URL-encoded in this query; the other values go
				// in as their text form, and a null field becomes an empty parameter.
				var strUrlParams =
					$"/action?hwid={message?.Hwid}" +
					$"&macAddress={message?.MacAddress}" +
					$"&ipAddressLocal={message?.IpAddressLocal}" +
					$"&installDate={GetISODateString()}" +
					$"&sourceUrl={HttpUtility.UrlEncode(message?.SourceUrl)}" +
					"&platform=Windows" +
					$"&version={message?.Version}" +
					$"&virtualization={message?.Virtualization}" +
					$"&status={(int) message?.Status}" +
					$"&instId={message?.InstallId}" +
					$"&emulatorType={message?.EmulatorType}" +
					$"&apkPackageName={message?.ApkPackageName}";
				using (var webClient = new WebClient())
					webClient.DownloadString(Url + strUrlParams);

				return true;
			} catch (Exception ex) {
				log.Error($"Can't send ActionLog status: '{(int) message?.Status}' to statistics [{Url}]", ex);
				return false;
			}
		}

		public override bool SendException(ExceptionMessage message) {
			log.Info($"Sending exception '{message?.Exception}' to {Url}.");
			try {
				// Source and the exception text are encoded because they can hold spaces, newlines
				// and ampersands; the remaining values are inserted as they are.
				var encodedSource = HttpUtility.UrlEncode(Source);
				var exceptionString = HttpUtility.UrlEncode(message.Exception.ToString());

				var urlParams = $"instId={message?.InstallId}" +
				                $"&hwid={message?.Hwid}" +
				                $"&macAddress={message?.MacAddress}" +
				                $"&ipAddressLocal={message?.IpAddressLocal}" +
				                $"&date={GetISODateString()}" +
				                $"&version={message?.Version}" +
				                $"&source={encodedSource}" +
				                $"&exception={exceptionString}" +
				                "&platform=Windows" +
				                $"&emulatorType={message?.EmulatorType}" +
				                $"&apkPackageName={message?.ApkPackageName}";

				using (var webClient = new WebClient()) {
					webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
					// UploadString posts the query-style string as the form body.
					webClient.UploadString(Url + "/exception", urlParams);
				}

				return true;
			} catch (Exception ex) {
				log.Warn($"Can't send exception to statistics [{Url}]. Exception: {message?.Exception}", ex);
				return false;
			}
		}

		public override bool SendSysInfo(SysInfoMessage message) {
			log.Info($"Sending sysinfo to {Url}.");
			try {
				// Each free-text hardware field is encoded first; HttpUtility.UrlEncode returns
				// null for null input, which the interpolation below writes as an empty value.
				var cpu = HttpUtility.UrlEncode(message?.Cpu);
				var cpuUsage = HttpUtility.UrlEncode(message?.CpuUsage);
				var os = HttpUtility.UrlEncode(message?.Os);
				var osArchitecture = HttpUtility.UrlEncode(message?.OsArchitecture);
				var ram = HttpUtility.UrlEncode(message?.Ram);
				var ramFree = HttpUtility.UrlEncode(message?.RamFree);
				var hddFreeSpace = HttpUtility.UrlEncode(message?.HddFreeSpace);
				var dotNetVersions = HttpUtility.UrlEncode(message?.DotNetVersions);
				var gpu = HttpUtility.UrlEncode(message?.Gpu);
				var openGlVersion = HttpUtility.UrlEncode(message?.OpenGLVersion);
				var openGlVendor = HttpUtility.UrlEncode(message?.OpenGLVendor);
				var openGlRendered = HttpUtility.UrlEncode(message?.OpenGLRendered);
				var openGlExtensions = HttpUtility.UrlEncode(message?.OpenGLExtensions);
				var haxm = HttpUtility.UrlEncode(message?.Haxm);
				var virtualization = HttpUtility.UrlEncode(message?.VirtualizationData);
				var bandwidth = HttpUtility.UrlEncode(message?.Bandwidth);

				var urlParams = $"hwid={message?.Hwid}" +
				                $"&macAddress={message?.MacAddress}" +
				                $"&ipAddressLocal={message?.IpAddressLocal}" +
				                $"&date={GetISODateString()}" +
				                $"&version={message?.Version}" +
				                $"&cpu={cpu}" +
				                $"&cpuUsage={cpuUsage}" +
				                $"&os={os}" +
				                $"&osArchitecture={osArchitecture}" +
				                $"&ram={ram}" +
				                $"&ramFree={ramFree}" +
				                $"&hddFreeSpace={hddFreeSpace}" +
				                $"&dotNetVersions={dotNetVersions}" +
				                $"&gpu={gpu}" +
				                $"&instId={message?.InstallId}" +
				                $"&haxm={haxm}" +
				                $"&virtualization={virtualization}" +
				                $"&bandwidth={bandwidth}" +
				                $"&emulatorType={message?.EmulatorType}" +
				                $"&openGLVersion={openGlVersion}" +
				                $"&openGLVendor={openGlVendor}" +
				                $"&openGLRendered={openGlRendered}" +
				                $"&openGLExtensions={openGlExtensions}";

				using (var webClient = new WebClient()) {
					webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
					webClient.UploadString(Url + "/sysinfo", urlParams);
				}

				return true;
			} catch (Exception ex) {
				log.Error($"Can't send sysinfo to statistics [{Url}]", ex);
				// Sysinfo failures are logged but reported as handled, so the message is not
				// retried.
				return true;
			}
		}

		public override bool SendFile(FileMessage message) {
			try {
				// No path, a missing file or an empty hwid each make the message count as handled
				// without any upload.
				if (string.IsNullOrEmpty(message?.FilePath))
					return true;

				if (!System.IO.File.Exists(message?.FilePath))
					return true;

				if (string.IsNullOrEmpty(message?.Hwid))
					return true;

				log.Info(
					$"Uploading file '{message?.FilePath}'. HWID: {message?.Hwid}. Installation ID: {message?.InstallId}");
				// hwid and installId go into the query unencoded and are shared by both upload
				// endpoints.
				var urlParams = $"?hwid={message?.Hwid}&installId={message?.InstallId}";
				switch (message?.FileType) {
					case FileMessage.UploadFileType.MsiLog:
						log.Info("Start sending of MSI log.");
						// UploadFile sends the file as a multipart POST.
						using (var webClient = new WebClient())
							webClient.UploadFile($"{Url}/msilog{urlParams}", message?.FilePath);

						log.Info("MSI log has been sent.");
						break;
					case FileMessage.UploadFileType.DotnetInstallationLogFile:
						// The zip sits beside the log with its extension replaced, so setup.html
						// is zipped to setup.zip in the same folder.
						var zippedDotnetLogPath = Path.ChangeExtension(message?.FilePath, ".zip");
						log.Info($"Zipping .NET Framework log file: '{message?.FilePath}'.");

						using (var zip = ZipStorer.Create(zippedDotnetLogPath, ".NET Framework log file."))
							zip.AddFile(ZipStorer.Compression.Deflate, message?.FilePath,
								Path.GetFileName(message?.FilePath), string.Empty);

						log.Info($".NET Framework log file '{zippedDotnetLogPath}' has been zipped.");


						log.Info("Start sending of .NET Framework log.");
						using (var webClient = new WebClient())
							webClient.UploadFile($"{Url}/dotnetInstall{urlParams}", zippedDotnetLogPath);

						log.Info(".NET Framework log has been sent.");
						// The temporary zip is deleted only after a successful upload; the
						// original log stays in place.
						System.IO.File.Delete(zippedDotnetLogPath);
						log.Info($"'{zippedDotnetLogPath}' file has been deleted.");
						break;
				}

				// File types other than the two handled ones fall through and count as handled.
				return true;
			} catch (Exception ex) {
				log.Error($"Error during sending file '{message?.FilePath}' to server.", ex);
				return true;
			}
		}

		/// <summary>
		/// UTC time with milliseconds and a literal Z suffix, URL-encoded so its colons are
		/// percent-escaped.
		/// </summary>
		private static string GetISODateString() {
			return HttpUtility.UrlEncode(
				DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
		}
	}
}
