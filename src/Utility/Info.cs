using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace Downloader.Utility
{
    /// <summary>
    /// Identity of this machine and of this installation, as every statistics message carries it.
    /// </summary>
    public static class Info
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string InstallIdFileName = "installId";

        private static string installId;

        /// <summary>
        /// Hash of the first physical MAC address (of the machine name when there is none), so it stays the same between runs.
        /// </summary>
        public static string Hwid
        {
            get
            {
                string source = string.IsNullOrEmpty(MacAddress) ? Environment.MachineName : MacAddress;
                using (var md5 = MD5.Create())
                {
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(source)).Select(b => b.ToString("X2")));
                }
            }
        }

        /// <summary>
        /// GUID kept in a file in Program.localAppDataPath, so a restarted downloader reports under the same id.
        /// </summary>
        public static string InstallId
        {
            get
            {
                if (!string.IsNullOrEmpty(installId))
                {
                    return installId;
                }

                string path = Path.Combine(Program.localAppDataPath, InstallIdFileName);
                try
                {
                    if (System.IO.File.Exists(path))
                    {
                        installId = System.IO.File.ReadAllText(path).Trim();
                    }
                    if (string.IsNullOrEmpty(installId))
                    {
                        installId = Guid.NewGuid().ToString();
                        Directory.CreateDirectory(Program.localAppDataPath);
                        System.IO.File.WriteAllText(path, installId);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Can't read or save installation id: " + path, e);
                    installId = installId ?? Guid.NewGuid().ToString();
                }
                return installId;
            }
        }

        /// <summary>
        /// MAC address of the first network interface that is up and not a loopback; empty when there is none.
        /// </summary>
        public static string MacAddress
        {
            get
            {
                try
                {
                    return FirstInterface()?.GetPhysicalAddress().ToString() ?? string.Empty;
                }
                catch (Exception e)
                {
                    log.Error("Can't read MAC address.", e);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Local IPv4 address of that interface; empty when there is none.
        /// </summary>
        public static string IpAddressLocal
        {
            get
            {
                try
                {
                    return FirstInterface()?.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? string.Empty;
                }
                catch (Exception e)
                {
                    log.Error("Can't read local IP address.", e);
                    return string.Empty;
                }
            }
        }

        private static NetworkInterface FirstInterface()
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                n.OperationalStatus == OperationalStatus.Up &&
                n.GetPhysicalAddress().GetAddressBytes().Length > 0);
        }
    }
}
