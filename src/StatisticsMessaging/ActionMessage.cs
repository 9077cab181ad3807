/*
 * Holds one status report and does not change after it is built. The constructor copies its eleven
 * arguments into get-only properties, and the object is handed to each statistics queue as an
 * IStatisticsMessage.
 */
namespace Downloader.StatisticsMessaging {
	/// <summary>
	/// A status reached by the downloader, with the identity of the machine and the installation.
	/// </summary>
	public class ActionMessage : IStatisticsMessage {
		public Status Status { get; }
		public string Hwid { get; }
		public string MacAddress { get; }
		public string IpAddressLocal { get; }
		public string InstallId { get; }
		public string Version { get; }
		public string SourceUrl { get; }
		public bool Virtualization { get; }
		public string Platform { get; }
		public string EmulatorType { get; }
		public string ApkPackageName { get; }

		public ActionMessage(Status status, string hwid, string macAddress, string ipAddressLocal, string installId,
			string version, string sourceUrl, bool virtualization, string platform, string emulatorType,
			string apkPackageName) {
			// Arguments are stored as given, with no null checks; Platform is a parameter rather
			// than fixed here, and ActionStatus passes its Windows constant.
			this.Status = status;
			this.Hwid = hwid;
			this.MacAddress = macAddress;
			this.IpAddressLocal = ipAddressLocal;
			this.InstallId = installId;
			this.Version = version;
			this.SourceUrl = sourceUrl;
			this.Virtualization = virtualization;
			this.Platform = platform;
			this.EmulatorType = emulatorType;
			this.ApkPackageName = apkPackageName;
		}
	}
}
