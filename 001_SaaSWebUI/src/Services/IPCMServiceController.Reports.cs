using System;
using System.Collections.Generic;
using SaaS.WebUI.Common.BO;

namespace SaaS.WebUI.Services
{
    public partial class IPCMServiceController
    {
        // Publishes the report definition to the tenant's report folder under the given name, as the report upload does.
        public string AddReport(string sessionKey, string tenantId, string reportId, byte[] report)
        {
            SessionContext context = GetContext(tenantId, sessionKey);
            SaaS.WebUI.Report.ReportHelper.ReportTemplateAdminAssert(context);
            if (report == null || report.Length == 0)
            {
                throw new SaaSException(S._S("Uploaded Report has no Content!"));
            }

            SaaS.WebUI.Report.ReportHelper.PublishReportResults(System.Web.HttpContext.Current, context, report, reportId, null);
            return reportId;
        }

        public string UnlockReport(string sessionKey, string tenantId, string reportName, string reportId)
        {
            throw new NotImplementedException();
        }

        public BRADALINCertificate GetCertificateData(string sessionKey, string tenantId, string certificateName)
        {
            throw new NotImplementedException();
        }

        public List<WiFiConfiguration> GetWiFiConfiguration(string sessionKey, string tenantId, string settingsRecId)
        {
            throw new NotImplementedException();
        }

        public void SendContractDataToSB(string sessionKey, string tenantId, string recId, string operationType, DataLayer.ISessionContext context)
        {
            throw new NotImplementedException();
        }

        public void SendContractLineItemDataToSB(string sessionKey, string tenantId, string recId, string operationType, DataLayer.ISessionContext context)
        {
            throw new NotImplementedException();
        }

        public void SendFullLoadContractDataToSB(string sessionKey, string tenantId, string recId, string operationType, DataLayer.ISessionContext context)
        {
            throw new NotImplementedException();
        }
    }
}
