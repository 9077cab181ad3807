/*
 * Immutable snapshot of machine and installer details that the statistics queues send as a sysinfo
 * message. Nearly every value is already text, so StatisticsQueue URL-encodes it directly and
 * LogglyQueue puts it into JSON without conversion.
 */
using System;

namespace Downloader.StatisticsMessaging {
	public class SysInfoMessage : IStatisticsMessage {
		public string Hwid { get; }
		public string MacAddress { get; }
		public string IpAddressLocal { get; }
		/// <summary>
		/// Date, Virtualization, SourceUrl and Platform are never set by the constructor, so they
		/// keep DateTime.MinValue, false and null; both queues send their own UTC time instead of
		/// Date.
		/// </summary>
		public DateTime Date { get; }
		public string Version { get; }
		public string InstallId { get; }
		public string Cpu { get; }
		public string CpuUsage { get; }
		public string Os { get; }
		public string OsArchitecture { get; }
		public string Ram { get; }
		public string RamFree { get; }
		public string HddFreeSpace { get; }
		public string DotNetVersions { get; }
		public string Gpu { get; }
		public string Haxm { get; }
		public string VirtualizationData { get; }
		public bool Virtualization { get; }
		public string SourceUrl { get; }
		public string Platform { get; }
		public string Bandwidth { get; }
		public string EmulatorType { get; }
		public string OpenGLVersion { get; }
		public string OpenGLVendor { get; }
		public string OpenGLRendered { get; }
		public string OpenGLExtensions { get; }

		/// <summary>
		/// Takes 22 strings in a fixed order and stores each in the matching property; since all
		/// are strings, a swapped argument still compiles.
		/// </summary>
		public SysInfoMessage(string hwid, string macAddress, string ipAddressLocal, string version, string installId,
			string cpu, string cpuUsage, string os, string osArchitecture, string ram, string ramFree,
			string hddFreeSpace, string dotNetVersions, string gpu, string haxm, string virtualizationData,
			string bandwidth, string emulatorType, string openGLVersion, string openGLVendor, string openGLRendered,
			string openGLExtensions) {
			this.Hwid = hwid;
			this.MacAddress = macAddress;
			this.IpAddressLocal = ipAddressLocal;
			this.Version = version;
			this.InstallId = installId;
			this.Cpu = cpu;
			this.CpuUsage = cpuUsage;
			this.Os = os;
			this.OsArchitecture = osArchitecture;
			this.Ram = ram;
			this.RamFree = ramFree;
			this.HddFreeSpace = hddFreeSpace;
			this.DotNetVersions = dotNetVersions;
			this.Gpu = gpu;
			this.Haxm = haxm;
			this.VirtualizationData = virtualizationData;
			this.Bandwidth = bandwidth;
			this.EmulatorType = emulatorType;
			this.OpenGLVersion = openGLVersion;
			this.OpenGLVendor = openGLVendor;
			this.OpenGLRendered = openGLRendered;
			this.OpenGLExtensions = openGLExtensions;
		}
	}
}
