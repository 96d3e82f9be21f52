/*
 * Decides whether a host string names this machine. It accepts "localhost", the machine's own DNS
 * name, a loopback IP, or one of the machine's own addresses, and returns false for anything else.
 */
using System;
using System.Linq;
using System.Net;

namespace SaaS.WebUI.ServiceAPI
{
    internal static partial class ReportingAPIController
    {
        private static bool IsTrustedHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                return true;

            IPAddress address;
            // Other host names are never resolved, so a name such as "example.org" fails to parse
            // and returns false.
            if (!IPAddress.TryParse(host, out address))
                return false;

            if (IPAddress.IsLoopback(address))
                return true;

            return Dns.GetHostAddresses(Dns.GetHostName()).Any(a => a.Equals(address));
        }
    }
}
