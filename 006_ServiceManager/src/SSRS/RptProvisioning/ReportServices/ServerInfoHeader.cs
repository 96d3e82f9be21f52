/*
 * SOAP header carrying the report server's version number, edition, version and date-time as text;
 * ReportingService2005 exposes it as ServerInfoHeaderValue.
 */
using System.Web.Services.Protocols;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ServerInfoHeader : SoapHeader
    {
        public string ReportServerVersionNumber { get; set; }

        public string ReportServerEdition { get; set; }

        public string ReportServerVersion { get; set; }

        public string ReportServerDateTime { get; set; }
    }
}
