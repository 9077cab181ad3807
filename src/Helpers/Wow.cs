using System;

namespace Downloader.Helpers
{
    public static class Wow
    {
        /// <summary>
        /// True on a 64-bit Windows, also when this process runs as 32-bit.
        /// </summary>
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }
}
