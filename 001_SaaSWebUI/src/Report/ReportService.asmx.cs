/*
 * Exposes report management to browser script as web methods, and supplies the plumbing that
 * connects this application to the report server. Each ReportService method hands the caller's
 * SessionContext to ReportHelper. Several of them turn exceptions into an ErrorResult with Code
 * -1, while SaveReport and DeleteReport first check report-admin rights and let failures
 * propagate. ReportServerProxy builds the reportservice2005.asmx URL from helper-supplied
 * protocol, machine, port and directory, and two of its constructors log on. Every request it
 * sends then carries the captured RSAuthenticationHeader cookie plus session cookies.
 * ReportServerConnection gives the ReportViewer control the server URL, credentials, timeout and
 * the same session cookies, all read through HttpContext.Current.
 */
using Microsoft.Reporting.WebForms;
using ServiceManager.Logging;
using ServiceManager.AppServer.Contract.AppServerThreadChannel;
using ServiceManager.Cache;
using ServiceManager.CentralConfig.Contract.Models.ConfigurationStorage.ConfigurationContext;
using ServiceManager.Data.DataTypes;
using ServiceManager.DataLayer;
using DataLayer;
using ServiceManager.GridData;
using HEAT.ServiceHelpers.JsonReadWrite;
using ServiceManager.SSRS.RptProvisioning.ReportServices;
using ServiceManager.MetaDataDefinition.Revisions.R1;
using MetaDataDefinition;
using ServiceManager.Platform.Shared.MetaDataDefinition;
using ServiceManager.Reporting.Data.Contract;
using ServiceManager.Reporting.Data.Entity;
using ServiceManager.ScriptBuilder;
using ServiceManager.StandardizedMetadata;
using SaaS.WebUI.Context;
using SaaS.WebUI.Dashboard;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Services;
using HEAT.Form;
using HEAT.ServiceHelpers;
using HEAT.ServiceHelpers.Report;
using HEAT.ServiceHelpers.Security;
using ServiceManager.Licensing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Net;
using System.Security.Principal;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using ServiceManager.HttpContextCore.AspNetContext;
using ReportParameter = ServiceManager.SSRS.RptProvisioning.ReportServices.ReportParameter;

namespace SaaS.WebUI.Report
{
    /// <summary>
    /// ScriptService lets browser script call the WebMethods below as JSON endpoints. Each method
    /// reads the caller's SessionContext from the AdminUiWebService base class rather than from any
    /// state held here.
    /// </summary>
    [System.Web.Script.Services.ScriptService]
    public class ReportService: AdminUiWebService
    {
        public ReportService() { }
        /// <summary>
        /// Forwards an ASP.NET Core HttpContext to the base class. The parameterless constructor
        /// leaves context handling to the base defaults.
        /// </summary>
        public ReportService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }


		/// <summary>
		/// Throws SaaSException unless ReportHelper reports the session as a report admin.
		/// SaveReport and DeleteReport call it before touching any data, so a denied caller gets an
		/// exception and nothing is written.
		/// </summary>
		private void ReportAdminAssert()
		{
            if (!ReportHelper.IsReportAdmin(SessionContext))
                throw new SaaSException(
                    "Access is denied.  You need to log in the Report Manager/Admin role to edit a Report");
		}


		[WebMethod(EnableSession=false)]
		public ReportList GetReportList()
		{
		    // Has no try/catch, so a failure in the helper reaches the web service layer as an
		    // exception rather than as an ErrorResult.
		    return ReportHelper.GetReportList(SessionContext);
		}

