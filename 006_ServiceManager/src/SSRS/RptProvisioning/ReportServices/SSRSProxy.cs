/*
 * Adds the endpoint file name used in ReportProvisionProxy's URL, plus a cookie slot.
 */
using System.Net;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class SSRSProxy : ReportingService2005
    {
        public const string ServiceEndpoint = "reportservice2005.asmx";

        public Cookie AuthCookie { get; set; }
    }
}
