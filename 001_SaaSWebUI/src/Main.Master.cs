/*
 * Master page that authenticates each request in Page_Load, sends unauthorized requests that are
 * not maintenance requests to the application root, and resolves the page profile before binding
 * the header. Pages and the master queue JavaScript variable declarations into a shared builder
 * through the Add...Script methods, DoLoaderConfiguration and DoLicenseInfo, and
 * IncludeCustomScript returns them as one block. The other Include methods build the head content:
 * links, title, loader markup, client constants, and analytics, tag manager, walk-through and
 * signing-service snippets taken from configuration, feature flags, tenant options and the
 * session. Those Include methods read PageProfile and PathToRoot, which Page_Load sets just before
 * Page.Header.DataBind, so they depend on Page_Load having run first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DataLayer;
using DataLayer.Features;
using DataLayer.GenericQuery;
using DataLayer.Security;
using DataLayer.Security.SaaS;
using DataLayer.Extensions;
using HEAT.ServiceHelpers.Security;
using SaaS.WebUI.Context;
using Ninject;
using ServiceManager.Logging;
using Microsoft.AspNetCore.Http;
using HEAT.WebUI;
using System.Text.RegularExpressions;
using System.Linq;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Services;
using JsonReadWrite;
using System.Web.UI.HtmlControls;
using ServiceManager.Telemetry;
using ServiceManager.Telemetry.Contract;
using Newtonsoft.Json;
namespace SaaS.WebUI
{
    public partial class Main : System.Web.UI.MasterPage
    {
        private const string CONFIGDBKEY = "CONFIGDBKEY";
        /// <summary>
        /// Name of a client function. When it is set, IncludeOnLoadScript appends a guarded call to
        /// it after the profile's onload script.
        /// </summary>
        public string OnExtReady;
        /// <summary>
        /// Shared buffer of "var name = value;" lines. The Add...Script methods,
        /// DoLoaderConfiguration and DoLicenseInfo all append to it, and IncludeCustomScript emits
        /// its contents once.
        /// </summary>
        private readonly StringBuilder _customScript = new StringBuilder("");
        /// <summary>
        /// Application root URL resolved from "~" in Page_Load. It is passed to the profile when
        /// favicon, CSS, variables and scripts are built.
        /// </summary>
        protected string PathToRoot;
        /// <summary>
        /// Explicit profile id. When it is null, the ProfileId getter falls back to configuration
        /// and then to the request.
        /// </summary>
        private string _profileId;
        // Page profile
        protected layout.PageProfile PageProfile;
        // Client scripts passed to the client for page usage
        private readonly Regex _javaScriptNameRegex = new Regex(@"^[$A-Za-z_][0-9A-Za-z_]*$");
        /// <summary>
        /// Created lazily by AddPageScript, so it stays null when no page adds a script.
        /// IncludeScripts passes it on as is.
        /// </summary>
        private List<string> _pageScripts;
        /// <summary>
        /// Set once GetDocuSignScript has produced a URL, so later calls on the same master
        /// instance return an empty string. ChangeDocusignFlag clears it.
        /// </summary>
        private bool isDocusignInjected = false;
        // Page header
        protected HtmlHead PageHeader;
        protected ContentPlaceHolder Content;

        private static readonly LogAccess _logger = new LogAccess();

        public void AddBooleanAssignmentScript(string variableName, bool value)
        {
            // The name is checked before formatting because it is written unquoted into the
            // script. An invalid name throws here, and nothing is appended.
            ValidateJavaScriptName(variableName);
            _customScript.AppendFormat("var {0} = {1};\n", variableName, value ? "true" : "false");
        }

        public void AddStringAssignmentScript(string variableName, string value)
        {
            ValidateJavaScriptName(variableName);
            // Passing true makes the encoder add the surrounding double quotes. For example, He
            // said "hi" becomes "He said \"hi\"", which is then used as the literal.
            value = HttpUtility.JavaScriptStringEncode(value, true);
            _customScript.AppendFormat("var {0} = {1};\n", variableName, value);
        }

        public void ChangeDocusignFlag()
        {
            // Clearing the flag lets the next GetDocuSignScript call build the URL again.
            isDocusignInjected = false;
        }

        public string GetDocuSignScript()
        {
            if (isDocusignInjected)
            {
                return string.Empty;
            }

            string result = string.Empty;

            // A session is built from the current context. The user's email is looked up before
            // the checks, and that lookup returns null when the application or login id is empty.
            ISessionContext sessionContext = new SessionContext(ContextConverter.Convert(Context));
            string userEmail = GetUsersEmailAdddress(sessionContext);
            // A URL is produced only when the session has an application id and a login id, and
            // isUserAllowed accepts the email and login id. It also needs the admin-tool
            // permission and a configured service URL, which are checked below.
            if (sessionContext != null && !string.IsNullOrEmpty(sessionContext.ApplicationID()) && !string.IsNullOrEmpty(sessionContext.LoginID()) && isUserAllowed(userEmail, sessionContext.LoginID().ToString()))
            {
                string serviceURL = System.Web.Configuration.WebConfigurationManager.AppSettings["DocuSignServiceURL"];

                if (DataLayer.Security.Authorization.CanRunAdminTool(sessionContext) && !String.IsNullOrEmpty(serviceURL))
                {
                    // The email is preferred as the user id, and the login id is used when no
                    // email is known.
                    string userID = !string.IsNullOrEmpty(userEmail) ? userEmail : sessionContext.LoginID();
                    dynamic data = new
                    {
                        tenantId = sessionContext.ApplicationID(),
                        userId = userID
                    };

                    dynamic key = Convert.ToBase64String(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(data)));

                    result = string.Format("{0}/ISM/script?key={1}",
                         serviceURL, key);
                    // Marking the script as injected here means a second call during the same page
                    // render returns an empty string.
                    isDocusignInjected = true;
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false for an empty email or user id. It also returns false when the first label
        /// of the email's domain matches one fixed name, ignoring case, or when the user id equals
        /// one fixed login, ignoring case.
        /// </summary>
        private static bool isUserAllowed(string email, string userId)
        {
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(userId))
            {
                return false;
            }

            string[] emailArray = email.Split('@');
            bool internalQuameniaUserAllowed = true;
            if (emailArray.Length > 1)
            {
                internalQuameniaUserAllowed = !(emailArray[1].Split('.')[0].Equals("quamenia", StringComparison.InvariantCultureIgnoreCase));
            }

            bool adminAllowed = !userId.Equals("frs.admin", StringComparison.InvariantCultureIgnoreCase);
            if (internalQuameniaUserAllowed && adminAllowed)
            {
                return true;
            }

            return false;
        }

        public string AddAnalyticsScript()
        {
            string result = string.Empty;
            SessionContext sessionContext = new SessionContext(ContextConverter.Convert(Context));

            if (sessionContext != null && !string.IsNullOrEmpty(sessionContext.ApplicationID()) && !string.IsNullOrEmpty(sessionContext.LoginID()))
            {
                // Telemetry settings are read through a cache keyed by application and login. When
                // the result is null, only the tenant-level tag manager step below can add script.
                TelemetryAPIConfig config = TelemetryAPI.GetTelemetryConfigCached(sessionContext.ApplicationID(), sessionContext.LoginID(), null, null);

                StringBuilder analytics = new StringBuilder();
                if (config != null)
                {
                    bool pendoEnabled = false;
                    // Looks for the EnablePendoIntegration flag in the Enabled state. That flag is
                    // the only thing that lets the central Google Tag Manager container be added
                    // further down.
                    IEnumerable<DataLayer.Features.FeatureFlag> featureList = FeatureFactory.Instance.NewService(sessionContext).AllFeatures();
                    foreach (DataLayer.Features.FeatureFlag feature in featureList)
                    {
                        if (feature.Key == "EnablePendoIntegration" && feature.State == CentralConfig.Contract.UserFeatureState.Enabled)
                        {
                            pendoEnabled = true;
                            break;
                        }
                    }
                    
                    //Google Analytics
                    if (config.EnableGoogleAnalytics && !string.IsNullOrEmpty(config.GoogleAnalyticsID))
                    {
                        analytics.Append("(function(i, s, o, g, r, a, m) {i['GoogleAnalyticsObject'] = r;i[r] = i[r] || function() {");
                        analytics.Append("(i[r].q = i[r].q || []).push(arguments) }, i[r].l = 1 * new Date(); a = s.createElement(o), m = s.getElementsByTagName(o)[0];");
                        analytics.Append(" a.async = 1; a.src = g; m.parentNode.insertBefore(a, m) })(window, document, 'script', '//www.google-analytics.com/analytics.js', 'ga');");
                        // The analytics ID is placed inside a single-quoted JavaScript string.
                        analytics.Append(" ga('create', '" + config.GoogleAnalyticsID + "', 'auto');");
                    }

                    //Application Insights
                    if (config.EnableApplicationInsightsClient && !string.IsNullOrEmpty(config.ApplicationInsightID))
                    {
                        analytics.Append("var appInsights=window.appInsights||function(a){");
                        // A standard Application Insights loader stub. It queues tracking calls
                        // until the real script loads, and wraps window.onerror unless exception
                        // tracking is disabled.
                        analytics.Append(" function b(a){c[a]=function(){var b=arguments;c.queue.push(function(){c[a].apply(c,b)})}}var c={config:a},d=document,e=window;setTimeout(function(){var b=d.createElement('script');b.src=a.url||'https://az416426.vo.msecnd.net/scripts/a/ai.0.js',d.getElementsByTagName('script')[0].parentNode.appendChild(b)});try{c.cookie=d.cookie}catch(a){}c.queue=[];for(var f=['Event','Exception','Metric','PageView','Trace','Dependency'];f.length;)b('track'+f.pop());if(b('setAuthenticatedUserContext'),b('clearAuthenticatedUserContext'),b('startTrackEvent'),b('stopTrackEvent'),b('startTrackPage'),b('stopTrackPage'),b('flush'),!a.disableExceptionTracking){f='onerror',b('_'+f);var g=e[f];e[f]=function(a,b,d,e,h){var i=g&&g(a,b,d,e,h);return!0!==i&&c['_'+f](a,b,d,e,h),i}}return c");
                        analytics.Append("}({");
                        analytics.Append("instrumentationKey: '" + config.ApplicationInsightID + "',");
                        analytics.Append("enableSessionStorageBuffer: false");
                        analytics.Append("});");
                        // Tracks a page view only when the queue is still empty after
                        // initialization.
                        analytics.Append("window.appInsights = appInsights, appInsights.queue && 0 === appInsights.queue.length && appInsights.trackPageView();");
                    }

                    // Google Tag Mannager General
                    if (pendoEnabled && config.EnableGoogleTagManager && !string.IsNullOrEmpty(config.GTMContainerId))
                    {
                        // Needs the feature flag, the config switch and a container id.
                        // addGTMScript may still leave the builder unchanged if the id fails its
                        // format check.
                        analytics = addGTMScript(config.GTMContainerId, analytics);
                    }

                    // The environment variables are appended only when the central config produced
                    // some script. Tenant-level tag manager script added later does not trigger
                    // them.
                    if (analytics.Length > 0)
                    {
                        analytics.AppendFormat("var DataCenterRegion='{0}';\n", config.DataCenterRegion);
                        analytics.AppendFormat("var LandscapeType='{0}';\n", config.LandscapeType);
                        analytics.AppendFormat("var ProductName='{0}';\n", config.ProductName);
                        analytics.AppendFormat("var ProductVersion='{0}';\n", config.ProductVersion);
                        analytics.AppendFormat("var AssetManagerVersion='{0}';\n", config.AssetManagerVersion);
                    }
                }

                using (Connection conn = new Connection(sessionContext))
                {
                    // Reads the tenant's telemetry option as JSON and deserializes it. The first
                    // enabled GoogleTagManager entry that has a KeyCode is used, and any later
                    // entries are ignored.
                    TenantLevelTelemetryConfigList tenantTelemetryConfig = JsonObject.JsonToObject<TenantLevelTelemetryConfigList>(UserOptionController.GetDefaultOption(conn, TenantTelemetryConst.TELEMETRY_CONFIG_OPTION_NAME));
                    TenantLevelTelemetryConfig tenantLevelTelemetryGtm = null;
                    if (tenantTelemetryConfig != null && tenantTelemetryConfig.TelemetryConfig.Count > 0)
                    {
                        foreach (var config1 in tenantTelemetryConfig.TelemetryConfig)
                        {
                            if (config1.TelemetryType == "GoogleTagManager" && config1.Enable && !string.IsNullOrEmpty(config1.KeyCode))
                            {
                                tenantLevelTelemetryGtm = config1;
                                break;
                            }
                        }

                        if (tenantLevelTelemetryGtm != null)
                        {
                            // Tenant-level GTM is appended independently of the central config and
                            // the feature flag. Both containers can end up in the output.
                            analytics = addGTMScript(tenantLevelTelemetryGtm.KeyCode, analytics);
                        }
                    }
                }
                result = analytics.ToString();
            } 
            return result;
            
        }

        /// <summary>
        /// Appends the tag manager loader only when the id matches "GTM-" followed by uppercase
        /// letters or digits. For example, "GTM-AB12" is appended and "gtm-ab12" is not. The same
        /// builder is returned either way.
        /// </summary>
        private StringBuilder addGTMScript(string GTMContainerId, StringBuilder sb)
        {
            if (Regex.Match(GTMContainerId, "^GTM-[A-Z0-9]*$").Success)
            {
                sb.Append("(function(w,d,s,l,i){w[l]=w[l]||[];w[l].push({'gtm.start':");
                sb.Append("new Date().getTime(),event:'gtm.js'});var f=d.getElementsByTagName(s)[0],");
                sb.Append("j=d.createElement(s),dl=l!='dataLayer'?'&l='+l:'';j.async=true;j.src=");
                sb.Append("'https://www.googletagmanager.com/gtm.js?id='+i+dl;f.parentNode.insertBefore(j,f);");
                sb.Append("})(window,document,'script','dataLayer','" + GTMContainerId + "');");
            }
            return sb;
        }

        public string AddWalkMeScript()
        {
            // An empty or missing WalkMeIntegrationURL setting turns the snippet off entirely.
            string walkme = System.Configuration.ConfigurationManager.AppSettings["WalkMeIntegrationURL"];

            string result = string.Empty;
            if (!string.IsNullOrEmpty(walkme))
            {
                StringBuilder workmeURL = new StringBuilder();
                workmeURL.Append("(function() {");
                workmeURL.Append("var walkme = document.createElement('script');");
                workmeURL.Append(" walkme.type = 'text/javascript';");
                workmeURL.Append("walkme.async = true;");
                // The configured URL is inserted directly into a single-quoted JavaScript string.
                workmeURL.Append(" walkme.src = '" + walkme + "';");
                workmeURL.Append("var s = document.getElementsByTagName('script')[0];");
                // The script tag is inserted before the first existing script element. The snippet
                // then sets smartLoad in window._walkmeConfig.
                workmeURL.Append(" s.parentNode.insertBefore(walkme, s);");
                workmeURL.Append("window._walkmeConfig = { smartLoad: true };");
                workmeURL.Append("})();");
                result = workmeURL.ToString();
            }
            return result;
        }

        public void AddStringArrayAssignmentScript(string variableName, IEnumerable<string> values)
        {

            ValidateJavaScriptName(variableName);

            // Each element is encoded with surrounding double quotes. For example, {"a","b"}
            // yields var x = ["a","b"]; and an empty sequence yields var x = [];.
            values = values.Select(v => HttpUtility.JavaScriptStringEncode(v, true));

            string newValue = string.Join(",", values.ToArray());

            _customScript.AppendFormat("var {0} = [{1}];\n", variableName, newValue);
        }

        /// <summary>
        /// Invalid names are logged as fatal under the current request's session context and then
        /// rethrown as an exception. The calling Add...Script method appends nothing.
        /// </summary>
        private void ValidateJavaScriptName(string name)
        {
            if (_javaScriptNameRegex.IsMatch(name)) return;

            string errorMessage = string.Format("'{0}' is not a valid JavaScript name.", name);

            var sessionContext = new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current));
            _logger.LogFatal(sessionContext.ApplicationID(), SubSystemID.UNKNOWN, LoggingContext.FromSessionContext(sessionContext), new Exception(errorMessage));

            throw new Exception(errorMessage);
        }

        public string ProfileId
        {
            // Resolution order is the explicit value, then the RootTemplate app setting, then the
            // "Profile" request parameter. Page_Load falls back to the global default profile when
            // all three are null.
            get => _profileId ?? ConfigurationManager.AppSettings["RootTemplate"] ?? Request.Params["Profile"];
            set => _profileId = value;
        }

        public bool UseLoaderConfig { get; set; }

        public bool ApplicationFrame { get; set; }

        public bool DisableStyleCustomization { get; set; }

        public string CompatibilityMode { get; set; }

        public void AddPageScript(string src)
        {
            if (_pageScripts == null)
            {
                _pageScripts = new List<string>();
            }
            _pageScripts.Add(src);
        }

        private bool IsAuthorized()
        {
            // The account service is resolved from the Ninject kernel on each call and checks
            // authorization against the current Context.Items.
            IAccountService service = NinjectUtils.Kernel.Get<IAccountService>();

            return service.IsAuthorized(Context.Items);
        }

        private bool IsMaintenanceRequest()
        {
            // With app path "/app/", a request for "/app/Maintenance.aspx" leaves
            // "Maintenance.aspx". Lowercased, it starts with "maintenance", so the request counts
            // as a maintenance request.
            string appPath = ResolveUrl("~");

            Uri clientUrl = UrlResolver.GetClientRequestUrl(ContextConverter.Convert(Context)?.Request);

            return clientUrl.AbsolutePath.StartsWith(appPath) &&
                   clientUrl.AbsolutePath.Substring(appPath.Length).ToLower().StartsWith("maintenance");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            var request = new CurrentRequest(ContextConverter.Convert(Context)?.Request);

            // Authentication runs before the authorization and EULA checks below, which read the
            // session it sets up.
            SecurityController.DoAuth(System.Web.HttpContext.Current, false, null);
            Uri clientUrl = UrlResolver.GetClientRequestUrl(ContextConverter.Convert(Context)?.Request);
            string docuScanServiceURL = System.Web.Configuration.WebConfigurationManager.AppSettings["DocuSignServiceURL"];
            // The EULA acceptance check runs only for users who can run the admin tool, and only
            // when no DocuSignServiceURL is configured.
            if (Authorization.CanRunAdminTool(request.SessionContext) && string.IsNullOrEmpty(docuScanServiceURL))
            {
                string appPathForEula = string.Format("{0}{1}{2}{3}", clientUrl.Scheme, Uri.SchemeDelimiter, clientUrl.Authority, ResolveUrl("~"));
                SecurityController.CheckForEulaAcceptance(System.Web.HttpContext.Current, appPathForEula);
            }

            // Unauthorized requests are redirected unless they target the maintenance area.
            // Redirecting with endResponse true stops the rest of Page_Load from running.
            if (!IsAuthorized() && !IsMaintenanceRequest())
            {
                var url = clientUrl.AbsoluteUri;
                var appPath = $"{clientUrl.Scheme}{Uri.SchemeDelimiter}{clientUrl.Authority}{ResolveUrl("~")}";
                string defaultReturn = $"{clientUrl.Scheme}{Uri.SchemeDelimiter}{clientUrl.Authority}{ResolveUrl("~\\Default.aspx")}";
                string proptalWorkspaceReturn = $"{clientUrl.Scheme}{Uri.SchemeDelimiter}{clientUrl.Authority}{ResolveUrl("~\\WorkspaceLoader.aspx")}";
                string returnURL = "";

                // For WorkspaceLoader.aspx, a request for exactly the root loader URL goes to the
                // application root, and any other loader URL goes to "/".
                if (!string.IsNullOrEmpty(url) && url.Contains("WorkspaceLoader.aspx", StringComparison.OrdinalIgnoreCase))
                {
                    returnURL = !string.Equals(url, proptalWorkspaceReturn, StringComparison.OrdinalIgnoreCase) ? string.Format("/") : appPath;
                    returnURL = !string.Equals(url, proptalWorkspaceReturn, StringComparison.OrdinalIgnoreCase) ? string.Format("/") : appPath;
                }
                else
                {
                    returnURL = !string.Equals(url, defaultReturn, StringComparison.OrdinalIgnoreCase) ? $"{appPath}?returnUrl={HttpUtility.UrlEncode(url)}" : appPath;
                }

                Response.Redirect(returnURL, true);
            }

            if (UseLoaderConfig)
            {
                // Loader configuration runs before the profile lookup because it can replace
                // ProfileId with the loader's start profile.
                DoLoaderConfiguration();
            }
            DoLicenseInfo();
            PathToRoot = ResolveUrl("~");
            // A missing or unknown profile id stops the page with a configuration error, since
            // every Include method depends on PageProfile.
            string profileId = ProfileId ?? Global.PageProfile.DefaultProfile;
            if ((string.IsNullOrEmpty(profileId)) || (!Global.PageProfile.ContainsKey(profileId)))
            {
                throw new ConfigurationErrorsException(S._S("page profile is not defined.", ContextConverter.Convert(Context)));
            }

            PageProfile = Global.PageProfile[profileId];

            // The header is bound last, after PageProfile and PathToRoot are set.
            Page.Header.DataBind();
        }

        public void SetRole(string startRole)
        {
            var request = new CurrentRequest(ContextConverter.Convert(Context)?.Request);

            // The method returns without changes when the role is empty, when there is no session
            // cookie, or when DoAuth returns a non-null result for that cookie.
            if (string.IsNullOrEmpty(startRole))
            {
                return;
            }

            var authCookie = SecurityHelper.GetSidCookie(ContextConverter.Convert(Context));

            if (authCookie == null)
            {
                return;
            }

            if (SecurityController.DoAuth(Context, false, ContextConverter.Convert(authCookie)) != null)
            {
                return;
            }

            try
            {
                // Selecting the role queues cookies on the request wrapper, and those cookies are
                // copied onto the response. Any exception from this block is ignored, so the page
                // continues with the current role.
                SessionController.SelectRole(startRole, request.SessionContext, Context, false);
                foreach (var respCookie in request.SendCookies)
                {
                    Response.AppendCookie(ContextConverter.Convert(respCookie));
                }
            }
            catch (Exception)
            {
            }
        }

        private string GetApplicationName()
        {
            SecurityController.DoAuth(Context, false, null);
            SessionContext context = new SessionContext(ContextConverter.Convert(Context));
            // Without a session id, the raw application id is shown. Otherwise the
            // ApplicationDisplayName global constant is used when it exists.
            if (string.IsNullOrEmpty(context.SessionId())) 
            {
                return context.ApplicationID();
            }

            GlobalConstant gc = GlobalConstants.getGlobalConstantByName("ApplicationDisplayName", context, false);
            if (gc != null)
            {
                return gc.Value;
            }

            return context.ApplicationID();
        }

        protected string IncludeCustomScript()
        {
            return _customScript.ToString();
        }

        /// <summary>
        /// Virtual, so a derived master can replace the title markup.
        /// </summary>
        protected virtual string IncludeTitle()
        {
            //returns application title
            return "<Title>" + GetPageTitle() + "</Title>";
        }

        private string GetPageTitle()
        {
            if (string.IsNullOrEmpty(PageProfile.Title))
            {
                return GetApplicationName();
            }
            return PageProfile.Title;
        }

        protected string IncludeLinks()
        {
            var b = new StringBuilder();
            b.AppendLine(PageProfile.GetFavIcon(PathToRoot));
            b.AppendLine(PageProfile.GetCSS(PathToRoot, PageProfile.Id));
            // Adds the stylesheet generated by the dynamic style handler after the profile's own
            // CSS.
            b.AppendLine("<link rel=\"Stylesheet\" type=\"text/css\" href=\"" + VirtualPathUtility.ToAbsolute("~/css/dynamic/DynamicStyleGenerator.ashx") + "\" />");
            return b.ToString();
        }

        protected string IncludeLoaderCss()
        {
            var request = new CurrentRequest(ContextConverter.Convert(Context)?.Request);

            return AppLoaderConfig.LoaderCss(request.ApplicationId);
        }

        protected string IncludeLoaderHtml()
        {
            var request = new CurrentRequest(ContextConverter.Convert(System.Web.HttpContext.Current)?.Request);

            // The loader template is a format string. {0} receives the application name and {1}
            // receives the localized "Loading..." text.
            return string.Format(AppLoaderConfig.LoaderHtml(request.ApplicationId), GetApplicationName(), S._S("Loading...", ContextConverter.Convert(System.Web.HttpContext.Current)));
        }

        protected string IncludeOnLoadScript()
        {
            var script = PageProfile.onLoadScript;
            if (OnExtReady != null)
            {
                // For OnExtReady = "initPage", this appends "if (typeof initPage === 'function') {
                // initPage(); }". A function that is not defined is skipped silently.
                script += $@"

            if (typeof {OnExtReady} === 'function') {{
                {OnExtReady}();
            }}
            ";
            }

            return script;
        }

        protected string IncludeBeforeLoadScript()
        {
            return PageProfile.beforeLoadScript;
        }

        protected string IncludeConstants()
        {
            var request = new CurrentRequest(ContextConverter.Convert(Context)?.Request);
            var root = UrlResolver.ResolveUrl(ContextConverter.Convert(Context)?.Request, "~/");
            var result = new StringBuilder();
            // ApplicationRoot keeps the path resolved from "~/". ApplicationPath and UrlPrefix
            // below use the application path from Context.Items when the application is identified
            // by its path.
            result.AppendFormat("var ApplicationRoot='{0}';\n", root);

            if (Context.Items[ContextConst.AppIdByPath] != null && ((bool)Context.Items[ContextConst.AppIdByPath]))
            {
                result.AppendFormat("var AppByPath={0};\n", "true");
                root = (string)Context.Items[ContextConst.ApplicationPath] ?? "/";
            }

            // Max Allowed Content Information
            result.AppendFormat("var MaxAllowedContentLength='{0}';\n", Global.MaxAllowedContentLengthBytes);
            // FormatBytes turns the byte limit into a display label such as "1.5 MB".
            result.AppendFormat("var MaxAllowedContentLabel='{0}';\n", FormatBytes(Global.MaxAllowedContentLengthBytes));

            result.AppendFormat("var ApplicationPath='{0}';\n", root);
            result.AppendFormat("var UrlPrefix='{0}';\n", UrlResolver.ResolveServerUrl(ContextConverter.Convert(Context)?.Request, root));
            result.AppendFormat("var PathToRoot='{0}';\n", PathToRoot);
            result.AppendFormat("var UseEmbeddedLoginDialog={0};\n",
                Global.UseEmbeddedLoginDialog.ToString().ToLowerInvariant());
            result.AppendFormat("var IsOnPremise={0};\n",
                AppLoaderConfig.OnPremiseView.ToString().ToLowerInvariant());
            result.Append("Date.useStrict = true;\n");
            result.AppendFormat("var MaximumRowsForValidationList={0};\n", Global.MaximumRowsForValidationList);
            result.AppendFormat("var SecureCookies={0};\n", Global.SecureCookies.ToString().ToLowerInvariant());
            result.AppendFormat("var TimeZoneMapping = {0};\n", GetTimeZoneMapping());
            result.AppendFormat("var EnforceRequiredRulesOnServer={0};\n", Global.EnforceRequiredRulesOnServer.ToString().ToLowerInvariant());
            result.Append(PageProfile.GetVariables(PathToRoot));

            if (!string.IsNullOrEmpty(request.SessionContext.ApplicationID()))
            {
                int resourceVersion = MetaDataDefinition.MetaCompatibilityController.Instance.GetMetaRevision(request.SessionContext.ApplicationID());

                // A negative metadata revision is replaced by a fixed fallback before it is
                // written.
                if (resourceVersion < 0)
                {
                    resourceVersion = int.Parse("723");
                }

                result.AppendFormat("var ResourceVersion={0};\n", resourceVersion);
            }

            // IsMCT defaults to true for requests that are not authorized. Otherwise it reflects
            // whether the identity store exists for the session.
            bool isMCTInstalled = true; ;

            if (request.IsAuthorized)
            {
                var identityStore = new IdentityStore
                (
                    request.SessionContext
                );

                isMCTInstalled = identityStore.Exists;
            }
            result.AppendFormat("var IsMCT={0};\n", isMCTInstalled.ToString().ToLowerInvariant());

            int enableVoiceFlash = 0;
            // The EnableVoiceFlash global constant is parsed as an integer. A missing or
            // non-numeric value leaves IsEnableVoiceFlash at 0.
            if (request.SessionContext != null && request.SessionContext.ApplicationID() != "" && !int.TryParse(GlobalConstants.getGlobalConstantByName("EnableVoiceFlash", request.SessionContext, false)?.Value, out enableVoiceFlash))
            {
                enableVoiceFlash = 0;
            }
            result.AppendFormat("var IsEnableVoiceFlash={0};\n", enableVoiceFlash);
            return result.ToString();
        }

        public static string GetTimeZoneMapping()
        {
            // The Windows-to-IANA time zone dictionary is written as JSON with an
            // invariant-culture writer. IncludeConstants inserts the result as a JavaScript object
            // literal.
            Dictionary<string, string> windowsToIANAMapping = DateTimeConversions.GetWindowsToIANATimeZoneMapping();

            var jsonSink = new TextWriterJsonSink
            {
                Compact = false,
                Writer = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture)
            };

            TypedObjectJsonSource.WriteTo(jsonSink, windowsToIANAMapping);
            string jsonString = jsonSink.Writer.ToString();
            
            return jsonString;
        }

        protected string IncludeTopConstants()
        {
            // Reset the session's right-to-left text culture to the default
            RightToLeftTextCultureController.OverrideSessionsRTLTextCultureToDefault();

            var request = new CurrentRequest(ContextConverter.Convert(Context)?.Request);

            var result = new StringBuilder();
            var sessionContext = new SessionContext(ContextConverter.Convert(Context));

            var locale = request.SessionContext.LanguageId();

            var maxTextDisplayLength = ConfigurationManager.AppSettings["DefaultMaxTextDisplayLengthForFlexListControl"];

            int maxTextDisplayLengthInt ;
            // When the setting is not an integer, 10000 is written instead. A valid setting is
            // written as its original text.
            if (!int.TryParse(maxTextDisplayLength, out maxTextDisplayLengthInt))
            {
                maxTextDisplayLength = "10000";
            }

            if (Context.Items.Contains(ContextConst.SessionLanguagePackCulture))
            {
                // A non-empty culture stored under SessionLanguagePackCulture in Context.Items
                // replaces the session's language id as the locale.
                var overrideLocale = Context.Items[ContextConst.SessionLanguagePackCulture].ToString();
                if (!string.IsNullOrEmpty(overrideLocale))
                {
                    // overrides default locale if the page culture override is sent
                    locale = overrideLocale;
                }
            }

            var langPack = request.SessionContext.LanguagePack();

            // Calling GetDocuSignScript marks the script as injected, so later calls on this
            // master instance return an empty string.
            string scriptUrl = GetDocuSignScript();

            if (!string.IsNullOrEmpty(scriptUrl))
            {
                result.AppendFormat("window._$docusign='{0}';\n", HttpUtility.JavaScriptStringEncode(scriptUrl));
                result.AppendFormat("window._$userid='{0}';\n", HttpUtility.JavaScriptStringEncode(sessionContext.LoginID()));
            }

            result.AppendFormat("window._$SessionLocale='{0}';\n", HttpUtility.JavaScriptStringEncode(locale));
            result.AppendFormat("window._$DefaultMaxTextDisplayLengthForFlexlistControl = {0}\n", maxTextDisplayLength);
            result.AppendFormat("window._$SessionLanguagePack='{0}';\n", HttpUtility.JavaScriptStringEncode(langPack));
            result.AppendFormat("window._$ApplicationWindow={0};\n", ApplicationFrame ? "true" : "false");
            result.AppendFormat("var ui_theme_skin='{0}';\n", AppLoaderConfig.DefaultSkinID);
            result.AppendFormat("var def_savedsearch_lastmod_Ndays={0};\n", ConfigurationManager.AppSettings["DefaultSavedSearchLastModNDays"]);
            result.AppendFormat("window._$BuildVersion='{0}';\n", ConfigurationManager.AppSettings["BuildVersion"]);

            if (!string.IsNullOrEmpty(request.CultureOverride))
            {
                result.AppendFormat("window._$PageCultureOverride='{0}';\n", HttpUtility.JavaScriptStringEncode(request.CultureOverride));
            }
            var selfServiceHelpLink = "SelfServiceHelpLink";
            var adminHelpLink = "AdminHelpLink";

            // With a non-default language pack, the keys gain its prefix, for example
            // "fr-FR.SelfServiceHelpLink". If that prefixed key is missing, no help link variable
            // is written.
            if (!request.SessionContext.IsDefaultLanguagePack())
            {
                selfServiceHelpLink = string.Format("{0}.{1}", langPack, selfServiceHelpLink);
                adminHelpLink = string.Format("{0}.{1}", langPack, adminHelpLink);
            }

            if (ConfigurationManager.AppSettings.AllKeys.Contains(selfServiceHelpLink))
            {
                var selfServiceUrl = ConfigurationManager.AppSettings[selfServiceHelpLink];
                result.AppendFormat("window._$SelfServiceHelpLink='{0}';\n", selfServiceUrl);
            }
            if (ConfigurationManager.AppSettings.AllKeys.Contains(adminHelpLink))
            {
                var adminUrl = ConfigurationManager.AppSettings[adminHelpLink];
                result.AppendFormat("window._$AdminHelpLink='{0}';\n", adminUrl);
            }

            //AgentWeb - Ajax requests returning 302 code will be treated as a session error.
            if ("true".Equals(ConfigurationManager.AppSettings["TreatAjax302AsSessionError"], StringComparison.OrdinalIgnoreCase))
            {
                result.AppendFormat("window._$TreatAjax302AsSessionError=true;\n");
            }

            return result.ToString();
        }

        /// <summary>
		/// Format bytes to human readable format
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
        public string FormatBytes(long bytes)
        {
            // The loop tries units from GB down. 1572864 bytes is not greater than 1073741824 but
            // is greater than 1048576, giving 1.5 and the result "1.5 MB".
            string[] Suffix = new string[] { "GB", "MB", "KB", "Bytes" };
            long unit = (long)Math.Pow(1024, Suffix.Length - 1);
            foreach (string unitSuffix in Suffix)
            {
                // The comparison is strict, so exactly 1024 bytes falls through to the next unit
                // and is shown as "1024 Bytes".
                if (bytes > unit)
                {
                    return string.Format("{0:##.##} {1}", decimal.Divide(bytes, unit), unitSuffix);
                }
                unit = unit / 1024;
            }
            return "0 Bytes";
        }

        protected string IncludeScripts()
        {
            //get session context and populate page profile dependency list
            var sessionContext = (ISessionContext)Context.Items[ContextConst.SessionContext];
            // Scripts added through AddPageScript are passed with the session stored in
            // Context.Items, so the profile can resolve its dependency list for this session.
            return PageProfile.GetScripts(PathToRoot, _pageScripts, sessionContext);
        }

        protected string IncludeStyleCustomization()
        {
            var request = new CurrentRequest(ContextConverter.Convert(Context)?.Request);

            return AppLoaderConfig.StyleCustomization(ProfileId, request.ApplicationId, DisableStyleCustomization);
        }

        protected string GetCompatibilityMode()
        {
            // Only the exact value "transitional" selects the transitional doctype. Any other
            // value, including null, gives the strict doctype.
            if (CompatibilityMode == "transitional") return "<!DOCTYPE HTML PUBLIC '-//W3C//DTD HTML 4.01 Transitional//EN'>";
            return "<!DOCTYPE HTML PUBLIC '-//W3C//DTD HTML 4.01 Strict //EN' 'http://www.w3.org/TR/html4/strict.dtd'>";
        }

        protected void DoLoaderConfiguration()
        {
            var startProfile = AppLoaderConfig.StartProfile;
            var appTemplate = AppLoaderConfig.AppTemplate;

            // With skin support enabled, the skin start profile and template replace the plain
            // ones, even if they are empty.
            if (AppLoaderConfig.EnableSkinSupport)
            {
                startProfile = AppLoaderConfig.SkinStartProfile;
                appTemplate = AppLoaderConfig.SkinAppTemplate;
            }

            if (!string.IsNullOrEmpty(startProfile))
            {
                ProfileId = startProfile;
            }
            if (!string.IsNullOrEmpty(appTemplate))
            {
                _customScript.Append(string.Format("var __AppTemplate = '{0}';\n", appTemplate));
            }
            if (string.IsNullOrEmpty(AppLoaderConfig.DefaultRole))
            {
                return;
            }
            // Both variables receive the DefaultRole value.
            _customScript.Append(string.Format("var __DefaultRole = '{0}';\n", AppLoaderConfig.DefaultRole));
            _customScript.Append(string.Format("var __WorkspaceListFrom = '{0}';\n", AppLoaderConfig.DefaultRole));
        }

        protected void DoLicenseInfo()
        {
            var licenseCtlr = Licensing.License.Controller;

            // License variables are written only when a license controller exists. The request is
            // authenticated first so the session context carries the current user.
            if (licenseCtlr != null)
            {
                SecurityController.DoAuth(Context, false, null);

                var context = new SessionContext(ContextConverter.Convert(Context));

                var featuresLicensed = licenseCtlr.GetClientLicenseSet(context);
                var licenseState = licenseCtlr.GetLicenseStatus(context);

                // The license set and status are serialized as JSON and emitted as JavaScript
                // literals.
                _customScript.Append(string.Format("var __LicenseFeatures = {0};\n",
                    Newtonsoft.Json.JsonConvert.SerializeObject(featuresLicensed)));

                _customScript.Append(string.Format("var __LicenseState = {0};\n",
                    Newtonsoft.Json.JsonConvert.SerializeObject(licenseState)));
            }
        }

        private static string GetUsersEmailAdddress(ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(sessionContext.ApplicationID()) || string.IsNullOrEmpty(sessionContext.LoginID()))
            {
                return null;
            }

            // The address comes from the cached user info for the session. The earlier check
            // returns null before any lookup when the application or login id is missing.
            return AuthorizationSaaS.CachedUserInfo.GetCurrentUserEmailAddress(sessionContext);
        }
    }
}