        [WebMethod(EnableSession = false)]
        public GenericResult GetReportInfo(String Id, string Name)
        {
            try
            {
                // Data is positional: index 0 is the subscription schedule and index 1 the
                // localized default parameter values, so callers must read them in that order.
                RptSchedule Rs = ReportHelper.GetSubscriptionInfo(Name,Id,SessionContext);
                string localizedParamDefValue = ReportHelper.GetlocalizedDefaultParamvalues(Id, SessionContext);
                return new GenericResult
                           {
                               Code = 0,
                               Data = new object[] { Rs, localizedParamDefValue}
                           };
            }
            catch (Exception ex)
            {
                // Error shape shared by the guarded methods: Code -1 and the exception message.
                // Data holds the stack trace only when Context exists and debugging is enabled;
                // otherwise it is an empty array.
                return new ErrorResult {
                                           Code = -1, 
                                           Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[]{},
                                           ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(Description = "Return list of reports")]
        public GenericResult GetReportsForDB(string RptList)
        {
            // Unlike the methods around it, this call is not wrapped in try/catch, so helper
            // exceptions propagate.
            CommandList cmdList = ReportHelper.GetReportsForDB(RptList, SessionContext);
            return new GenericResult
                       {
                           Code = 0,
                           Data = new object[] { cmdList }
                       };
        }
        [WebMethod(EnableSession = false)]
        public GenericResult SaveReport(RptSchedule RptSch)
        {
            // Admin check comes first so an unauthorised caller fails before any save or
            // subscription change.
            ReportAdminAssert();
            ReportItem report = RptSch.RptItem;
            // Stores a change-log transaction id in the session context ahead of the save,
            // subscription update and schedule update that follow.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // The id returned by the save is written back onto the report item. UpdateSubscription
            // below and the echoed RptSch therefore carry the stored id, including for a report
            // that had none before.
            report.Id = ReportHelper.SaveReport(report, RptSch.RptparamValues, SessionContext);
            // The subscription is touched only when the client sent a schedule value; with a null
            // schedule, only the report itself is saved.
            if (RptSch.RptScheduleValue != null)
            {
                string subscriptionError = ReportHelper.UpdateSubscription(report, RptSch.RptparamValues,
                                                                        RptSch.RptScheduleValue, RptSch.RptExtSettings,
                                                                         SessionContext);
                // A subscription failure does not fail the call: the error text rides back inside
                // RptSch while Code stays 0, so the client must inspect SubscriptionError.
                if (!string.IsNullOrEmpty(subscriptionError))
                {
                    RptSch.SubscriptionError = subscriptionError;
                }
            }

            // Runs after every save, whether or not a schedule was supplied.
            ReportHelper.UpdateScheduleDST(SessionContext);

            // Returns the same RptSch the client sent, now holding the saved report id and any
            // subscription error.
            return new GenericResult
                       {
                           Code = 0,
                           Data = new object[] {RptSch }
                       };
        }

        // QA Report 
        [WebMethod(EnableSession = false)]
        public GenericResult GetQAParameters(string Name)
        {
            try
            {
                var qareportlist = ReportHelper.GetQAParameters(Name, SessionContext);
                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { qareportlist }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }

        // PA and QA Report
        [WebMethod(EnableSession = false)]
        public GenericResult GetReports(string Mode)
        {
            try
            {
                // Always asks the helper for ReportType.Run reports and returns that list as
                // Data[0].
                var qareportlist = ReportHelper.GetReports(ReportType.Run, SessionContext);
                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { qareportlist }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }
        [WebMethod(EnableSession = false)]
        public GenericResult GetReportTemplateList()
        {
            // The template-admin check sits outside any try block, so a denied caller receives an
            // exception rather than an ErrorResult.
            ReportHelper.ReportTemplateAdminAssert(SessionContext);
            return new GenericResult
            {
                Code = 0,
                Data = new object[] { ReportHelper.GetReportTemplates(SessionContext) }
            };
        }

        [WebMethod(EnableSession = false)]
        public GenericResult DeleteReportTemplate(string reportId, string reportName)
        {
            // Authorisation is checked before the try, so access denial propagates while deletion
            // failures become an ErrorResult.
            ReportHelper.ReportTemplateAdminAssert(SessionContext);

            try
            {
                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { ReportHelper.DeleteReportTemplate(reportId, reportName, SessionContext) }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(EnableSession = false)]
        public GenericResult DeleteReport(string id)
        {
            // Same guard and change-log transaction setup as SaveReport, then the delete. An empty
            // Data array signals success.
            ReportAdminAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            ReportHelper.DeleteReport(id, SessionContext);
            return new GenericResult
            {
                Code = 0,
                Data = new object[] { }
            };
        }

        [WebMethod(EnableSession = false)]
        public GenericResult GetReportParameterInfo(String Name, String Id, bool IncludeHiddenParams)
        {
            try
            {
                // Passes null for client values, so the helper returns parameter definitions
                // without any supplied selections. IncludeHiddenParams is forwarded unchanged.
                ReportParameter[] parameters = ReportHelper.GetReportParameterInfo(Name, Id, null, SessionContext, IncludeHiddenParams);
                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { parameters }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(EnableSession = false)]
        public GenericResult GetCascadeParameterInfo(String Name, String Id, bool IncludeHiddenParams,RptParamValues param)
        {
            try
            {
                ReportParameter[] parameters = null;
                // Uses the helper overload that also takes the caller's current RptParamValues,
                // passing them alongside a null third argument.
                parameters = ReportHelper.GetReportParameterInfo(Name, Id, null,param, SessionContext, IncludeHiddenParams);

                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { parameters }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }
        [WebMethod(EnableSession = false)]
        public GenericResult GetPreviewReportParameterInfo(String Name, String Id, RptParamValues ClientValues)
        {
            try
            {
                // Passes the client's values as the third argument and uses the overload without
                // IncludeHiddenParams.
                ReportParameter[] parameters = ReportHelper.GetReportParameterInfo(Name, Id, ClientValues, SessionContext);

                return new GenericResult
                {
                    Code = 0,
                    Data = new object[] { parameters }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult
                {
                    Code = -1,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }
        [WebMethod(EnableSession = false)]
        public List<string[]> GetReportScope()
        {
            // The scope key is fixed to "Publish.Report"; callers cannot choose another.
            return ReportHelper.GetReportScope("Publish.Report", SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public bool ReportViewerSessionAssert()
        {
            // Returns true whenever the call completes; the method itself performs no check.
            return true;
        }
    }

    /// <summary>
    /// SOAP proxy to the report server's management endpoint. It adds a logon cookie and session
    /// cookies to every outgoing request and captures the auth cookie from responses.
    /// </summary>
    public class ReportServerProxy : SSRSProxy
    {
        /// <summary>
        /// Set only by the constructors that receive an HttpContext, and read only when
        /// HttpContext.Current is null.
        /// </summary>
        private HttpContext context;

        //variables to make the IPCM publish coexist with IR/IC/IK
        private ISessionContext _ipcmPublishSessionContext;

        /// <summary>
        /// Current HttpContext
        /// </summary>
        public HttpContext Context
        {
            get
            {
                // HttpContext.Current wins whenever one exists; the stored context is the fallback
                // when the proxy runs without a current request.
                if (HttpContext.Current != null)
                    return HttpContext.Current;
                return context;
            }
        }

        /// <summary>
        /// GetSessionContext
        /// </summary>
        public ISessionContext SessionContext
        {
            get {
                // Casts whatever is stored under ContextConst.SessionContext in the Items of the
                // context chosen by Context.
                return (ISessionContext)Context.Items[ContextConst.SessionContext]; }
        }

        //another get and set different context for the publish count of IPCM
        public ISessionContext IPCMPublishSessionContext
        {
            // Fallback session used wherever SessionContext.SessionId() is empty. It then supplies
            // the report server machine, the session key for cookies, and the choice of logon
            // name.
            get { return _ipcmPublishSessionContext; }
            set { _ipcmPublishSessionContext = value; }
        }

        /// <summary>
        /// The context field stays null here, so every lookup in this constructor goes through
        /// HttpContext.Current.
        /// </summary>
        public ReportServerProxy()
        {
            try
            {
                string ReportServerPort;
                string Protocol;
                string ReportServerDir;
                // Gathers protocol, optional port and directory from ReportHelper. The machine
                // name comes separately from the session.
                GetReportServerParams(out ReportServerPort, out Protocol, out ReportServerDir);

                if (string.IsNullOrEmpty(ReportServerPort))
                {
                    Url = (Protocol + "://" + ReportHelper.GetReportServerMachine(Context.Items[ContextConst.SessionContext] as ISessionContext) + "/" + ReportServerDir + "/reportservice2005.asmx");
                }
                else
                {
                    Url =
                        (Protocol + "://" + ReportHelper.GetReportServerMachine(Context.Items[ContextConst.SessionContext] as ISessionContext) + ":" + ReportServerPort + "/" + ReportServerDir +
                         "/reportservice2005.asmx");
                }
                // LogonUser travels through GetWebRequest and GetWebResponse below, where the
                // returned auth cookie is captured into AuthCookie for later calls.
                LogonUser(this.UserName, this.Password, "");
            }
            catch (Exception ex)
            {
                // Any failure, in URL building or logon, is logged with the original exception and
                // replaced by a generic UserInterfaceException, so callers never see the
                // underlying cause.
                new LogAccess().LogError(SubSystemID.SAAS113, new LoggingContext(), ex, "Error in communicating Report server and Appserver", null);
                throw new UserInterfaceException(S._E("Application failed to contact Report Server.Please contact Administrator"));
            }
        }
        /// <summary>
        /// Appended to UserName when the proxy logs on without a session id, as in the third
        /// constructor.
        /// </summary>
        private string UserStringValue = "ITSM";
        /// <summary>
        /// Name of the cookie that carries the session key to the report server.
        /// </summary>
        private string AppCookieName = "AppCookie";

        /// <summary>
        /// Builds the same URL as the parameterless constructor but, unlike the other two
        /// constructors, does not call LogonUser.
        /// </summary>
        public ReportServerProxy(HttpContext ctx)
        {
            try
            {
                // Stored before anything else so that Context can fall back to it when
                // HttpContext.Current is null during the URL building below.
                context = ctx;
                string ReportServerPort;
                string Protocol;
                string ReportServerDir;
                GetReportServerParams(out ReportServerPort, out Protocol, out ReportServerDir);

                if (string.IsNullOrEmpty(ReportServerPort))
                {
                    Url = (Protocol + "://" + ReportHelper.GetReportServerMachine(Context.Items[ContextConst.SessionContext] as ISessionContext) + "/" + ReportServerDir + "/reportservice2005.asmx");
                }
                else
                {
                    Url =
                        (Protocol + "://" + ReportHelper.GetReportServerMachine(Context.Items[ContextConst.SessionContext] as ISessionContext) + ":" + ReportServerPort + "/" + ReportServerDir +
                         "/reportservice2005.asmx");
                }
            }
            catch (Exception ex)
            {
                new LogAccess().LogError(SubSystemID.SAAS113, new LoggingContext(), ex, "Error in communicating Report server and Appserver", null);
                throw new UserInterfaceException(S._E("Application failed to contact Report Server.Please contact Administrator"));
            }
        }

        /// <summary>
        /// Variant for a caller that supplies its own session. When the request's SessionContext
        /// has an empty session id, the supplied session is used instead.
        /// </summary>
        public ReportServerProxy(HttpContext ctx, ISessionContext session)
        {
            try
            {
                context = ctx;
                // Must be set before the SessionId checks below, which may route the machine
                // lookup through IPCMPublishSessionContext.
                _ipcmPublishSessionContext = session;
                string ReportServerPort;
                string Protocol;
                string ReportServerDir;
                GetReportServerParams(out ReportServerPort, out Protocol, out ReportServerDir);

                if (string.IsNullOrEmpty(ReportServerPort))
                {
                    // With no port configured, the machine name comes from the supplied session
                    // when the request session has no id, and from the request's session
                    // otherwise.
                    if (string.IsNullOrEmpty(SessionContext.SessionId()))
                    {
                        Url = (Protocol + "://" + ReportHelper.GetReportServerMachine(IPCMPublishSessionContext) + "/" + ReportServerDir + "/reportservice2005.asmx");
                    }
                    else
                    {
                        Url = (Protocol + "://" + ReportHelper.GetReportServerMachine(Context.Items[ContextConst.SessionContext] as ISessionContext) + "/" + ReportServerDir + "/reportservice2005.asmx");
                    }
                }
                else
                {
                    // Same session choice as above, made inline for the URL that includes a port.
                    Url =
                        (Protocol + "://" + ReportHelper.GetReportServerMachine(string.IsNullOrEmpty(SessionContext.SessionId()) ? IPCMPublishSessionContext : Context.Items[ContextConst.SessionContext] as ISessionContext) + ":" + ReportServerPort + "/" + ReportServerDir +
                         "/reportservice2005.asmx");
                }

                // Without a request session id, the logon name becomes "ReportAdmin#" plus the
                // tenant id plus UserStringValue; with one, it is the plain UserName.
                if(string.IsNullOrEmpty(SessionContext.SessionId()))
                {
                    LogonUser(UserName + UserStringValue, Password, "");
                }
                else
                {
                    LogonUser(this.UserName, this.Password, "");
                }
            }
            catch (Exception ex)
            {
                new LogAccess().LogError(SubSystemID.SAAS113, new LoggingContext(), ex, "Error in communicating Report server and Appserver", null);
                throw new UserInterfaceException(S._E("Application failed to contact Report Server.Please contact Administrator"));
            }
        }

        /// <summary>
        /// Shared by all three constructors so each reads the same three ReportHelper settings.
        /// </summary>
        private void GetReportServerParams(out string reportServerPort, out string protocol, out string reportServerDir)
        {
            reportServerPort = ReportHelper.GetReportServerPort();
            protocol = ReportHelper.GetProtocol();
            reportServerDir = ReportHelper.GetReportServerDir();
        }
        /// <summary>
        /// For LogonUser - set the cookie to Forms Authentication ticket and get
        /// the authentication cookie from RSAuthenticationHeader response header.
        /// This is tied to how IReportServerConnection.GetFormsCredentials
        /// should be implemented.  Other functions assume that the
        /// cookie has been set correctly.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            var hostname = string.Empty;
            var httpContext = ContextConverter.Convert(Context);
            // A fresh CookieContainer is created per request, so the cookies attached below are
            // rebuilt on every call rather than accumulated.
            System.Net.HttpWebRequest webRequest = (System.Net.HttpWebRequest)HttpWebRequest.Create(uri);
            CookieContainer cookies = new CookieContainer();
            webRequest.CookieContainer = cookies;
            System.Net.Cookie authCookie = this.AuthCookie;

            // Once a logon has stored AuthCookie, each request sends the cookie and names it in
            // the RSAuthenticationHeader header.
            if (authCookie != null)
            {
                webRequest.Headers.Add("RSAuthenticationHeader", authCookie.Name);
                webRequest.CookieContainer.Add(authCookie);
            }

            // httpRequest is taken from HttpContext.Current when present, otherwise from the
            // stored context, and supplies the Accept-Language header forwarded at the end.
            HttpRequest httpRequest = null;
            string webAppRoot = UrlResolver.ResolveUrl(httpContext.Request, "~/");
            if (HttpContext.Current == null)
            {
                httpRequest = this.context.Request;
                webAppRoot = UrlResolver.ResolveServerUrl(httpContext.Request, webAppRoot, 0);
            }
            else
            {
                httpRequest = HttpContext.Current.Request;
                webAppRoot = UrlResolver.ResolveServerUrl(httpContext.Request, webAppRoot);
            }

            // Reuses the incoming request's sid cookie when present. Otherwise it creates one from
            // the session key of whichever session has an id, the request session taking
            // precedence.
            var heatSidCookie = SecurityHelper.GetSidCookie(httpContext);
            if (heatSidCookie == null)
            {
                if (string.IsNullOrEmpty(SessionContext.SessionId()))
                {
                    heatSidCookie = CookieController.CreateCookie(ContextConst.SidCookie, IPCMPublishSessionContext.SessionKey());
                }
                else
                {
                    heatSidCookie = CookieController.CreateCookie(ContextConst.SidCookie, SessionContext.SessionKey());
                }
            }

            // The cookie domain is the report server machine, passed through SterizeDomain, so
            // that the container sends these cookies to that host.
            if (string.IsNullOrEmpty(SessionContext.SessionId()))
            {
                hostname = ReportHelper.GetReportServerMachine(IPCMPublishSessionContext);
            }
            else
            {
                hostname = ReportHelper.GetReportServerMachine(SessionContext);
            }
            hostname = ReportHelper.SterizeDomain(hostname);

            // Copies the sid cookie's name, value and path but replaces its domain with the report
            // server host.
            webRequest.CookieContainer.Add(new System.Net.Cookie(heatSidCookie.Name, heatSidCookie.Value, heatSidCookie.Path, hostname));

            // AppCookie carries the session key, using the sid cookie's path and the same host,
            // from the fallback session when the request session has no id.
            if (string.IsNullOrEmpty(SessionContext.SessionId()))
            {
                webRequest.CookieContainer.Add(new System.Net.Cookie(AppCookieName, IPCMPublishSessionContext.SessionKey(), heatSidCookie.Path, hostname));
            }
            else
            {
                webRequest.CookieContainer.Add(new System.Net.Cookie(AppCookieName, SessionContext.SessionKey(), heatSidCookie.Path, hostname));
            }

            // A timeout of -1 means the request waits indefinitely for the report server.
            webRequest.Timeout = -1;
            // Forwards the browser's Accept-Language so the report server receives the caller's
            // language preference.
            webRequest.Headers.Add("Accept-Language", httpRequest.Headers["Accept-Language"]);
            return webRequest;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse responseAfterGetRequest = base.GetWebResponse(request);

            // When a response names an auth cookie in RSAuthenticationHeader, that cookie is
            // stored for GetWebRequest to send. Responses without the header leave AuthCookie
            // unchanged.
            string authCookieName = responseAfterGetRequest.Headers["RSAuthenticationHeader"];
            if (authCookieName != null)
            {
                System.Net.Cookie authCookie = ((System.Net.HttpWebResponse)responseAfterGetRequest).Cookies[authCookieName];

                if (authCookie == null)
                {
                    // The header named a cookie that the response did not carry, so the logon
                    // cannot be completed.
                    throw new UserInterfaceException(S._E("Authorization ticket not received by LogonUser"));
                }
                this.AuthCookie = authCookie;
            }
            return responseAfterGetRequest;
        }

        /// <summary>
        /// Built from the request session's application id: a tenant id of "T1" gives
        /// "ReportAdmin#T1".
        /// </summary>
        public string UserName
        {
            get
            {
                string tenantId = ReportHelper.GetTenantId(SessionContext.ApplicationID());
                return @"ReportAdmin#" + tenantId;
            }
        }
        /// <summary>
        /// Always returns an empty string.
        /// </summary>
        public string Password
        {
            get
            {
                return string.Empty;
            }
        }
    }


    /// <summary>
    /// Implimentation of IReportServerConnection
    /// Which provides the credentials and URLs for the SQL Server Reporting Services Web server.
    /// </summary>
    public sealed class ReportServerConnection : IReportServerConnection2
    {
        #region Public properties

        /// <summary>
        /// Current HttpContext
        /// </summary>
        public HttpContext Context
        {
            // Reads only HttpContext.Current, with no stored fallback, so this class works only
            // while a request is in progress.
            get { return HttpContext.Current; }
        }

        /// <summary>
        /// GeSessionCcontext
        /// </summary>
        public ISessionContext SessionContext
        {
            get 
            {
                return (ISessionContext)Context.Items[ContextConst.SessionContext];
            }
        }

        public WindowsIdentity ImpersonationUser
        {
            get
            {
                // Use default identity.
                return null;
            }
        }
        /// <summary>
        /// Getter for Network credentials
        /// </summary>
        public ICredentials NetworkCredentials
        {
            get
            {
                // With Windows authentication enabled, the process's default credentials are used;
                // otherwise a NetworkCredential with empty user, password and domain is returned.
                if (ReportHelper.ISWINDOWSAUTHENABLED)
                {
                    return System.Net.CredentialCache.DefaultCredentials;
                }
                else
                {
                    ICredentials NetworkCredentials = new NetworkCredential("", "", "");
                    return NetworkCredentials;
                }
            }
        }

        /// <summary>
        /// Set the authorization credential and return the useavlidentication value 
        /// </summary>
        public bool GetFormsCredentials(out System.Net.Cookie authCookie, out string userName, out string password, out string authority)
        {

            // The user name is the login id plus "#" plus the tenant id, for example "user1#T1".
            // Cookie, password and authority are all null. The return value is true, meaning forms
            // credentials apply, only when Windows authentication is off.
            userName = (this.SessionContext.LoginID() + "#" + ReportHelper.GetTenantId(this.SessionContext.ApplicationID()));
            authority = null;
            password = null;
            authCookie = null;
            return !ReportHelper.ISWINDOWSAUTHENABLED;
        }

        /// <summary>
        /// Getter for Reporting Server URL
        /// </summary>
        public Uri ReportServerUrl
        {
            get
            {
                string ReportServerPort = ReportHelper.GetReportServerPort();

                if (string.IsNullOrEmpty(ReportServerPort))
                {
                    // Same host and port rule as the proxy's URL, but pointing at the server
                    // directory itself with no asmx path.
                    return new Uri(ReportHelper.GetProtocol() + "://" + ReportHelper.GetReportServerMachine(Context.Items[ContextConst.SessionContext] as ISessionContext) + "/" + ReportHelper.GetReportServerDir());
                }
                else
                {
                    return new Uri(ReportHelper.GetProtocol() + "://" + ReportHelper.GetReportServerMachine(Context.Items[ContextConst.SessionContext] as ISessionContext) + ":" + ReportServerPort + "/" + ReportHelper.GetReportServerDir());
                }
            }
        }

        /// <summary>
        /// Getter for Timeout
        /// </summary>
        public int Timeout
        {
            // 3 × 60 × 1000 = 180000 milliseconds, which is three minutes.
            get { return 3 * 60 * 1000; }
        }


        /// <summary>
        /// Getter for Report server cookies
        /// </summary>
        public IEnumerable<System.Net.Cookie> Cookies
        {
            get
            {
                List<System.Net.Cookie> cookies = new List<System.Net.Cookie>();

                HttpContext currentContext = HttpContext.Current;
                var context = ContextConverter.Convert(currentContext);
                // Starts from the sid cookie on the incoming request, converted to the type this
                // property builds cookies from.
                var httpCookie = ContextConverter.Convert(SecurityHelper.GetSidCookie(context));
                string currentHost = UrlResolver.ResolveUrl(ContextConverter.Convert(HttpContext.Current).Request, "~/");

                currentHost = UrlResolver.ResolveServerUrl(context?.Request, currentHost);
                // With no sid cookie on the request, one is created from the session key so the
                // report server still receives a sid.
                if (httpCookie == null)
                {
                    httpCookie = ContextConverter.Convert(CookieController.CreateCookie(ContextConst.SidCookie, SessionContext.SessionKey()));
                }

                // Both cookies get the report server machine, passed through SterizeDomain, as
                // their domain, matching what ReportServerProxy sends.
                string hostname = ReportHelper.GetReportServerMachine(this.SessionContext);
                hostname = ReportHelper.SterizeDomain(hostname);
                cookies.Add(new System.Net.Cookie(httpCookie.Name, httpCookie.Value, httpCookie.Path, hostname));

                // Uses the literal "AppCookie", the same name the proxy keeps in AppCookieName,
                // carrying the session key.
                cookies.Add(new System.Net.Cookie("AppCookie", SessionContext.SessionKey(), httpCookie.Path, hostname));

                return cookies;
            }
        }

        /// <summary>
        /// Getter for Headers
        /// </summary>
        public IEnumerable<string> Headers
        {
            get
            {
                // Null means no extra headers are added to report server requests.
                return null;
            }
        }

        #endregion
    }
}
