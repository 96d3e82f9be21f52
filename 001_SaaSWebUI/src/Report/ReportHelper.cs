/*
 * Wraps the SQL Server Reporting Services 2005 SOAP endpoint. It publishes, finds, lists,
 * downloads and deletes reports, reads their parameters, and creates, updates and deletes timed
 * subscriptions. It also turns stored parameter values into viewer parameters, where any value
 * starting with "$(" is evaluated for the session. Each SOAP method builds a fresh proxy through
 * GetSSRSProxy, makes its call and then calls DoSSRSLogOff. The static Windows-auth flag set in
 * the static constructor decides both how the proxy is built and whether logoff runs. SOAP faults
 * are turned into UserInterfaceException text by ConvertSOAPError and HandleSOAPError, and report
 * records are read from the Frs_def_reports table through the data layer.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Collections;
using DataLayer;
using DataLayer.Security;
using static DataLayer.QuerySyntax;
using DataLayer.SchemaReader;
using DataLayer.Synchronization;
using System.Web;
using ServiceManager.Logging;
using ServiceManager.SSRS.RptProvisioning.ReportServices;
using System.Web.Script.Serialization;
using System.Web.Services.Protocols;
using System.Xml;
using SaaS.WebUI.Services;
using AppServer.Management.Localization;
using MetaDataDefinition;
using SaaS.WebUI.Exceptions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.ServiceHelpers.Report;
using HEAT.ServiceHelpers;
using SaaS.WebUI.Context;
using System.Net;
using System.Web.Configuration;
using ServiceManager.Telemetry;
using System.Text.RegularExpressions;
using static System.Xml.Schema.Extensions;
using ServiceManager.Localization.Infrastructure;
using HeatReportHelper = HEAT.ServiceHelpers.Report.ReportHelper;
using Authorization = global::DataLayer.Security.Authorization;
using SearchCondition = ServiceManager.SSRS.RptProvisioning.ReportServices.SearchCondition;

#endregion

namespace SaaS.WebUI.Report
{
    public partial class ReportHelper
    {
        #region Constants

        /// <summary>
        /// Role name checked by IsReportAdmin and ReportTemplateAdminAssert. Both upper-case the
        /// current role before comparing, and this value is already upper case, so the match
        /// ignores case.
        /// </summary>
        public const string REPORTMANAGER = "REPORTMANAGER";
        /// <summary>
        /// Folder segment used by GetReportModelDataSource. GetReportDataSource writes the same
        /// text as a literal, so both paths agree only while the two match.
        /// </summary>
        private const string DATASOURCEFOLDER = "DataSource";
        /// <summary>
        /// Name of the tenant's default shared data source. It ends the path from
        /// GetReportDataSource and is also the value of the SAASDEFAULTREPORT entry in
        /// DEAULTREPORTS.
        /// </summary>
        private const string DATASOURCENAME = "SaaSDS";
        /// <summary>
        /// One logger shared by every static method in the class.
        /// </summary>
        private static LogAccess _logger = new LogAccess();
        /// <summary>
        /// Endpoint file appended to the report server URL when the Windows-auth proxy is built.
        /// </summary>
        private const string REPORTSERVERWEBSERVICE = "reportservice2005.asmx";
        private const string REPORTMODELDATASOURCENAME = "SaaSModel";
        /// <summary>
        /// Maps default template names to data source names. It is filled once in the static
        /// constructor and read by IsDefaultReportTemplate, which checks keys, and GetDataSource,
        /// which returns values.
        /// </summary>
        private static NameValueCollection DEAULTREPORTS = null;

        /// <summary>
        /// Public and mutable, kept as a string. The static constructor replaces it only when the
        /// ExportReportTimeout app setting is present and non-empty.
        /// </summary>
        public static string
            EXPORTREPORTTIMEOUT =
                "0"; // default is to use the ER's connection time out values, else specify a value in seconds only to over ride.

        private static readonly HashSet<string> ExcludedFieldElements = new HashSet<string>
        { "Schedule", "SubscriptionId", "Distribution" };
        #endregion

        #region Constructor

        /// <summary>
        /// Runs once before the first use of the class, so the default-report map, the Windows-auth
        /// flag and the timeout are set before any SOAP method runs.
        /// </summary>
        static ReportHelper()
        {
            // Two default templates: SAASDEFAULTREPORT resolves to the SaaSDS data source and
            // SAASINCIDENTDEFAULTREPORT to SaaSIncident.
            DEAULTREPORTS = new NameValueCollection { { "SAASDEFAULTREPORT", ReportHelper.DATASOURCENAME }, { "SAASINCIDENTDEFAULTREPORT", "SaaSIncident" } };
            // Exact, case-sensitive match: "True" or "TRUE" leaves the flag unchanged. The flag is
            // only ever set to true here, never reset to false.
            if (WebConfigurationManager.AppSettings["UseWindowsAuthForSSRS"] == "true")
            {
                HeatReportHelper.ISWINDOWSAUTHENABLED = true;
            }
            // An empty or missing setting keeps the "0" default.
            if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["ExportReportTimeout"]))
            {
                EXPORTREPORTTIMEOUT = WebConfigurationManager.AppSettings["ExportReportTimeout"];
            }
        }
        #endregion

        #region SOAP Calling Methods

        /// <summary>
        /// Creates the report server web service proxy and returns a reference to it
        /// </summary>
        private static ReportingService2005 GetSSRSProxy(ISessionContext context)
        {
            // With Windows auth the stock client is used with the process's default credentials.
            // Otherwise ReportServerProxy is used, and DoSSRSLogOff later ends that session.
            ReportingService2005 rService = null;
            if (HeatReportHelper.ISWINDOWSAUTHENABLED)
            {
                string reportServerPort = HeatReportHelper.GetReportServerPort();
                //Using Reporting Direct Web Methods
                rService = new ReportingService2005();
                rService.Credentials = System.Net.CredentialCache.DefaultCredentials;
                if (string.IsNullOrEmpty(reportServerPort))
                {
                    rService.Url = HeatReportHelper.GetProtocol() + "://" + HeatReportHelper.GetReportServerMachine(context) + "/" + HeatReportHelper.GetReportServerDir() + "/" + REPORTSERVERWEBSERVICE;
                }
                else
                {
                    rService.Url = HeatReportHelper.GetProtocol() + "://" + HeatReportHelper.GetReportServerMachine(context) + ":" + reportServerPort + "/" + HeatReportHelper.GetReportServerDir() + "/" + REPORTSERVERWEBSERVICE;
                }
            }
            else
            {
                // ReportServerProxy is assigned to a ReportingService2005 variable, so callers use
                // it through the same SOAP surface as the Windows-auth client.
                rService = new ReportServerProxy();
            }

            return rService;
        }

        /// <summary>
        /// Same as the session-only overload, except the non-Windows proxy also receives the
        /// HttpContext. The Windows-auth branch builds an identical client and does not use
        /// httpContext.
        /// </summary>
        private static ReportingService2005 GetSSRSProxy(ISessionContext context, HttpContext httpContext)
        {
            ReportingService2005 rService = null;
            if (HeatReportHelper.ISWINDOWSAUTHENABLED)
            {
                string reportServerPort = HeatReportHelper.GetReportServerPort();
                //Using Reporting Direct Web Methods
                rService = new ReportingService2005();
                rService.Credentials = System.Net.CredentialCache.DefaultCredentials;
                if (string.IsNullOrEmpty(reportServerPort))
                {
                    rService.Url = HeatReportHelper.GetProtocol() + "://" + HeatReportHelper.GetReportServerMachine(context) + "/" + HeatReportHelper.GetReportServerDir() + "/" + REPORTSERVERWEBSERVICE;
                }
                else
                {
                    rService.Url = HeatReportHelper.GetProtocol() + "://" + HeatReportHelper.GetReportServerMachine(context) + ":" + reportServerPort + "/" + HeatReportHelper.GetReportServerDir() + "/" + REPORTSERVERWEBSERVICE;
                }
            }
            else
            {
                rService = new ReportServerProxy(httpContext, context);
            }

            return rService;
        }

        /// <summary>
        /// When the Report Server is running in native mode, authentication between the
        /// client application and the Report Server is managed through the use of logon tickets.
        /// Central users are provisioned at the Report server level for it to work properly.
        /// As the Models/Reports are not multi-tenancy capable, the security within the SSRS cannot filter based on tenant boundaries.
        /// So in this case, we are modifying the current logic to use the SAAS logic described above.
        /// When the Report Server is running in SharePoint Integrated mode, authentication is handled by the SharePoint application.
        /// This call is no-op for SharePoint integrated mode.
        /// </summary>
        private static void DoSSRSLogOff(ReportingService2005 rService)
        {
            // Logoff runs only for the ReportServerProxy session; Windows-auth clients have
            // nothing to end. Most callers make this call inside their try after the SOAP call, so
            // a SOAP fault skips it.
            if (!HeatReportHelper.ISWINDOWSAUTHENABLED)
            {
                rService.Logoff();
            }
        }
        #endregion

        /// <summary>
        /// Checks that a report or model exists in SSRS.
        /// </summary>
        public static bool IsItemExists(HttpContext context, string reportName, ServiceManager.SSRS.RptProvisioning.ReportServices.ItemTypeEnum itemType)
        {
            // The session is built from HttpContext.Current, not from the context argument; the
            // argument only reaches the proxy.
            var session = new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current));
            var rService = GetSSRSProxy(session, context);
            ServiceManager.SSRS.RptProvisioning.ReportServices.CatalogItem[] catalogItems = null;
            // A single Equals condition on the catalog Name property, searched under the tenant's
            // report folder.
            var searchConditions = new SearchCondition
            {
                Condition = ConditionEnum.Equals,
                ConditionSpecified = true,
                Name = "Name",
                Value = reportName
            };

            var searchConditionss=new[] { searchConditions };
            try
            {
                catalogItems = rService.FindItems(HeatReportHelper.GetReportFolder(session), BooleanOperatorEnum.And, searchConditionss);
                DoSSRSLogOff(rService);
                // True only when exactly one item matches and it has the requested type. No match,
                // or two items sharing the name (such as a report and a model), gives false.
                if (catalogItems != null && (catalogItems.Length == 1 && catalogItems[0].Type == itemType))
                    return true;
                return false;
            }
            catch (SoapException e)
            {
                // HandleSOAPError always throws UserInterfaceException, so a SOAP fault reaches
                // the caller as an error rather than as false.
                HandleSOAPError(e, session);
                return false;
            }
        }

        /// <summary>
        /// Publishes the report in SSRS.
        /// </summary>
        public static void PublishReport(HttpContext context, byte[] report, string reportName, string reportDataSource)
        {
            // The session comes from the current request and is handed to PublishReportResults
            // together with the given HttpContext.
            var session = new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current));
            PublishReportResults(context, session, report, reportName, reportDataSource);
        }

        /// <summary>
        /// Publishes the report in SSRS.
        /// </summary>
        public static void PublishReportResults(HttpContext context, ISessionContext session, byte[] report, string reportName, string reportDataSource)
        {
            // The report path is folder + '/' + name; for example, folder F and name Sales give
            // F/Sales. That path addresses the item when its data sources are read and written.
            var reportFolder = HeatReportHelper.GetReportFolder(session);
            var reportPath = reportFolder + '/' + reportName;
            try
            {
                // The steps must run in order. CreateReport uploads the definition, overwriting
                // any report of the same name because its third argument is true. The data sources
                // can then be read from the new item, rewritten by ResolveDataSource and stored
                // back. Creating the proxy inside the try sends its failures to the generic catch.
                var rService = GetSSRSProxy(session, context);

                //Create report.
                rService.CreateReport(reportName, reportFolder, true, report, null);

                // Get old data source.
                var oldDSs = rService.GetItemDataSources(reportPath);

                // Resolve new data source.
                var newDSs = ResolveDataSource(reportDataSource, session, oldDSs);

                // set new data source.
                rService.SetItemDataSources(reportPath, newDSs);

                DoSSRSLogOff(rService);
            }
            catch (SoapException ex)
            {
                // The fault is logged, then HandleSOAPError rethrows it as UserInterfaceException
                // with the report server's message.
                _logger.LogError(SubSystemID.S20940, new LoggingContext(new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current)).ApplicationID()), ex, "SoapException in PublishReportResults", null);
                HandleSOAPError(ex, session);
            }
            catch (Exception ex)
            {
                // Any other failure, including the SaaSException validation errors from
                // ResolveDataSource, is logged and rethrown as a new SaaSException that carries
                // only the original message.
                _logger.LogError(SubSystemID.S20940, new LoggingContext(new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current)).ApplicationID()), ex, "Exception in PublishReportResults", null);
                throw new SaaSException(ex.Message);

            }
        }

        /// <summary>
        /// Returns the data sources to store on a published report. With several sources, every one
        /// must be embedded; each is checked and given stored credentials, and the same array is
        /// returned after being changed in place. With no sources the array is returned as is. With
        /// exactly one source, even an embedded one, it is replaced by a reference to the tenant's
        /// shared data source under the original source name.
        /// </summary>
        private static DataSource[] ResolveDataSource(string reportDataSource, ISessionContext session, DataSource[] oldDSs)
        {
            if (oldDSs.Length > 1)
            {   // there are multiple data source
                foreach (var ds in oldDSs)
                {
                    // A shared reference cannot be kept when a report has several sources, so
                    // publishing stops with a message asking for embedded ones.
                    if (ds.Item is DataSourceReference)
                    {
                        throw new SaaSException("For multiple data source, please use embedded data source, and provide user ID and password in connect string.");
                    }

                    // Every item that is not a reference is cast to a definition and validated.
                    // The validation changes the definition inside oldDSs, which is the array
                    // returned.
                    ResolveDataSourceDefinition((DataSourceDefinition)ds.Item);
                }
                return oldDSs;
            }

            // make sure there is at least one data sources 
            if (oldDSs.Length == 0)
            {
                return oldDSs;
            }
            // An empty reportDataSource picks the default SaaSDS path. Otherwise the value is used
            // as a DEAULTREPORTS key; for example, SAASINCIDENTDEFAULTREPORT gives
            // prefix/DataSource/SaaSIncident. A key that is not in the map makes GetValues return
            // null, and indexing that result throws.
            var reference = new DataSourceReference { Reference = string.IsNullOrEmpty(reportDataSource) ? ReportHelper.GetReportDataSource(session) : ReportHelper.GetReportModelDataSource(session, reportDataSource) };
            var dataSources = new[] { new DataSource { Item = reference, Name = oldDSs[0].Name } };
            return dataSources;
        }

        /// <summary>
        /// Takes the user ID and password out of an embedded connect string and stores them as the
        /// definition's credentials. An empty string, a missing "user id" or "password" keyword, or
        /// an empty value each throws SaaSException.
        /// </summary>
        private static void ResolveDataSourceDefinition(DataSourceDefinition dsd)
        {
            if (string.IsNullOrEmpty(dsd.ConnectString))
            {
                throw new SaaSException("Please provide credential for embedded data source!");
            }

            // Keywords are found in a lower-cased copy so the match ignores case. Values are cut
            // from the original string, so their case is kept.
            var lowerCaseConnectString = dsd.ConnectString.ToLower();
            if (!lowerCaseConnectString.Contains("user id") || !lowerCaseConnectString.Contains("password"))
            {
                throw new SaaSException("Please provide User Id and Password for embedded data source!");
            }

            // The value runs from the first '=' after "user id" to the next ';', or to the end
            // thanks to the appended ';'. For "Data Source=db;User Id=rpt;Password=x1", "user id"
            // is at index 15, '=' at 22 and ';' at 26, so Substring(23, 3) gives "rpt". Spaces
            // around the value are not trimmed.
            string userID = dsd.ConnectString.Substring(lowerCaseConnectString.IndexOf("=", lowerCaseConnectString.IndexOf("user id")) + 1, (lowerCaseConnectString + ";").IndexOf(";", lowerCaseConnectString.IndexOf("user id")) - lowerCaseConnectString.IndexOf("=", lowerCaseConnectString.IndexOf("user id")) - 1);
            // The password is cut the same way. In the example, "password" is at 27, '=' at 35 and
            // the appended ';' at 38, so Substring(36, 2) gives "x1".
            string password = dsd.ConnectString.Substring(lowerCaseConnectString.IndexOf("=", lowerCaseConnectString.IndexOf("password")) + 1, (lowerCaseConnectString + ";").IndexOf(";", lowerCaseConnectString.IndexOf("password")) - lowerCaseConnectString.IndexOf("=", lowerCaseConnectString.IndexOf("password")) - 1);
            if (string.IsNullOrEmpty(userID))
            {
                throw new SaaSException("Please provide User Id for embedded data source!");
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new SaaSException("Please provide Password for embedded data source!");
            }

            // Store makes the report server keep these credentials with the data source instead of
            // prompting for them. The definition object is changed in place.
            dsd.CredentialRetrieval = CredentialRetrievalEnum.Store;
            dsd.UserName = userID;
            dsd.Password = password;
        }

        /// <summary>
        /// Checks if the SaaS client is provisioned for SSRS.
        /// </summary>
        internal static bool IsClientProvisioned(ISessionContext context)
        {
            try
            {
                // A non-recursive listing of the tenant folder serves only as a probe: the items
                // are not used. The method returns true whenever the listing succeeds; every SOAP
                // failure throws instead of returning false.
                var rService = GetSSRSProxy(context);
                CatalogItem[] items = rService.ListChildren(HeatReportHelper.GetReportFolder(context), false);
                DoSSRSLogOff(rService);
                return true;
            }
            catch (SoapException e)
            {
                var errString = ConvertSOAPError(e.Detail, context);
                // The server's "cannot be found" text for the tenant folder is matched as a
                // substring and turned into a not-provisioned message. Every other fault keeps its
                // converted text.
                if (errString.Contains("The item '" + HeatReportHelper.GetReportFolder(context) + "' cannot be found."))
                    throw new UserInterfaceException(S._E("Reports are not provisioned. Please contact Administrator"));

                throw new UserInterfaceException(S._E(errString));
            }
        }

        /// <summary>
        /// Returns the list of SaaS.EXE published reports from SSRS.
        /// _Default_ (published by default) and _SystemReports are ignored.
        /// </summary>
        internal static List<string> GetReportsFromSSRS(ISessionContext SessionContext)
        {
            // Lists the tenant folder recursively and keeps only report items whose names are not
            // default templates. The proxy is created outside the try, so a failure there is not
            // converted.
            var rService = GetSSRSProxy(SessionContext);
            CatalogItem[] items;
            var ReportList = new List<string>();
            try
            {
                items = rService.ListChildren(HeatReportHelper.GetReportFolder(SessionContext), true);
                DoSSRSLogOff(rService);
                foreach (var item in items)
                {
                    // The name is upper-cased here, and IsDefaultReportTemplate also compares
                    // without regard to case, so either step alone would match the keys.
                    if ((item.Type == ItemTypeEnum.Report) && !IsDefaultReportTemplate(item.Name.ToUpper()))
                    {
                        ReportList.Add(item.Name);
                    }
                }
            }
            catch (SoapException e)
            {
                var errString = ConvertSOAPError(e.Detail, SessionContext);
                if (errString.Contains("The item '" + HeatReportHelper.GetReportFolder(SessionContext) + "' cannot be found."))
                    throw new UserInterfaceException(S._E("Reports are not provisioned. Please contact Administrator"));

                // Unlike IsClientProvisioned, faults other than a missing folder surface as
                // SaaSException rather than UserInterfaceException.
                throw new SaaSException(errString);
            }
            return ReportList;
        }

        /// <summary>
        /// Returns the list of SaaS.EXE published reports from SSRS.
        /// _Default_ (published by default) and _SystemReports are ignored.
        /// </summary>
        internal static List<ReportTemplateItem> GetReportTemplatesFromSSRS(ISessionContext SessionContext)
        {
            // Same listing and filtering as GetReportsFromSSRS, but each report is wrapped with
            // its catalog description and ID.
            var rService = GetSSRSProxy(SessionContext);
            CatalogItem[] items;
            var ReportList = new List<ReportTemplateItem>();
            try
            {
                items = rService.ListChildren(HeatReportHelper.GetReportFolder(SessionContext), true);
                DoSSRSLogOff(rService);
                foreach (var item in items)
                {
                    if ((item.Type == ItemTypeEnum.Report) && !IsDefaultReportTemplate(item.Name.ToUpper()))
                    {
                        ReportList.Add(new ReportTemplateItem(item.Name, item.Description, item.ID));
                    }
                }
            }
            catch (SoapException e)
            {
                var errString = ConvertSOAPError(e.Detail, SessionContext);
                if (errString.Contains("The item '" + HeatReportHelper.GetReportFolder(SessionContext) + "' cannot be found."))
                    throw new UserInterfaceException(S._E("Reports are not provisioned. Please contact Administrator"));

                throw new SaaSException(errString);
            }
            return ReportList;
        }

        /// <summary>
        /// Gets the report ID from SSRS.
        /// </summary>
        internal static string GetReportIdFromSSRS(string ReportName, ISessionContext SessionContext)
        {
            // Asks the report server for the report's ID property only.
            var rService = GetSSRSProxy(SessionContext);
            var Id = new Property
            {
                Name = "ID"
            };
            var propertyList = new[] { Id };
            ReportName = HeatReportHelper.GetReportFolder(SessionContext) + "/" + ReportName;
            var IDvalue = String.Empty;
            try
            {
                Property[] returnProperties = rService.GetProperties(ReportName, propertyList);
                DoSSRSLogOff(rService);
                // The loop keeps the last returned value, so IDvalue stays empty when no property
                // comes back.
                foreach (Property item in returnProperties)
                {
                    IDvalue = item.Value;
                }
            }
            catch (SoapException e)
            {
                HandleSOAPError(e, SessionContext);
            }
            return IDvalue;
        }

        /// <summary>
        /// Sets a user defined property for a SSRS report(where the currentname is the actual internal part of the URL, not the displayname) value.
        /// </summary>
        internal static void SetReportProperty(string propertyName, string propertyValue, string reportName, ISessionContext sessionContext)
        {
            // Writes one named property on the report, addressed by its internal name under the
            // tenant folder.
            var rService = GetSSRSProxy(sessionContext);
            var properties = new Property[1];
            var property = new Property
            {
                Name = propertyName,
                Value = propertyValue
            };
            properties[0] = property;
            reportName = HeatReportHelper.GetReportFolder(sessionContext) + "/" + reportName;
            try
            {
                rService.SetProperties(reportName, properties);
                DoSSRSLogOff(rService);
            }
            catch (SoapException e)
            {
                // The fault is logged before HandleSOAPError rethrows it.
                _logger.LogError(SubSystemID.S20940, new LoggingContext(new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current)).ApplicationID()), e, "SoapException in SetReportProperty", null);
                HandleSOAPError(e, sessionContext);
            }
        }

        /// <summary>
        /// Gets the report parameters from SSRS.
        /// </summary>
        internal static ReportParameter[] GetReportParametersFromSSRS(string ReportName, ISessionContext SessionContext)
        {
            try
            {
                // Passing true as ForRendering makes the server evaluate defaults and valid
                // values. Only parameters that prompt the user are returned.
                ReportName = HeatReportHelper.GetReportFolder(SessionContext) + "/" + ReportName;
                var rService = GetSSRSProxy(SessionContext);
                var returnReportParameters = rService.GetReportParameters(ReportName, null, true, null, null);
                DoSSRSLogOff(rService);
                returnReportParameters = returnReportParameters.Where(p => p.PromptUser).ToArray();
                return returnReportParameters;
            }
            catch (SoapException e)
            {
                HandleSOAPError(e, SessionContext);
                return null;
            }

        }

        /// <summary>
        /// Gets the report parameters from SSRS.
        /// </summary>
        internal static ReportParameter[] GetReportParametersFromSSRS(string ReportName, ParameterValue[] initialparam, ISessionContext SessionContext)
        {
            // The initial values let the server resolve dependent parameters, with their valid
            // values and defaults, against the values already chosen.
            try
            {
                ReportName = HeatReportHelper.GetReportFolder(SessionContext) + "/" + ReportName;
                var rService = GetSSRSProxy(SessionContext);
                var returnReportParameters = rService.GetReportParameters(ReportName, null, true, initialparam, null);
                DoSSRSLogOff(rService);
                returnReportParameters = returnReportParameters.Where(p => p.PromptUser).ToArray();
                return returnReportParameters;
            }
            catch (SoapException e)
            {
                HandleSOAPError(e, SessionContext);
                return null;
            }

        }

        /// <summary>
        /// Gets the schedule definition from SSRS.
        /// </summary>
        internal static Schedule GetScheduleDefinitionFromSSRS(string ScheduleId, ISessionContext SessionContext)
        {
            // Reads a shared schedule by its ID.
            try
            {
                var rService = GetSSRSProxy(SessionContext);
                var schedule = rService.GetScheduleProperties(ScheduleId);
                DoSSRSLogOff(rService);
                return schedule;
            }
            catch (SoapException e)
            {
                HandleSOAPError(e, SessionContext);
                return null;
            }

        }

        /// <summary>
        /// Updates the subscription in SSRS.
        /// </summary>
        private static void UpdateSubscription(string subscriptionId, string ReportName, ExtensionSettings ExtSettings, string Description, string EventType, string Matchdata, ParameterValue[] RptParamvalues, ISessionContext context)
        {
            // Reads the subscription's current settings first; GetSubscription throws
            // UserInterfaceException if that fails, so nothing is changed. If the update then
            // faults, the old settings are written back before the converted error is thrown. The
            // restore call is not guarded, so a second fault escapes as a SoapException.
            var rService = GetSSRSProxy(context);
            string oldDescription;
            string oldEventType;
            string oldMatchdata;
            string errorMessage;

            ParameterValue[] oldRptParamvalues;
            ExtensionSettings OldExtSettings;
            ActiveState active;
            GetSubscription(subscriptionId, out OldExtSettings, out oldDescription, out oldEventType, out oldMatchdata, out oldRptParamvalues, out active, out errorMessage, context);

            try
            {
                // The ID is trimmed and upper-cased before use, the same form CreateSubscription
                // returns.
                rService.SetSubscriptionProperties(subscriptionId.Trim().ToUpper(), ExtSettings, Description, EventType, Matchdata, RptParamvalues);
            }
            catch (SoapException e)
            {
                rService.SetSubscriptionProperties(subscriptionId.Trim().ToUpper(), OldExtSettings, oldDescription, oldEventType, oldMatchdata, oldRptParamvalues);
                // A null context passed to ConvertSOAPError means the tenant folder prefix is left
                // in the message.
                throw new UserInterfaceException(S._E(ConvertSOAPError(e.Detail, null)));
            }
            DoSSRSLogOff(rService);
        }

        /// <summary>
        /// Creates the Subscription in SSRS.
        /// </summary>
        private static string CreateSubscription(string ReportName, ExtensionSettings ExtSettings, string Description, string EventType, string Matchdata, ParameterValue[] RptParamvalues, ISessionContext context, out string errorMessage)
        {
            // A SOAP fault does not throw here: its converted text goes to errorMessage, the
            // returned ID stays empty, and logoff still runs.
            errorMessage = string.Empty;
            string subscriptionId = string.Empty;
            var rService = GetSSRSProxy(context);
            try
            {
                subscriptionId = rService.CreateSubscription(ReportName, ExtSettings, Description,
                                                             EventType, Matchdata, RptParamvalues);
            }
            catch (SoapException e)
            {
                errorMessage = ConvertSOAPError(e.Detail, null);
            }
            DoSSRSLogOff(rService);
            // The new subscription ID is returned in upper case; it is an empty string when
            // creation failed.
            return subscriptionId.ToUpper();
        }

        /// <summary>
        /// Retrieves the subscription from SSRS.
        /// </summary>
        private static void GetSubscription(string SubscriptionId, out ExtensionSettings ExtSettings, out string Description, out string EventType, out string Matchdata, out ParameterValue[] RptParamvalues, out ActiveState active, out string Status, ISessionContext context)
        {
            // Every out value is filled by the SOAP call. On a fault the method throws, so callers
            // never see partly filled values. The server's status text is returned through Status.
            try
            {
                var rService = GetSSRSProxy(context);
                rService.GetSubscriptionProperties(SubscriptionId, out ExtSettings, out Description, out  active,
                                                                                   out Status, out EventType, out Matchdata, out RptParamvalues);
                DoSSRSLogOff(rService);
            }
            catch (SoapException e)
            {
                throw new UserInterfaceException(S._E(ConvertSOAPError(e.Detail, null)));
            }
        }

        /// <summary>
        /// Deletes the report subscription from SSRS.
        /// </summary>
        private static void DeleteSubscriptionFromSSRS(string SubscriptionId, ISessionContext context)
        {
            try
            {
                var rService = GetSSRSProxy(context);
                rService.DeleteSubscription(SubscriptionId);
                DoSSRSLogOff(rService);
            }
            catch (SoapException e)
            {
                // A subscription that is already gone counts as deleted, so deleting twice does
                // not fail. Every other fault is rethrown through HandleSOAPError.
                if (IsItemNotFound(e.Detail))
                    return;
                HandleSOAPError(e, context);
            }
        }

        /// <summary>
        /// Retrieves the report blob from SSRS.
        /// </summary>
        public static byte[] DownloadReportFromSSRS(ISessionContext SessionContext, string report)
        {
            try
            {
                report = HeatReportHelper.GetReportFolder(SessionContext) + "/" + report;
                var rService = GetSSRSProxy(SessionContext);
                // Returns the report's definition bytes as stored on the server.
                var BinaryData = rService.GetReportDefinition(report);
                DoSSRSLogOff(rService);
                return BinaryData;
            }
            catch (SoapException e)
            {
                HandleSOAPError(e, SessionContext);
                return null;
            }

        }

        /// <summary>
        /// Deletes the report from SSRS.
        /// </summary>
        private static void DeleteReportFromSSRS(ISessionContext SessionContext, string report)
        {
            try
            {
                report = HeatReportHelper.GetReportFolder(SessionContext) + "/" + report;
                var rService = GetSSRSProxy(SessionContext);
                rService.DeleteItem(report);
                DoSSRSLogOff(rService);
            }
            catch (SoapException e)
            {
                // An item-not-found fault is ignored, so deleting a report that no longer exists
                // does not fail.
                if (IsItemNotFound(e.Detail))
                    return;
                HandleSOAPError(e, SessionContext);
            }
        }

        /// <summary>
        /// Returns all the subscriptions exist for reports related to the user
        /// </summary>
        private static Subscription[] GetAllSubscriptions(ISessionContext SessionContext)
        {
            try
            {
                var rService = GetSSRSProxy(SessionContext);
                // Without Windows auth, subscriptions are filtered by the owner name
                // "ReportAdmin#" plus the tenant ID, for example "ReportAdmin#42". With Windows
                // auth the owner filter is empty. An empty report path asks for subscriptions on
                // all reports.
                var catalogPath = "ReportAdmin#" + HeatReportHelper.GetTenantId(SessionContext.ApplicationID());
                var Subscriptions = rService.ListSubscriptions("", HeatReportHelper.ISWINDOWSAUTHENABLED ? "" : catalogPath);
                DoSSRSLogOff(rService);
                return Subscriptions;
            }
            catch (SoapException e)
            {
                HandleSOAPError(e, SessionContext);
                return null;
            }
        }

        /// <summary>
        /// Converts the SOAP detail to a string message.
        /// </summary>
        private static string ConvertSOAPError(XmlNode node, ISessionContext context)
        {
            // Starts from a generic message and adds each distinct Message element from the fault
            // detail after a "<br>". For example, two Message elements both reading X give "Error
            // while accessing Report server.<br>X". A text already contained in the message, even
            // as a substring, is skipped.
            var message = "Error while accessing Report server.";
            try
            {
                var xdoc = new XmlDocument();
                xdoc.LoadXml(node.OuterXml);
                XmlNodeList nodeList = xdoc.GetElementsByTagName("Message");
                foreach (XmlNode noder in nodeList)
                {
                    if (!message.Contains(noder.InnerText))
                        message += "<br>" + noder.InnerText;
                }
            }
            catch (Exception e)
            {
            }
            // With a session, the tenant folder prefix followed by '/' is removed so users see
            // bare report names.
            if (context != null)
            {
                message = message.Replace(HeatReportHelper.GetReportFolder(context) + "/", "");
            }
            return message;
        }

        /// <summary>
        /// Handles the SOAP error.
        /// </summary>
        private static void HandleSOAPError(SoapException e, ISessionContext sessionContext)
        {
            // Never returns: every path ends in UserInterfaceException with the converted text
            // placed in the {0} slot.
            var message = ConvertSOAPError(e.Detail, sessionContext);
            throw new UserInterfaceException(S._E("Error from report Server: {0}", message));
        }

        /// <summary>
        /// Determines whether the node contains Item Not Found error.
        /// </summary>
        private static bool IsItemNotFound(XmlNode node)
        {
            // Checks only the first ErrorCode element. A code such as rsItemNotFound contains
            // "NotFound" and gives true.
            try
            {
                var xdoc = new XmlDocument();
                xdoc.LoadXml(node.OuterXml);
                XmlNodeList nodeList = xdoc.GetElementsByTagName("ErrorCode");
                if (nodeList[0].InnerText.Contains("NotFound"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Determines whether the report has internal parameters
        /// </summary>
        /// <returns></returns>
        public static bool CanShowParameterScreen(Microsoft.Reporting.WebForms.ReportParameterInfoCollection ParamInfo, RptParamValues parameters, out bool HasInternalParam, out bool CanRunReport, bool ChkHiddenValid)
        {
            // Walks the prompted parameters against the stored values. It returns whether any will
            // be shown; HasInternalParam reports hidden or "$(" values, and CanRunReport is false
            // when a required value is missing or empty. A required parameter with no stored value
            // returns true at once with CanRunReport false, without checking the rest. For
            // example, A with a visible value "x" followed by a required B with no entry gives
            // true and false.
            CanRunReport = true;
            var AtleastOneParamVisible = false;
            HasInternalParam = false;
            foreach (var param in ParamInfo)
            {
                if (param.PromptUser)
                {
                    if (parameters == null && !param.AllowBlank)
                    {
                        CanRunReport = false;
                        return true;
                    }
                    // With no stored values at all, a parameter that allows blanks is simply
                    // skipped.
                    if ((parameters == null) && (param.AllowBlank)) continue; // no parameter for this target record and it can be empty
                    var pv = parameters.ParamValues.SingleOrDefault(s => s.Name == param.Name);
                    if (pv == null)
                    {
                        if (!param.AllowBlank)
                        {
                            CanRunReport = false;
                            return true;
                        }
                        continue;
                    }
                    // A hidden value counts as internal. Any other value counts as visible, even
                    // when the check below also marks it internal.
                    if (pv.IsHidden)
                        HasInternalParam = true;
                    else
                        AtleastOneParamVisible = true;
                    if (IsInternalParam(param, pv))
                    {
                        HasInternalParam = true;
                    }
                    // An empty required value blocks running, but the loop goes on so the
                    // visibility and internal flags still cover every parameter.
                    if (!CanEmpty(param, pv))
                    {
                        CanRunReport = false;
                    }
                }
            }
            return AtleastOneParamVisible;
        }

        /// <summary>
        /// A user value takes precedence over the admin value for the same name. With a user value,
        /// an empty required value clears both CanRunReport and AtleastOneParamVisible; otherwise
        /// it marks visible. The result therefore depends on order: a good A then an empty required
        /// B gives false, and the reverse gives true. Both collections must be non-null, and each
        /// prompted parameter without a user value needs an admin value.
        /// </summary>
        internal static bool CanShowParameterScreen(Microsoft.Reporting.WebForms.ReportParameterInfoCollection ParamInfo, RptParamValues UserParams, RptParamValues AdminParam, out bool HasInternalParam, out bool CanRunReport)
        {
            CanRunReport = true;
            var AtleastOneParamVisible = false;
            HasInternalParam = false;
            foreach (var param in ParamInfo)
            {
                if (!param.PromptUser) continue;
                var param1 = UserParams.ParamValues.SingleOrDefault(s => s.Name == param.Name);
                var param2 = AdminParam.ParamValues.SingleOrDefault(s => s.Name == param.Name);

                if (param1 != null)
                {
                    if (!CanEmpty(param, param1))
                    {
                        CanRunReport = false;
                        AtleastOneParamVisible = false;
                    }
                    else
                    {
                        AtleastOneParamVisible = true;
                    }

                    continue;
                }

                // Without a user value, the admin value decides: hidden means internal, a literal
                // value is visible, and a "$(" value is internal.
                if (param2.IsHidden)
                    HasInternalParam = true;
                else if (!IsInternalParam(param, param2))
                    AtleastOneParamVisible = true;
                else
                    HasInternalParam = true;

                if (!CanEmpty(param, param2))
                {
                    CanRunReport = false;
                }
            }
            return AtleastOneParamVisible;
        }

        /// <summary>
        /// Nullable parameters are always satisfied. A required single value must be neither null
        /// nor "", and a required multi-value needs a non-empty Values list. For example,
        /// AllowBlank false, IsMultivalue true and an empty Values list gives false.
        /// </summary>
        public static bool CanEmpty(Microsoft.Reporting.WebForms.ReportParameterInfo param, RptParamValue pv)
        {
            if (param.Nullable) return true;

            if (!param.AllowBlank && !pv.IsMultivalue && (pv.Value == null || pv.Value == ""))
                return false;

            // Double negative: true unless the parameter is required, multi-value and has no
            // values.
            if (!(!param.AllowBlank && pv.IsMultivalue && (pv.Values == null || pv.Values.Count == 0)))
                return true;
            return false;
        }

        /// <summary>
        /// Builds viewer parameters for the prompted parameters, created with visible set to false.
        /// Literal values are passed as they are; a multi-value whose Values is null sends one
        /// empty string. "$(" values are replaced by their evaluated string. Every prompted
        /// parameter needs an entry in parameters unless its prompt or first value is a "$("
        /// expression.
        /// </summary>
        public static List<Microsoft.Reporting.WebForms.ReportParameter> Setparameters(Microsoft.Reporting.WebForms.ReportParameterInfoCollection ParamInfo, RptParamValues parameters, ISessionContext SessionContext)
        {
            var reportParams = new List<Microsoft.Reporting.WebForms.ReportParameter>();
            foreach (var param in ParamInfo)
            {
                if (!param.PromptUser) continue;
                var pv = parameters.ParamValues.SingleOrDefault(s => s.Name == param.Name);
                if (!IsInternalParam(param, pv))
                {
                    if (param.MultiValue)
                        reportParams.Add(new Microsoft.Reporting.WebForms.ReportParameter(param.Name, pv.Values == null ? new[] { "" } : pv.Values.ToArray(), false));
                    else
                        reportParams.Add(new Microsoft.Reporting.WebForms.ReportParameter(param.Name, pv.Value, false));
                }
                else if (IsInternalParam(param, pv))
                {
                    var evalParam = EvalInternalParam(param, pv, SessionContext);
                    reportParams.Add(new Microsoft.Reporting.WebForms.ReportParameter(param.Name, evalParam, false));
                }
            }
            return reportParams;
        }

        /// <summary>
        /// RptParamValues holds values that take precedence, and parameters holds stored values
        /// with hidden flags. A stored hidden literal is used when there is no precedence value. An
        /// expression from either source is evaluated. Otherwise the precedence value is used, so
        /// it must exist in that case.
        /// </summary>
        public static List<Microsoft.Reporting.WebForms.ReportParameter> Setparameters(Microsoft.Reporting.WebForms.ReportParameterInfoCollection ParamInfo, RptParamValues RptParamValues, RptParamValues parameters, ISessionContext SessionContext)
        {
            try
            {
                var reportParams = new List<Microsoft.Reporting.WebForms.ReportParameter>();
                Microsoft.Reporting.WebForms.ReportParameter reportParam = null;
                foreach (var param in ParamInfo)
                {
                    if (!param.PromptUser) continue;
                    RptParamValue pv = null;
                    if (parameters != null)
                        pv = parameters.ParamValues.SingleOrDefault(s => s.Name == param.Name);
                    var param1 = RptParamValues.ParamValues.SingleOrDefault(s => s.Name == param.Name);
                    bool isHidden = false;
                    // Having a precedence value always makes the parameter count as not hidden,
                    // whatever the stored flag says.
                    if (param1 != null)
                        isHidden = false;
                    else if (pv != null)
                        isHidden = pv.IsHidden;

                    // IsInternalParam runs before the null check but handles a null pv itself, so
                    // the order does not fail.
                    if (isHidden && !IsInternalParam(param, pv) && pv != null)
                    {
                        if (param.MultiValue)
                        {
                            reportParam = new Microsoft.Reporting.WebForms.ReportParameter(param.Name, pv.Values == null ? new[] { "" } : pv.Values.ToArray(), false);
                            reportParams.Add(reportParam);
                        }
                        else
                        {
                            reportParam = new Microsoft.Reporting.WebForms.ReportParameter(param.Name, pv.Value, false);
                            reportParams.Add(reportParam);
                        }
                    }
                    else if (IsInternalParam(param, pv))
                    {
                        var evalParam = EvalInternalParam(param, pv, SessionContext);
                        reportParam = new Microsoft.Reporting.WebForms.ReportParameter(param.Name, evalParam, false);
                        reportParams.Add(reportParam);
                    }
                    else
                    {
                        if (param.MultiValue)
                        {
                            reportParam = new Microsoft.Reporting.WebForms.ReportParameter(param.Name, param1.Values == null ? new[] { "" } : param1.Values.ToArray(), false);
                            reportParams.Add(reportParam);
                        }
                        else
                        {
                            reportParam = new Microsoft.Reporting.WebForms.ReportParameter(param.Name, param1.Value, false);
                            reportParams.Add(reportParam);
                        }
                    }
                    // A required parameter whose built value list is null throws. Because this is
                    // inside the try, it and every other failure in the loop surface through the
                    // catch as the generic setting-values message.
                    if (!param.AllowBlank)
                    {
                        if (reportParam.Values == null)
                            throw new UserInterfaceException(S._E("Parameter " + reportParam.Name + " can not be empty"));
                    }
                }
                return reportParams;
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E("Error in Setting parameter values for the report"));
            }
        }

        /// <summary>
        /// Gathers the first value of every primary-key entry from all the sets into one list and
        /// returns the last set. Each key entry's Values is set to that same list object, so the
        /// last set's key entry holds every key. For example, three sets with key values ["1"],
        /// ["2"] and ["3"] leave ["1","2","3"]. An empty array throws on the final index.
        /// </summary>
        internal static RptParamValues ProcessQAMultiparameter(RptParamValues[] Params)
        {
            List<string> cols = new List<string>();
            foreach (var param in Params)
            {
                foreach (var val in param.ParamValues)
                {
                    if (val.IsPrimaryKey)
                    {
                        cols.Add(val.Values[0]);
                        val.Values = cols;
                    }
                }
            }
            return Params[Params.Length - 1];
        }

        public static bool IsReportAdmin(ISessionContext SessionContext)
        {
            // True for the report manager role, matched without regard to case, or for anyone
            // Authorization lets run the admin tool.
            var has = (SessionContext.CurrentRole().ToUpper() == REPORTMANAGER);
            var hasAud = DataLayer.Security.Authorization.CanRunAdminTool(SessionContext);
            if ((has) || (hasAud))
                return true;
            return false;
        }

        /// <summary>
        /// Stricter than IsReportAdmin: only the report manager role passes; admin-tool rights do
        /// not.
        /// </summary>
        public static void ReportTemplateAdminAssert(ISessionContext SessionContext)
        {
            if (SessionContext.CurrentRole().ToUpper() != REPORTMANAGER)
                throw new SaaSException(S._S("Access is denied.  You need to log in the Report Manager role to edit a Report Template"));
        }

        /// <summary>
        /// The key match ignores case, so "SaaSDefaultReport" counts as a default template.
        /// </summary>
        public static bool IsDefaultReportTemplate(string rptTemplateName)
        {
            return DEAULTREPORTS.AllKeys.Contains(rptTemplateName, StringComparer.OrdinalIgnoreCase);
        }

        public static string GetDataSource(string id)
        {
            // Returns the first value mapped to the key. For a key not in the map, GetValues
            // returns null and the indexing throws.
            return DEAULTREPORTS.GetValues(id)[0];
        }

        public static string GetReportDataSource(ISessionContext SessionContext)
        {
            // Builds the tenant prefix + "/DataSource/SaaSDS" reference used when a report keeps a
            // single data source.
            return HeatReportHelper.GetClientReportprefix(SessionContext) + "/DataSource/" + DATASOURCENAME;
        }

        public static string GetReportModelDataSource(ISessionContext SessionContext, string dataSource)
        {
            // For example, key SAASINCIDENTDEFAULTREPORT gives prefix +
            // "/DataSource/SaaSIncident".
            return HeatReportHelper.GetClientReportprefix(SessionContext) + "/" + DATASOURCEFOLDER + "/" + GetDataSource(dataSource);
        }

        /// <summary>
        /// A value is an expression to evaluate per session exactly when it starts with "$(". Null
        /// is never one.
        /// </summary>
        public static bool IsInternalParam(string ParamName)
        {
            if (ParamName == null)
                return false;
            if (ParamName.StartsWith("$("))
                return true;
            return false;
        }

        /// <summary>
        /// Checks in order: the prompt text, then the first of several stored values, then a single
        /// stored value, and, when nothing is stored, the first value on the parameter info.
        /// </summary>
        public static bool IsInternalParam(Microsoft.Reporting.WebForms.ReportParameterInfo param, RptParamValue pv)
        {
            var isInternal = false;
            if (IsInternalParam(param.Prompt))
                isInternal = true;
            else if ((pv != null) &&(param.MultiValue) &&(pv.Values != null) && (pv.Values.Count > 0) && (IsInternalParam(pv.Values[0])))
                isInternal = true;
            else if ((pv != null) && (!param.MultiValue) && (pv.Value != null) && (IsInternalParam(pv.Value)))
                isInternal = true;
            else if ((pv == null) && (param.Values.Count > 0) && (IsInternalParam(param.Values[0])))
                isInternal = true;
            return isInternal;
        }

        public static string EvalInternalParam(string ParamName, ISessionContext SessionContext)
        {
            // The whole string, "$(" included, is evaluated by ExpressionFunction in the PATH_ENV
            // context for the session.
            return ExpressionFunction.EvalFunctionExpression(ParamName, SessionContext, null, null, ExpressionFunction.EvalContext.PATH_ENV);
        }

        private static Microsoft.Reporting.WebForms.ReportParameterInfo EvalInternalParamList(Microsoft.Reporting.WebForms.ReportParameterInfo param, ISessionContext SessionContext)
        {
            for (int i = 0; i < param.Values.Count; i++)
            {
                if (IsInternalParam(param.Values[i]))
                {
                    param.Values[i] = EvalInternalParam(param.Values[i], SessionContext);
                }
            }
            return param;
        }

        /// <summary>
        /// Evaluates the same sources in the same order as IsInternalParam and returns an empty
        /// string when none applies. For a multi-value parameter only the first value is evaluated,
        /// whatever it starts with.
        /// </summary>
        public static string EvalInternalParam(Microsoft.Reporting.WebForms.ReportParameterInfo param, RptParamValue pv, ISessionContext SessionContext)
        {
            var evalParam = string.Empty;
            if (IsInternalParam(param.Prompt))
                evalParam = EvalInternalParam(param.Prompt, SessionContext);
            else if ((pv != null) && (!param.MultiValue) && (pv.Value != null) && (IsInternalParam(pv.Value)))
                evalParam = EvalInternalParam(pv.Value, SessionContext);
            else if ((pv != null) && (param.MultiValue) && (pv.Values.Count > 0)) // for multivalue parameters
                evalParam = EvalInternalParam(pv.Values[0], SessionContext);
            else if ((pv == null) && (IsInternalParam(param.Values[0])))
                evalParam = EvalInternalParam(param.Values[0], SessionContext);
            return evalParam;
        }

        public static List<ReportTemplateItem> GetReportTemplates(ISessionContext SessionContext)
        {
            return GetReportTemplatesFromSSRS(SessionContext);
        }

        public static ReportList UpdateSubscriptionInfo(ReportList Reports, ISessionContext SessionContext)
        {
            // Fills status, last run and file type on each report from the subscription list.
            var subscriptions = GetAllSubscriptions(SessionContext);
            foreach (var report in Reports.ReportListItem)
            {
                var scheduleId = report.ScheduleId == null ? "" : report.ScheduleId.Trim();
                // The match uses the trimmed schedule ID and ignores case. SingleOrDefault throws
                // if two subscriptions share the ID; reports without a match are left unchanged.
                var subscription = subscriptions.SingleOrDefault(s => s.SubscriptionID.ToUpper() == scheduleId.ToUpper());
                if (subscription != null)
                {
                    var ExtSettings = subscription.DeliverySettings;
                    // Recurrence is set for every matched report, before the delivery-extension
                    // check.
                    report.Recurrence = RptScheduleValue.GetRecurrenceType(report.Schedule);
                    // Only the web service delivery and email extensions update status;
                    // subscriptions using other extensions keep only the recurrence.
                    if ((ExtSettings.Extension == "Web Service Delivery Extension") || (ExtSettings.Extension == "Report Server Email"))
                    {

                        var strStatus = "";
                        var fileType = "";
                        var lastRun = "";
                        // Status text starting with Failure or New maps to Failure or Yet To Run;
                        // anything else counts as Success. Only Failure and Success record a
                        // last-run time, converted to the client's time.
                        if (subscription.Status.StartsWith("Failure"))
                        {
                            strStatus = "Failure";
                            lastRun = DateConverter.ConvertToClientTime(subscription.LastExecuted, SessionContext).ToString();
                        }
                        else if (subscription.Status.StartsWith("New"))
                        {
                            strStatus = "Yet To Run";
                        }
                        else
                        {
                            strStatus = "Success";
                            lastRun = DateConverter.ConvertToClientTime(subscription.LastExecuted, SessionContext).ToString();
                        }
                        // A file type is shown only after a success: the format from the delivery
                        // settings for web service delivery, or "Email".
                        if (strStatus == "Success")
                        {
                            fileType = ExtSettings.Extension == "Web Service Delivery Extension" ? DistributionSettings.GetFileExtn(ExtSettings.ParameterValues) : "Email";
                        }
                        report.Status = strStatus;
                        report.FileType = fileType;
                        report.LastRun = lastRun;
                    }
                }
            }
            return Reports;
        }

        public static List<string> GetGroups(ISessionContext SessionContext)
        {
            var retVal = new List<string>();
            // Returns each distinct non-null, non-empty GroupName from Frs_def_reports. The
            // connection is disposed when the block ends.
            using (IConnection connection = new Connection(SessionContext))
            {
                var table = new Table("Frs_def_reports", "Report");
                var query = new Query(null);
                query.Connection = connection;
                query.Distinct = true;
                query.AddTable(table);
                query.AddField("GroupName");
                retVal.AddRange(query.Where(r => !r.tf["GroupName"].IsNull() && r.tf["GroupName"].GetString() != string.Empty).Select(r => r.tf["GroupName"].GetString()));
            }
            return retVal;
        }

        public static ReportParameter[] GetReportParameterInfo(string Name, string Id, RptParamValues parametervalues, ISessionContext SessionContext)
        {
            // Keeps only prompted parameters that have a stored entry not marked hidden.
            // Parameters with no stored entry are dropped, and parametervalues must be non-null.
            var returnReportParameters = GetReportParametersFromSSRS(Name, SessionContext);
            var al = new ArrayList();
            foreach (var p in returnReportParameters)
            {
                var pv = parametervalues.ParamValues.SingleOrDefault(s => s.Name == p.Name);
                if (pv != null && !pv.IsHidden)
                {
                    al.Add(p);
                }
            }
            return (ReportParameter[])al.ToArray(typeof(ReportParameter));
        }

        public static ReportParameter[] GetReportParameterInfo(string Name, string Id, ParameterValue[] ParamValues, ISessionContext SessionContext,bool IncludeHiddenParams)
        {
            // Same as the fuller overload with no dependent-parameter values.
            return GetReportParameterInfo(Name, Id, ParamValues, null, SessionContext,IncludeHiddenParams);
        }

        public static ReportParameter[] GetReportParameterInfo(string Name, string Id, ParameterValue[] ParamValues, RptParamValues cascadeparams, ISessionContext SessionContext,bool IncludeHiddenParams)
        {
            // Gets the prompted parameters, resolved against dependent or stored values when
            // given. When hidden ones are excluded and a report Id is given, the report's stored
            // values are loaded and converted for the client, and parameters marked hidden there
            // are dropped. In that case every returned parameter needs a stored entry, because
            // IsHidden is read from it directly.
            var returnReportParameters = GetReportParameters(Name, Id, ParamValues, cascadeparams, SessionContext, IncludeHiddenParams);
            RptParamValues initParams = null;
            if (!IncludeHiddenParams && !String.IsNullOrEmpty(Id))
            {
                initParams = RptParamValues.ToRptParamValues(GetReport(Id, SessionContext).ParameterValues);
                if (initParams != null) RptParamValues.ConvertParamToClient(initParams, SessionContext);
            }
            var al = new ArrayList();
            foreach (var p in returnReportParameters)
            {
                var flag = false;
                if (!IncludeHiddenParams & initParams != null)
                    flag = initParams.ParamValues.SingleOrDefault(s => s.Name == p.Name).IsHidden;
                if (!flag)
                {
                    // Explicit values replace the server's defaults for the same name. Otherwise a
                    // single DateTime default is rewritten in the round-trip "o" format.
                    if (ParamValues != null)
                    {
                        p.DefaultValues = GetParameterValues(ParamValues, p, SessionContext);
                    }
                    else
                    {
                        if (p.Type == ParameterTypeEnum.DateTime && p.DefaultValues != null && p.DefaultValues.Length == 1)
                        {
                            p.DefaultValues = new[] {GetSSRSDateTimeValue(p.DefaultValues[0], SessionContext)};
                        }
                    }
                    al.Add(p);
                }
            }
            return (ReportParameter[])al.ToArray(typeof(ReportParameter));
        }

        /// <summary>
        /// Picks the values the server uses to resolve parameters. Dependent values are merged with
        /// the report's stored values, the dependent ones winning by name. Otherwise the stored
        /// values are used when the report has any. Otherwise none are sent.
        /// </summary>
        private static ReportParameter[] GetReportParameters(string Name, string Id, ParameterValue[] ParamValues, RptParamValues cascadeparams, ISessionContext SessionContext,bool IncludeHiddenParams)
        {
            ReportParameter[] returnReportParameters;
            if (cascadeparams != null)
            {
                ParameterValue[] rptParams = null;
                if (!String.IsNullOrEmpty(Id))
                {
                    var initialParams = RptParamValues.ToRptParamValues(GetReport(Id, SessionContext).ParameterValues, true);
                    if (initialParams != null)
                        cascadeparams.ParamValues = MergeParamvalues(cascadeparams.ParamValues, initialParams.ParamValues);
                }
                rptParams = CreateReportParameters(cascadeparams, SessionContext);
                returnReportParameters = GetReportParametersFromSSRS(Name, rptParams, SessionContext);
            }
            else if (!String.IsNullOrEmpty(Id))
            {
                var report = GetReport(Id, SessionContext);
                if (!String.IsNullOrEmpty(report.ParameterValues))
                {
                    var Reportparams = CreateReportParameters(RptParamValues.ToRptParamValues(report.ParameterValues), SessionContext);
                    returnReportParameters = GetReportParametersFromSSRS(Name, Reportparams, SessionContext);
                }
                else
                {
                    returnReportParameters = GetReportParametersFromSSRS(Name, SessionContext);
                }
            }
            else
            {
                returnReportParameters = GetReportParametersFromSSRS(Name, SessionContext);
            }
            return returnReportParameters;
        }

        /// <summary>
        /// Adds each target entry whose name is not yet in source and returns source, changed in
        /// place. For example, source [A] and target [A', B] give [A, B].
        /// </summary>
        private static List<RptParamValue> MergeParamvalues(List<RptParamValue> source, List<RptParamValue> target)
        {
            if (target != null && target.Count > 0)
            {
                foreach (var param in target)
                {
                    if (source.FirstOrDefault(p => p.Name == param.Name) == null)
                    {
                        source.Add(param);
                    }
                }
            }
            return source;
        }

        /// <summary>
        /// For a multi-value parameter, collects every matching value in order and stops at the
        /// first null. For a single value, uses the first match, formatting a DateTime through
        /// GetDateTimeValue. No match gives an empty array. For example, Region entries "N" and "S"
        /// give ["N","S"] for a multi-value Region.
        /// </summary>
        public static string[] GetParameterValues(ParameterValue[] ParamValues, ReportParameter p, ISessionContext context)
        {
            var defaultValue = new string[0];
            var i = 1;
            foreach (var pv in ParamValues)
            {
                if (p.Name != pv.Name) continue;
                if (p.MultiValue)
                {
                    if (pv.Value == null)
                        break;
                    Array.Resize(ref defaultValue, i);
                    defaultValue[i - 1] = pv.Value;
                    i++;
                    continue;
                }

                Array.Resize(ref defaultValue, 1);
                if (p.Type == ParameterTypeEnum.DateTime)
                {
                    defaultValue[0] = GetDateTimeValue(pv.Value, context);
                    break;
                }
                defaultValue[0] = pv.Value;
                break;
            }
            return defaultValue;
        }

        public static string GetDateTimeValue(string value, ISessionContext context)
        {
            // Parses with en-US rules, treating a value without zone information as local. It then
            // shifts the time with ToLocal for the session and formats it with the current
            // culture's short date and time ("g"). Null or unparseable input gives null.
            if (value != null)
            {
                var dt = DateTime.Now;
                var culture = CultureInfo.CreateSpecificCulture("en-US");
                var style = DateTimeStyles.AssumeLocal;
                if (DateTime.TryParse(value, culture, style, out dt))
                {
                    dt = dt.ToLocal(context);
                    return dt.ToString("g");
                }
            }
            return null;
        }

        public static string GetSSRSDateTimeValue(string value, ISessionContext context)
        {
            // Parses with the current culture and writes the ISO 8601 round-trip "o" form without
            // any zone shift. Null or unparseable input gives null.
            if (value != null)
            {
                var dt = DateTime.Now;
                var style = DateTimeStyles.AssumeLocal;
                if (DateTime.TryParse(value, CultureInfo.CurrentCulture, style, out dt))
                {
                    return dt.ToString("o");
                }
            }
            return null;
        }

        public static void UpdateScheduleDST(ISessionContext SessionContext)
        {
            // Filters report records on SubscriptionId, Schedule, Timezone and DST. For each one
            // it loads the full report and rebuilds its subscription schedule, with the connection
            // still open during the loop.
            using (IConnection connection = new Connection(SessionContext))
            {
                var table = new Table("Frs_def_reports");
                var query = new Query(null);
                query.Connection = connection;
                query.AddTable(table);
                query.AddFields("Id", "SubscriptionId", "Schedule", "Timezone", "DST");
                query.AddWhere(r => r.tf["SubscriptionId"] != null);
                query.AddWhere(r => r.tf["Schedule"] != null);
                query.AddWhere(r => r.tf["Timezone"] != null);
                query.AddWhere(r => r.tf["DST"] != null);
                foreach (var record in query)
                {
                    updateScheduleInfo(GetReport((string)record.tf["Id"], SessionContext), SessionContext);
                }
            }
        }

        public static void updateScheduleInfo(ReportItem report, ISessionContext SessionContext)
        {
            // Reports without a schedule, schedule ID or time zone have nothing to shift and are
            // skipped.
            if ((string.IsNullOrEmpty(report.Schedule) || string.IsNullOrEmpty(report.ScheduleId) || string.IsNullOrEmpty(report.Timezone)))
            {
                return;
            }
            var tz = DateTimeConversions.GetTimeZoneInfo(report.Timezone);
            TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.Local, tz);

            ExtensionSettings OldExtSettings;
            string oldDescription;
            string oldEventType;
            string oldMatchdata;
            string oldErrorMessage;
            ParameterValue[] OldRptParamvalues;
            ActiveState active;
            // The live subscription supplies the current schedule text, delivery settings and
            // parameters. Only the schedule is recomputed for the time zone and DST state;
            // UpdateMatchData may also change dstShift through the ref argument. Everything else
            // is written back unchanged.
            GetSubscription(report.ScheduleId.Trim(), out OldExtSettings, out oldDescription, out oldEventType,
                            out oldMatchdata, out OldRptParamvalues, out active, out oldErrorMessage, report.Id, null, SessionContext);
            var dstShift = report.DSTShift;
            var ParamInfo = RptScheduleValue.UpdateMatchData(oldMatchdata, SessionContext, report.Timezone, report.DST, report.ServerDST, ref dstShift);
            ParamInfo.Timezone = report.Timezone;
            ParamInfo.ScheduleId = report.ScheduleId;
            UpdateDSTSubscription(report, OldRptParamvalues, ParamInfo, OldExtSettings, SessionContext, dstShift);
        }

        public static RptSchedule GetSubscriptionInfo(string Name, string Id, ISessionContext SessionContext)
        {
            // Builds the data for the schedule screen. Without a subscription, parameters come
            // from the report's stored values. With one, the subscription's own parameter values
            // become the defaults, and its delivery and schedule settings are converted for
            // display in the report's time zone.
            var report = GetReport(Id, SessionContext);
            var subscription = new RptSchedule();
            ReportParameter[] returnReportParameters = null;
            if (string.IsNullOrEmpty(report.ScheduleId))
            {
                returnReportParameters = GetReportParameterInfo(Name, Id, null, SessionContext,true);
            }
            if (!string.IsNullOrEmpty(report.ScheduleId))
            {
                ExtensionSettings ExtSettings;
                string Description;
                string EventType;
                string Matchdata;
                string errorMessage;
                ParameterValue[] RptParamvalues;
                ActiveState active;
                GetSubscription(report.ScheduleId.Trim(), out ExtSettings, out Description, out EventType, out Matchdata, out RptParamvalues, out active, out errorMessage, Id, subscription, SessionContext);
                // Id is passed as null so the subscription's values, not the report's stored ones,
                // set the defaults.
                returnReportParameters = GetReportParameterInfo(Name, null, RptParamvalues, SessionContext,true);
                subscription.RptExtSettings = DistributionSettings.GetDistributionSettings(ExtSettings);
                subscription.RptScheduleValue = RptScheduleValue.ConvertMatchData(Matchdata, SessionContext, report.Timezone, report.DST, report.ServerDST, report.DSTShift);
                subscription.RptScheduleValue.Timezone = report.Timezone;
                subscription.RptScheduleValue.ScheduleId = report.ScheduleId;
            }

            subscription.ExternalRptparameter = returnReportParameters;

            return subscription;
        }

        private static void GetSubscription(string SubscriptionId, out ExtensionSettings ExtSettings, out string Description, out string EventType, out string Matchdata, out ParameterValue[] RptParamvalues, out ActiveState active, out string Status, string Id, RptSchedule subscription, ISessionContext SessionContext)
        {
            // Delegates to the SOAP overload with a trimmed ID.
            GetSubscription(SubscriptionId.Trim(), out ExtSettings, out Description, out EventType,
                            out Matchdata, out RptParamvalues, out active, out Status, SessionContext);
        }

        /// <summary>
        /// Flattens values into the server's name/value list. Each entry of a multi-value list
        /// becomes its own item with the same name; a single value, or a multi-value with null
        /// Values, becomes one item. "$(" entries are evaluated first. For example, Region
        /// ["N","$(x)"] and Year "2" give Region=N, Region=&lt;evaluated&gt;, Year=2.
        /// </summary>
        public static ParameterValue[] CreateReportParameters(RptParamValues Params, ISessionContext SessionContext)
        {
            var paramValues = new ParameterValue[0];
            var i = 1;
            var ParamCount = Params.ParamValues.Count;
            if (ParamCount > 0)
            {
                foreach (var p in Params.ParamValues)
                {
                    if (p.IsMultivalue && p.Values != null)
                    {
                        for (var j = 0; j < p.Values.Count; j++)
                        {
                            var paramValue = new ParameterValue();
                            paramValue.Name = p.Name;
                            paramValue.Value = IsInternalParam(p.Values[j]) ? EvalInternalParam(p.Values[j], SessionContext) : p.Values[j];
                            Array.Resize(ref paramValues, i);
                            paramValues[i - 1] = paramValue;
                            i++;
                        }

                    }
                    else
                    {
                        var paramValue = new ParameterValue();
                        paramValue.Name = p.Name;
                        paramValue.Value = IsInternalParam(p.Value) ? EvalInternalParam(p.Value, SessionContext) : p.Value;
                        Array.Resize(ref paramValues, i);
                        paramValues[i - 1] = paramValue;
                        i++;
                    }
                }
            }
            return paramValues;
        }

        public static string UpdateSubscription(ReportItem report, RptParamValues Params, RptScheduleValue Schedule, DistributionSettings DistSettings, ISessionContext SessionContext)
        {
            string errorMessage = string.Empty;
            var name = report.Name;
            // With an existing ID and no recurrence, the subscription is deleted on the server and
            // in the record. With neither an ID nor a recurrence nothing is done. Otherwise a
            // subscription is created when there is no ID and updated when there is one.
            if (!string.IsNullOrEmpty(Schedule.ScheduleId) && Schedule.Recurrence == ScheduleRecurrence.None)
            {
                DeleteSubscription(report.Id, Schedule.ScheduleId.Trim(), SessionContext);
                return String.Empty;
            }
            if (string.IsNullOrEmpty(Schedule.ScheduleId) && Schedule.Recurrence == ScheduleRecurrence.None)
                return String.Empty;

            var subscriptionId = string.Empty;
            var ReportName = HeatReportHelper.GetReportFolder(SessionContext) + '/' + name;
            var Description = report.DisplayName;
            // TimedSubscription makes the report server fire the subscription on the schedule in
            // the match data.
            var EventType = "TimedSubscription";
            var Matchdata = Schedule.GetMatchData(Schedule, SessionContext);
            var RptParamvalues = CreateReportParameters(Params, SessionContext);
            var GetExtSettings = DistributionSettings.GetExtensionSettings(DistSettings, report.Id, name, SessionContext.ApplicationID());
            if (string.IsNullOrEmpty(Schedule.ScheduleId))
            {
                // A create failure does not throw: the ID stays empty, the record is not updated
                // and the server message is returned. An update failure throws
                // UserInterfaceException after the old settings are restored.
                subscriptionId = CreateSubscription(ReportName, GetExtSettings, Description, EventType, Matchdata, RptParamvalues, SessionContext, out errorMessage);
            }
            else
            {
                UpdateSubscription(Schedule.ScheduleId, ReportName, GetExtSettings, Description, EventType, Matchdata, RptParamvalues, SessionContext);
                subscriptionId = Schedule.ScheduleId;
            }

            // Saves the schedule text, delivery settings, time zone and the start time parsed from
            // the match data into the report record.
            if (!string.IsNullOrEmpty(subscriptionId))
            {
                var matchData = RptScheduleValue.ConvertMatchData(Matchdata);
                UpdateSubscription(report.Id, subscriptionId.Trim(), Matchdata, GetExtSettings, SessionContext, Schedule.Timezone, null, matchData.StartDateTime);

            }

            return errorMessage;
        }

        /// <summary>
        /// Rewrites an existing subscription with a DST-adjusted schedule, keeping the given
        /// delivery settings and parameters. The same delete and no-op guard applies, but there is
        /// no create path, so Schedule.ScheduleId must be set when a recurrence is given. The
        /// record gets the new schedule, the shift and the current time, and the result is always
        /// an empty string.
        /// </summary>
        public static string UpdateDSTSubscription(ReportItem report, ParameterValue[] RptParamvalues, RptScheduleValue Schedule, ExtensionSettings ExtSettings, ISessionContext SessionContext, int? dstShift)
        {
            string errorMessage = string.Empty;
            var name = report.Name;
            if (!string.IsNullOrEmpty(Schedule.ScheduleId) && Schedule.Recurrence == ScheduleRecurrence.None)
            {
                DeleteSubscription(report.Id, Schedule.ScheduleId.Trim(), SessionContext);
                return String.Empty;
            }
            if (string.IsNullOrEmpty(Schedule.ScheduleId) && Schedule.Recurrence == ScheduleRecurrence.None)
                return String.Empty;

            var subscriptionId = string.Empty;
            var ReportName = HeatReportHelper.GetReportFolder(SessionContext) + '/' + name;
            var Description = report.DisplayName;
            var EventType = "TimedSubscription";
            var Matchdata = string.Empty;
            Matchdata = Schedule.GetDSTMatchData(Schedule, SessionContext);
            UpdateSubscription(Schedule.ScheduleId, ReportName, ExtSettings, Description, EventType, Matchdata, RptParamvalues, SessionContext);
            subscriptionId = Schedule.ScheduleId;
            if (!String.IsNullOrEmpty(subscriptionId))
            {
                UpdateSubscription(report.Id, subscriptionId.Trim(), Matchdata, ExtSettings, SessionContext, report.Timezone, dstShift, DateTime.Now);

            }
            return errorMessage;
        }

        public static void DeleteSubscription(string Id, string SubscriptionId, ISessionContext SessionContext)
        {
            // The server subscription goes first; a not-found fault is tolerated. Any other fault
            // throws before the record's subscription fields are cleared.
            DeleteSubscriptionFromSSRS(SubscriptionId, SessionContext);
            UpdateSubscription(Id, SubscriptionId, null, null, SessionContext, null, null, DateTime.Now);

        }


        /// <summary>
        /// Member values are the server's major version numbers, so the first part of a version
        /// string maps straight to a member. Enum.TryParse accepts any numeric text, so an unlisted
        /// major such as 16 gives value 16 rather than a named member.
        /// </summary>
        public enum ReportServerVersion { None = 0, SSRS2014 = 12, SSRS2016 = 13, SSRS2017 = 14, SSRS2019 = 15 }

        public static ReportServerVersion GetReportServerVersion(ISessionContext SessionContext)
        {
            var version = ReportServerVersion.None;
            try
            {
                var rService = GetSSRSProxy(SessionContext);
                if (rService != null)
                {
                    // With no server info header yet, an empty header is attached and a cheap
                    // ListEvents call is made, and the version is then read from the header.
                    if (rService.ServerInfoHeaderValue == null)
                    {
                        _logger.LogInfo(SubSystemID.S21035, LoggingContext.FromSessionContext(SessionContext), "SSRS WindowsAuth Enabled.");
                        rService.ServerInfoHeaderValue = new ServerInfoHeader();
                        rService.ListEvents();
                    }

                    var reportServerVersion = rService.ServerInfoHeaderValue.ReportServerVersion;
                    _logger.LogInfo(SubSystemID.S21035, LoggingContext.FromSessionContext(SessionContext), "Installed Reporting service version: " + reportServerVersion);

                    // Extract the version number from a pattern like "Microsoft SQL Server Reporting Services Version 14.0.0.150" using Regex
                    var versionNumber = Regex.Replace(reportServerVersion, "[^0-9.]", "");

                    if (!string.IsNullOrEmpty(versionNumber))
                    {
                        var versionParts = versionNumber.Split('.');
                        if (versionParts.Any())
                        {
                            Enum.TryParse(versionParts[0], out version);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure is logged and None is returned; nothing is thrown.
                _logger.LogError(SubSystemID.S21035, LoggingContext.FromSessionContext(SessionContext), e, null, null);
            }
            return version;
        }

        /// <summary>
        /// Lists the roles the current role may publish reports to in a module, each as a string
        /// array. An "all" entry in the role's publish rights gives every role except
        /// "(Universal)". Otherwise only roles whose right is Write are kept, matched by name, and
        /// names with no role are dropped. No publish rights or no entry for the module gives an
        /// empty list.
        /// </summary>
        internal static List<string[]> GetReportScope(string moduleName, ISessionContext SessionContext)
        {
            var allScopes = new List<string[]>();

            var roleName = SessionContext.CurrentRole();

            using (IConnection connection = new Connection(SessionContext))
            {
                var allRoles = Authorization.GetAllRoleNames(SessionContext, "");
                var policy = ObjectPermissionsHelper.GetRolePermissionData(roleName, SessionContext);
                IModuleRightsMetaData ReportPublishRights = new ModuleRightsMetaData();
                var readRoles = new List<NameDisplayPair>();
                if (policy.policy.PublishRights != null)
                    if (policy.policy.PublishRights.TryGetValue(moduleName, out ReportPublishRights))
                        if (ReportPublishRights.ItemRights.ContainsKey("all"))
                        {
                            foreach (var role in allRoles)
                            {
                                if (role.Name != "(Universal)") 
                                { allScopes.Add(role.toStringArray()); }   
                            }
                            return allScopes;
                        }
                        else
                        {
                            // Item right keys are role names, compared to role.Name from the full
                            // role list.
                            readRoles.AddRange(ReportPublishRights.ItemRights.Keys.Where(roleId => ReportPublishRights.ItemRights[roleId].Equals(SecurityRight.Write)).Select(roleId => allRoles.Find(s => s.Name == roleId)).Where(role => role != null));
                        }
                allScopes.AddRange(readRoles.Select(scope => scope.toStringArray()));
                return allScopes;
            }
        }

        public static string SterizeDomain(string reportServerName)
        {
            // Drops the first ':' and everything after it, so "rs01:8080" becomes "rs01". A name
            // without a colon is returned as it is, and null input throws.
            if (reportServerName.IndexOf(":") == -1)
                return reportServerName;
            return (reportServerName.Remove(reportServerName.IndexOf(":")));
        }

        private sealed class any
        {
            public string Universal;
            public string RoleStr;
        }
    }
}
