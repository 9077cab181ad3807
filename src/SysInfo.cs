/*
 * Gathers machine details in the constructor in separate steps: WMI queries for the OS, memory,
 * processors and video controllers; a DriveInfo read of the system drive; a registry walk for .NET
 * versions; and, outside quiet mode, OpenGL strings from a temporary context window. Each step has
 * its own try block, so a failing source leaves only its own properties empty. Multi-valued
 * results are joined with a comma and a space, memory and disk sizes are shown in whole megabytes,
 * and every property starts as an empty string rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Downloader.OpenGL;

namespace Downloader {
	/// <summary>
	/// Machine details read once in the constructor. A value that can't be read is logged and left
	/// empty, or set from the .NET API where it has one. The constructor never throws.
	/// </summary>
	public class SysInfo {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public string OS { get; private set; } = string.Empty;
		public string OSArchitecture { get; private set; } = string.Empty;
		public string Cpu { get; private set; } = string.Empty;
		public string CpuUsage { get; private set; } = string.Empty;
		public string Ram { get; private set; } = string.Empty;
		public string RamFree { get; private set; } = string.Empty;
		public string HddFreeSpace { get; private set; } = string.Empty;
		public string DotNetVersions { get; private set; } = string.Empty;
		public string Gpu { get; private set; } = string.Empty;
		public string OpenGLVersion { get; private set; } = string.Empty;
		public string OpenGLVendor { get; private set; } = string.Empty;
		public string OpenGLRendered { get; private set; } = string.Empty;
		public string OpenGLExtensions { get; private set; } = string.Empty;

		/// <summary>
		/// The OpenGL strings are read only outside quiet mode, as they need a window.
		/// </summary>
		public SysInfo(bool isQuietMode) {
			try {
				// If several instances came back, each would overwrite the previous one, so the
				// last would win.
				foreach (ManagementBaseObject mo in Query("SELECT Caption, OSArchitecture, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem")) {
					OS = Convert.ToString(mo["Caption"])?.Trim() ?? string.Empty;
					OSArchitecture = Convert.ToString(mo["OSArchitecture"]) ?? string.Empty;
					Ram = KilobytesToMegabytes(mo["TotalVisibleMemorySize"]);
					RamFree = KilobytesToMegabytes(mo["FreePhysicalMemory"]);
				}
			} catch (Exception ex) {
				log.Warn("Can't read Win32_OperatingSystem", ex);
			}
			// These fallbacks also cover a WMI failure, since the properties are still empty after
			// the catch.
			if (string.IsNullOrEmpty(OS))
				OS = Environment.OSVersion.ToString();
			if (string.IsNullOrEmpty(OSArchitecture))
				OSArchitecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";

			try {
				var names = new List<string>();
				var loads = new List<string>();
				foreach (ManagementBaseObject mo in Query("SELECT Name, LoadPercentage FROM Win32_Processor")) {
					// One entry per processor object, in order, so with two processors Cpu reads
					// "name1, name2" and CpuUsage reads, for example, "12, 30"; a null
					// LoadPercentage adds an empty entry.
					names.Add(Convert.ToString(mo["Name"])?.Trim());
					loads.Add(Convert.ToString(mo["LoadPercentage"]));
				}
				Cpu = string.Join(", ", names);
				CpuUsage = string.Join(", ", loads);
			} catch (Exception ex) {
				log.Warn("Can't read Win32_Processor", ex);
			}

			try {
				var names = new List<string>();
				foreach (ManagementBaseObject mo in Query("SELECT Name FROM Win32_VideoController"))
					names.Add(Convert.ToString(mo["Name"]));
				Gpu = string.Join(", ", names);
			} catch (Exception ex) {
				log.Warn("Can't read Win32_VideoController", ex);
			}

			try {
				DriveInfo drive = new DriveInfo(GetSystemDriveRoot());
				// Integer division truncates: 5,368,709,119 bytes free gives 5119 MB.
				HddFreeSpace = (drive.AvailableFreeSpace / (1024 * 1024)) + " MB";
			} catch (Exception ex) {
				log.Warn("Can't read free disk space", ex);
			}

			try {
				DotNetVersions = ReadDotNetVersions();
			} catch (Exception ex) {
				log.Warn("Can't read .NET Framework versions", ex);
			}

			if (!isQuietMode) {
				OpenGLData data = null;
				try {
					// The using block disposes the window even when GetOpenGLData throws.
					using (var window = new ContextWindow(new GLGraphicDriver()))
						data = window.GetOpenGLData();
				} catch (Exception ex) {
					log.Error("Can't read OpenGL data", ex);
				}
				// A failure leaves data null and all four OpenGL properties empty.
				if (data != null) {
					OpenGLVersion = data.GetVersion().ToString();
					OpenGLVendor = data.Vendor ?? string.Empty;
					OpenGLRendered = data.Renderer ?? string.Empty;
					OpenGLExtensions = data.Extensions ?? string.Empty;
				}
			}
		}

		/// <summary>
		/// Runs a WQL query and returns its objects; throws where WMI is unavailable.
		/// </summary>
		private static List<ManagementBaseObject> Query(string wql) {
			var result = new List<ManagementBaseObject>();
			// Results are copied into a list, so the searcher and the collection can be disposed
			// before the caller loops over them.
			using (var searcher = new ManagementObjectSearcher(wql))
			using (ManagementObjectCollection objects = searcher.Get()) {
				foreach (ManagementBaseObject mo in objects)
					result.Add(mo);
			}
			return result;
		}

		private static string KilobytesToMegabytes(object kilobytes) {
			// Example: 16,777,216 KB becomes 16384 MB; a null value gives an empty string rather
			// than "0 MB".
			return kilobytes == null ? string.Empty : (Convert.ToUInt64(kilobytes) / 1024) + " MB";
		}

		/// <summary>
		/// Root of the system drive; under Mono Environment.SystemDirectory may be empty.
		/// </summary>
		private static string GetSystemDriveRoot() {
			// Falls back from the root of the system directory to the root of the current
			// directory, and finally to "/", so DriveInfo always gets a non-empty name.
			string root = string.IsNullOrEmpty(Environment.SystemDirectory) ? null : Path.GetPathRoot(Environment.SystemDirectory);
			if (string.IsNullOrEmpty(root))
				root = Path.GetPathRoot(Environment.CurrentDirectory);
			return string.IsNullOrEmpty(root) ? "/" : root;
		}

		/// <summary>
		/// Subkey names of the NDP key that start with "v", plus v4\Full's Version when present.
		/// </summary>
		private static string ReadDotNetVersions() {
			var versions = new List<string>();
			using (RegistryKey ndp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP")) {
				if (ndp == null)
					return string.Empty;
				foreach (string name in ndp.GetSubKeyNames()) {
					// The ordinal test keeps names that begin with a lowercase v and drops every
					// other subkey.
					if (name.StartsWith("v", StringComparison.Ordinal))
						versions.Add(name);
				}
				// The path is relative to ndp; a missing subkey gives null, and full?. then yields
				// no version.
				using (RegistryKey full = ndp.OpenSubKey(@"v4\Full")) {
					string version = full?.GetValue("Version") as string;
					if (!string.IsNullOrEmpty(version))
						versions.Add(version);
				}
			}
			// Example: subkeys v3.5 and v4 plus a Version of 4.5.1 join as "v3.5, v4, 4.5.1"; no
			// matching entries give an empty string.
			return string.Join(", ", versions);
		}
	}
}
