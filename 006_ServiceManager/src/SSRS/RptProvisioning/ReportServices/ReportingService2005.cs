/*
 * Presents the report-server operations used for provisioning, parameters, schedules and
 * subscriptions as instance methods, and forwards each one to the static ReportServer class. Calls
 * that create reports, folders, data sources or subscriptions also pass the acting user's name.
 * CurrentUser finds that name from the logon name set by LogonUser, or else from the session
 * context stored in the current HTTP request's items. LogonUser must run before those calls for
 * its name to be used, and Logoff returns to the session user.
 */
using System;
using System.Web;
using System.Web.Services.Protocols;
using DataLayer;
using ReportServerStandIn;
using SaaS.WebUI;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    [System.Web.Services.WebServiceBinding(Name = "ReportingService2005Soap", Namespace = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices")]
    public class ReportingService2005 : SoapHttpClientProtocol
    {
        /// <summary>
        /// Null until LogonUser runs. Because it lives on the instance, every later create call on
        /// this object uses it until Logoff.
        /// </summary>
        private string _logonUser;

        public ServerInfoHeader ServerInfoHeaderValue { get; set; }

        public void LogonUser(string userName, string password, string authority)
        {
            // For example, user reports with authority CORP gives "CORP\reports", and a null or
            // empty authority gives just "reports".
            _logonUser = string.IsNullOrEmpty(authority) ? userName : authority + "\\" + userName;
        }

        public void Logoff()
        {
            // After this, CurrentUser falls back to the request's session login.
            _logonUser = null;
        }

        public CatalogItem[] ListChildren(string item, bool recursive)
        {
            return ReportServer.ListChildren(item, recursive);
        }

        public CatalogItem[] FindItems(string folder, BooleanOperatorEnum booleanOperator, SearchCondition[] conditions)
        {
            return ReportServer.FindItems(folder, booleanOperator, conditions);
        }

        public Warning[] CreateReport(string report, string parent, bool overwrite, byte[] definition, Property[] properties)
        {
            // The acting user from CurrentUser goes along as the final argument.
            return ReportServer.CreateReport(report, parent, overwrite, definition, properties, CurrentUser());
        }

        public void CreateFolder(string folder, string parent, Property[] properties)
        {
            // Like CreateReport, this passes CurrentUser as the final argument.
            ReportServer.CreateFolder(folder, parent, properties, CurrentUser());
        }

        public void CreateDataSource(string dataSource, string parent, bool overwrite, DataSourceDefinition definition, Property[] properties)
        {
            // Like CreateReport, this passes CurrentUser as the final argument.
            ReportServer.CreateDataSource(dataSource, parent, overwrite, definition, properties, CurrentUser());
        }

        public byte[] GetReportDefinition(string report)
        {
            return ReportServer.GetReportDefinition(report);
        }

        public void DeleteItem(string item)
        {
            ReportServer.DeleteItem(item);
        }

        public DataSource[] GetItemDataSources(string item)
        {
            return ReportServer.GetItemDataSources(item);
        }

        public void SetItemDataSources(string item, DataSource[] dataSources)
        {
            ReportServer.SetItemDataSources(item, dataSources);
        }

        public Property[] GetProperties(string item, Property[] properties)
        {
            return ReportServer.GetProperties(item, properties);
        }

        public void SetProperties(string item, Property[] properties)
        {
            ReportServer.SetProperties(item, properties);
        }

        public ReportParameter[] GetReportParameters(string report, string historyId, bool forRendering, ParameterValue[] values, DataSourceCredentials[] credentials)
        {
            // This call passes the current request's session context itself rather than a user
            // name, together with report, forRendering and values.
            return ReportServer.GetReportParameters(report, forRendering, values, CurrentSession());
        }

        public Schedule GetScheduleProperties(string scheduleId)
        {
            return ReportServer.GetScheduleProperties(scheduleId);
        }

        public string CreateSubscription(string report, ExtensionSettings extensionSettings, string description, string eventType, string matchData, ParameterValue[] parameters)
        {
            // Unlike SetSubscriptionProperties, creation also passes the acting user's name.
            return ReportServer.CreateSubscription(report, extensionSettings, description, eventType, matchData, parameters, CurrentUser());
        }

        public void SetSubscriptionProperties(string subscriptionId, ExtensionSettings extensionSettings, string description, string eventType, string matchData, ParameterValue[] parameters)
        {
            ReportServer.SetSubscriptionProperties(subscriptionId, extensionSettings, description, eventType, matchData, parameters);
        }

        public string GetSubscriptionProperties(string subscriptionId, out ExtensionSettings extensionSettings, out string description, out ActiveState active, out string status, out string eventType, out string matchData, out ParameterValue[] parameters)
        {
            return ReportServer.GetSubscriptionProperties(subscriptionId, out extensionSettings, out description, out active, out status, out eventType, out matchData, out parameters);
        }

        public void DeleteSubscription(string subscriptionId)
        {
            ReportServer.DeleteSubscription(subscriptionId);
        }

        public Subscription[] ListSubscriptions(string report, string owner)
        {
            return ReportServer.ListSubscriptions(report, owner);
        }

        public Event[] ListEvents()
        {
            return ReportServer.ListEvents();
        }

        // The report server knows the caller by its logon ticket; without one, by the program's session user.
        private string CurrentUser()
        {
            ISessionContext session = CurrentSession();
            // If LogonUser was never called and there is no session, the name is null, and that
            // null goes on to ReportServer.
            return _logonUser ?? (session == null ? null : session.LoginID());
        }

        private static ISessionContext CurrentSession()
        {
            // Outside a web request, or when the item is missing or is not an ISessionContext,
            // this returns null, because the "as" cast yields null rather than throwing.
            return HttpContext.Current == null ? null : HttpContext.Current.Items[ContextConst.SessionContext] as ISessionContext;
        }
    }
}
