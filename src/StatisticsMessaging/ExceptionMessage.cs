/*
 * Holds one exception report and does not change after it is built. Unlike ActionMessage, it has
 * no status, source URL, virtualization flag or platform, and the constructor stores each argument
 * as given, null included.
 */
using System;

namespace Downloader.StatisticsMessaging {
	/// <summary>
	/// An exception caught by the downloader, with the identity of the machine and the installation.
	/// </summary>
	public class ExceptionMessage : IStatisticsMessage {
		/// <summary>
		/// The exception object itself is kept, not only its text, so a queue can read its type,
		/// message and stack trace.
		/// </summary>
		public Exception Exception { get; }
		public string Hwid { get; }
		public string MacAddress { get; }
		public string IpAddressLocal { get; }
		public string InstallId { get; }
		public string Version { get; }
		public string EmulatorType { get; }
		public string ApkPackageName { get; }

		public ExceptionMessage(Exception exception, string hwid, string macAddress, string ipAddressLocal,
			string installId, string version, string emulatorType, string apkPackageName) {
			this.Exception = exception;
			this.Hwid = hwid;
			this.MacAddress = macAddress;
			this.IpAddressLocal = ipAddressLocal;
			this.InstallId = installId;
			this.Version = version;
			this.EmulatorType = emulatorType;
			this.ApkPackageName = apkPackageName;
		}
	}
}
