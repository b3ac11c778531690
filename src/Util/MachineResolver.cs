using System;
using System.Net;
using System.Net.NetworkInformation;

namespace VirtFsService.Util
{
    /// <summary>
    /// Resolves the name this machine is known by on the network.
    /// </summary>
    public static class MachineResolver
    {
        /// <summary>
        /// The host name joined with the machine's DNS domain, for example "host.corp.local". A
        /// machine outside any domain gives the bare host name. A domain value that is not a DNS
        /// name (such as "(none)") is ignored.
        /// </summary>
        public static string GetHostFqdn()
        {
            var hostName = Dns.GetHostName();
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;

            if (string.IsNullOrEmpty(domainName) || Uri.CheckHostName(domainName) != UriHostNameType.Dns)
            {
                return hostName;
            }

            if (hostName.EndsWith("." + domainName, StringComparison.OrdinalIgnoreCase))
            {
                return hostName;
            }

            return hostName + "." + domainName;
        }
    }
}
