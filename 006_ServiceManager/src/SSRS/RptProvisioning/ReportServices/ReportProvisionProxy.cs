/*
 * Sets up a report server proxy whose URL joins protocol (https when none is given), server,
 * directory and endpoint, with credentials from user name and password.
 */
using System.Net;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ReportProvisionProxy : SSRSProxy
    {
        public ReportProvisionProxy(string userName, string password, string reportServer, string protocol, string reportServerDirectory)
        {
            Url = string.Format("{0}://{1}/{2}/{3}", string.IsNullOrEmpty(protocol) ? "https" : protocol, reportServer, reportServerDirectory, ServiceEndpoint);
            Credentials = new NetworkCredential(userName, password);
        }
    }
}
