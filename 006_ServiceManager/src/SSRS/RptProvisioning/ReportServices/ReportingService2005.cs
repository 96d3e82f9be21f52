using System;
using System.Web.Services.Protocols;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ReportingService2005 : SoapHttpClientProtocol
    {
        public ServerInfoHeader ServerInfoHeaderValue { get; set; }

        public void LogonUser(string userName, string password, string authority)
        {
            throw new NotImplementedException();
        }

        public void Logoff()
        {
            throw new NotImplementedException();
        }

        public CatalogItem[] ListChildren(string item, bool recursive)
        {
            throw new NotImplementedException();
        }

        public CatalogItem[] FindItems(string folder, BooleanOperatorEnum booleanOperator, SearchCondition[] conditions)
        {
            throw new NotImplementedException();
        }

        public Warning[] CreateReport(string report, string parent, bool overwrite, byte[] definition, Property[] properties)
        {
            throw new NotImplementedException();
        }

        public void CreateFolder(string folder, string parent, Property[] properties)
        {
            throw new NotImplementedException();
        }

        public void CreateDataSource(string dataSource, string parent, bool overwrite, DataSourceDefinition definition, Property[] properties)
        {
            throw new NotImplementedException();
        }

        public byte[] GetReportDefinition(string report)
        {
            throw new NotImplementedException();
        }

        public void DeleteItem(string item)
        {
            throw new NotImplementedException();
        }

        public DataSource[] GetItemDataSources(string item)
        {
            throw new NotImplementedException();
        }

        public void SetItemDataSources(string item, DataSource[] dataSources)
        {
            throw new NotImplementedException();
        }

        public Property[] GetProperties(string item, Property[] properties)
        {
            throw new NotImplementedException();
        }

        public void SetProperties(string item, Property[] properties)
        {
            throw new NotImplementedException();
        }

        public ReportParameter[] GetReportParameters(string report, string historyId, bool forRendering, ParameterValue[] values, DataSourceCredentials[] credentials)
        {
            throw new NotImplementedException();
        }

        public Schedule GetScheduleProperties(string scheduleId)
        {
            throw new NotImplementedException();
        }

        public string CreateSubscription(string report, ExtensionSettings extensionSettings, string description, string eventType, string matchData, ParameterValue[] parameters)
        {
            throw new NotImplementedException();
        }

        public void SetSubscriptionProperties(string subscriptionId, ExtensionSettings extensionSettings, string description, string eventType, string matchData, ParameterValue[] parameters)
        {
            throw new NotImplementedException();
        }

        public string GetSubscriptionProperties(string subscriptionId, out ExtensionSettings extensionSettings, out string description, out ActiveState active, out string status, out string eventType, out string matchData, out ParameterValue[] parameters)
        {
            throw new NotImplementedException();
        }

        public void DeleteSubscription(string subscriptionId)
        {
            throw new NotImplementedException();
        }

        public Subscription[] ListSubscriptions(string report, string owner)
        {
            throw new NotImplementedException();
        }

        public Event[] ListEvents()
        {
            throw new NotImplementedException();
        }
    }
}
