/*
 * Pings each address in order with a three-second timeout and returns true at the first success. A
 * ping that gets no answer or throws is logged, and the loop moves on, so false means every
 * address failed; an empty array gives false at once.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using log4net;

namespace Downloader.Helpers
{
    /// <summary>
    /// Pings a list of addresses to tell whether the network is reachable.
    /// </summary>
    public class SiteConnectionChecker
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Milliseconds per ping, so three unreachable addresses can take up to about nine seconds
        /// in all.
        /// </summary>
        private const int Timeout = 3000;

        private readonly string[] addresses;

        public SiteConnectionChecker(string[] addresses)
        {
            this.addresses = addresses;
        }

        /// <summary>
        /// True as soon as one address answers the ping.
        /// </summary>
        public bool IsAnyResponse()
        {
            foreach (var address in addresses)
            {
                try
                {
                    using (var ping = new Ping())
                    {
                        // Trim drops surrounding spaces, so " host" is pinged as "host".
                        if (ping.Send(address.Trim(), Timeout).Status == IPStatus.Success)
                        {
                            return true;
                        }
                    }
                    log.Info("No ping answer from: " + address);
                }
                catch (Exception e)
                {
                    // Any exception counts as no answer for this address only.
                    log.Warn("Ping failed: " + address, e);
                }
            }
            return false;
        }
    }
}
