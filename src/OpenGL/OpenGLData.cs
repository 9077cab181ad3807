/*
 * Holds OpenGL driver strings and parses the version string into a System.Version.
 */
using System;
using System.Text.RegularExpressions;

namespace Downloader.OpenGL {
	public class OpenGLData {
		public string SysInfoVersion { get; set; }
		public string Vendor { get; set; }
		public string Renderer { get; set; }
		public string Version { get; set; }
		public string Extensions { get; set; }

		public Version GetVersion() {
			if (string.IsNullOrEmpty(Version))
				return new Version(0, 0, 0);

			int major = 0, minor = 0, build = 0;
			try {
				// For "4.6.0 NVIDIA" this yields 4.6.0; for "3.3 Mesa" group 3 fails so build
				// stays 0, giving 3.3.0; text without a leading major.minor, or digits too large
				// for int, gives 0.0.0.
				Regex regex = new Regex(@"^(\d+)\.(\d+)(\.(\d+))?.*$");
				Match m = regex.Match(Version);
				if (m.Success) {
					major = int.Parse(m.Groups[1].Value);
					minor = int.Parse(m.Groups[2].Value);
					if (m.Groups[3].Success) {
						build = int.Parse(m.Groups[4].Value);
					}

					return new Version(major, minor, build);
				}
			} catch (Exception e) {
				Console.WriteLine(e);
			}

			return new Version(0, 0, 0);
		}
	}
}
