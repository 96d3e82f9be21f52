using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using ServiceManager.Logging;

namespace SaaS.WebUI.Services
{
    public static class SSRFHelper
    {
        public const string CentralConfigString = "centralconfig";
        private static readonly LogAccess _logger = new LogAccess();

        public static bool IsInternalIP(string ipWithPort)
        {
            IPAddress ip = ParseIpEndpoint(ipWithPort, -1).Address;
            if (IsInternalAddress(ip))
            {
                return true;
            }

            // A host name may resolve to several addresses; check every one of them
            string[] values = ipWithPort.Trim().Split(new char[] { ':' });
            IPAddress literal;
            if (values.Length <= 2 && !IPAddress.TryParse(values[0], out literal))
            {
                return Dns.GetHostAddresses(values[0]).Any(IsInternalAddress);
            }

            return false;
        }

        private static bool IsInternalAddress(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6)
            {
                ip = ip.MapToIPv4();
            }

            if (IPAddress.IsLoopback(ip))
            {
                return true;
            }

            byte[] ipBytes = ip.GetAddressBytes();
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                // Unspecified, link-local, site-local and unique local addresses
                return ip.Equals(IPAddress.IPv6Any)
                    || ip.IsIPv6LinkLocal
                    || ip.IsIPv6SiteLocal
                    || (ipBytes[0] & 0xFE) == 0xFC;
            }

            switch (ipBytes[0])
            {
                case 0:

                    // "This" network
                    return true;
                case 10:

                    // Private network
                    return true;
                case 100:

                    // Shared address space
                    return ipBytes[1] >= 64 && ipBytes[1] < 128;
                case 127:

                    // Loopback
                    return true;
                case 169:

                    // Link-local
                    return ipBytes[1] == 254;
                case 172:

                    // Private network
                    return ipBytes[1] < 32 && ipBytes[1] >= 16;
                case 192:

                    // Private network
                    return ipBytes[1] == 168;
                default:

                    // Public address
                    return false;
            }
        }
        /// <summary>
        /// Parses a nice name for an IP and port, 10.2.1.1:800, [abcd:abcd::800]:900 etc
        /// </summary>
        /// <param name="endpointstring"></param>
        /// <param name="defaultport"></param>
        /// <returns></returns>
        public static IPEndPoint ParseIpEndpoint(string endpointstring, int defaultport = -1)
        {
            if (string.IsNullOrEmpty(endpointstring)
                || endpointstring.Trim().Length == 0)
            {
                throw new ArgumentException("Endpoint descriptor may not be empty.");
            }

            if (defaultport != -1 &&
                (defaultport < IPEndPoint.MinPort
                 || defaultport > IPEndPoint.MaxPort))
            {
                throw new ArgumentException(string.Format("Invalid default port '{0}'", defaultport));
            }

            string[] values = endpointstring.Split(new char[] { ':' });
            IPAddress ipaddy;
            int port = -1;

            //check if we have an IPv6 or ports
            if (values.Length <= 2) // ipv4 or hostname
            {
                if (values.Length == 1)
                    //no port is specified, default
                    port = defaultport;
                else
                    port = GetPort(values[1]);

                //try to use the address as IPv4, otherwise get hostname
                if (!IPAddress.TryParse(values[0], out ipaddy))
                    ipaddy = GetIPfromHost(values[0]);
            }
            else if (values.Length > 2) //ipv6
            {
                //could [a:b:c]:d
                if (values[0].StartsWith("[") && values[values.Length - 2].EndsWith("]"))
                {
                    string ipaddressstring = string.Join(":", values.Take(values.Length - 1).ToArray());
                    ipaddy = IPAddress.Parse(ipaddressstring);
                    port = GetPort(values[values.Length - 1]);
                }
                else //[a:b:c] or a:b:c
                {
                    ipaddy = IPAddress.Parse(endpointstring);
                    port = defaultport;
                }
            }
            else
            {
                throw new FormatException(string.Format("Invalid endpoint ipaddress '{0}'", endpointstring));
            }

            if (port == -1)
                port = 0;

            return new IPEndPoint(ipaddy, port);
        }

        public static int GetPort(string p)
        {
            int port;
            if (!int.TryParse(p, out port)
             || port < IPEndPoint.MinPort
             || port > IPEndPoint.MaxPort)
            {
                throw new FormatException(string.Format("Invalid end point port '{0}'", p));
            }

            return port;
        }

        public static IPAddress GetIPfromHost(string p)
        {
            var hosts = Dns.GetHostAddresses(p);

            if (hosts == null || hosts.Length == 0)
                throw new ArgumentException(string.Format("Host not found: {0}", p));

            return hosts[0];
        }


        public static bool IsConfigURL(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false; // Return false if the URL is null or empty
            }

            try
            {
                var uri = new Uri(url);
                var pathAndQuery = uri.GetLeftPart(UriPartial.Path);
                // Regex pattern for the first URL format and IIS specific URL format
                string pattern1 = @"^(https?://)[^/]+/[Aa]pi/CentralConfig/([^?/]+)$";
                // Regex pattern for the second URL format: "https://203.0.113.13/CentralConfig.svc"
                string pattern2 = @"^(https?://)[^/]+/CentralConfig\.(svc|asmx)$";
                // Regex pattern for the third URL format: "https://203.0.113.13/api/CentralConfig.svc"
                string pattern3 = @"^(https?://)[^/]+/[Aa]pi/CentralConfig\.(svc|asmx)$";
                // Regex pattern for the first URL format and IIS specific URL format without /api/
                string pattern4 = @"^(https?://)[^/]+/CentralConfig/([^?/]+)$";
                // Check if the URL contains the string "CentralConfig" (case-insensitive)
                if (!string.IsNullOrEmpty(pathAndQuery) && pathAndQuery.ToLower().Contains(SSRFHelper.CentralConfigString))
                {
                    return Regex.IsMatch(pathAndQuery, pattern1) || Regex.IsMatch(pathAndQuery, pattern2) || Regex.IsMatch(pathAndQuery, pattern3) || Regex.IsMatch(pathAndQuery, pattern4);

                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception:: {ex.GetType().Name} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                throw ex;
            }
        }
    }
}
