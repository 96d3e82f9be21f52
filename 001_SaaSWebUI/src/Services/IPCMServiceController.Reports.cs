using System;
using System.Collections.Generic;
using SaaS.WebUI.Common.BO;

namespace SaaS.WebUI.Services
{
    public partial class IPCMServiceController
    {
        public string AddReport(string sessionKey, string tenantId, string reportId, byte[] report)
        {
            throw new NotImplementedException();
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
