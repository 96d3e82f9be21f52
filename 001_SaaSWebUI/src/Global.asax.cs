/*
 * Hosts the ASP.NET application lifecycle for the web tier. A static constructor reads app
 * settings and builds shared controllers. Application_Start wires telemetry, caching,
 * localization, routing, cookies and periodic background timers, and Application_End runs each
 * timer task once more before releasing it. Per-request hooks mark HTTPS as seen by the client,
 * gate WSDL requests by client IP, report leaked SQL connections, add no-cache headers for listed
 * paths and add a cross-origin header for requests with an application id. The cache reset helpers
 * send keys or JSON-serialized rules to the other active servers through an asynchronous throttled
 * executer, using a server list refreshed at most once a minute under a write lock.
 */
using AppServer.CacheNotifications;
using AppServer.CacheNotifications.ThrottlingStrategies;
using AppServer.CacheNotifications.ThrottlingStrategies.ResetRuntimeCacheStrategies;
using AppServer.CacheNotifications.ThrottlingStrategies.Configuration.Interfaces;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Localization;
using DataLayer.Modularization;
using DataLayer.Security;
using DataLayer.Security.Sso;
using DataLayer.Security.SecurityHistory;
using DataLayer.ServiceBus;
using log4net.Config;
using Logging.Counters;
using LicenseServerCommon.DTO;
using Microsoft.AspNet.OData.Extensions;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.Cache.InMemory.Configuration;
using HEAT.WebUI.Cache;
using Ninject;
using Ninject.Web.Common;
using JsonReadWrite;
using SaaS.BusinessRules;
using SaaS.Localization.Infrastructure;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.layout;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.Management;
using SaaS.WebUI.MetadataValidation;
using SaaS.WebUI.Security;
using SaaS.WebUI.Services;
using SaaS.WebUI.ServiceAPI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Helpers;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using System.Web.Security.AntiXss;
using System.Xml;
using System.Xml.XPath;
using SaaS.Shared;
using ServiceManager.DataLayer.Contract;
using ServiceManager.IdentitySync;
using ServiceManager.Logging;
using ServiceManager.Logging.Central;
using ServiceManager.Platform.Shared;
using ServiceManager.Service.Common;
using ServiceManager.Shared;
using ServiceManager.Telemetry;
using ServiceManager.Telemetry.Contract;
using ServiceManager.Telemetry.EventsAndCounters;
using Throttling.Outbound.Models;

namespace SaaS.WebUI
{
	/// <summary>
	/// Its static members hold process-wide settings and controllers filled by the static
	/// constructor, while the instance handlers run per request or at application start and end.
	/// </summary>
	public class Global : System.Web.HttpApplication
	{
		/// <summary>
		/// Periodic background jobs added in Application_Start; Application_End runs each one
		/// synchronously once more, disposes its timer, then empties the list.
		/// </summary>
		private readonly List<TaskInfo> _tasks = new List<TaskInfo>();

		public static PageProfileLoader PageProfile { get; private set; }
#pragma warning disable CA1416 // Validate platform compatibility
		public static LanguageConfiguration Localization => LocalizationInstance.LanguageConfiguration;
#pragma warning restore CA1416 // Validate platform compatibility
		/// <summary>
		/// The settings with private setters are assigned only in the static constructor, except
		/// MaxAllowedContentLengthBytes, which GetMaxRequestLengthBytes fills on first use.
		/// </summary>
		public static SaaSConfiguration ConfigEditor { get; private set; }
		public static CacheController CacheController { get; private set; }
		public static IdentitySyncController SyncController { get; private set; }
		public static string InstanceId { get; private set; }
		public static string ApplicationName { get; private set; }
		public static string ServiceAPIUser { get; private set; }
		public static string ApplicationVersion { get; private set; }
		/// <summary>
		/// Cached upload limit in bytes; 0 means not yet computed, so GetMaxRequestLengthBytes
		/// recalculates on each call until a positive value is stored.
		/// </summary>
		public static long MaxAllowedContentLengthBytes { get; private set; }
		public static bool UseEmbeddedLoginDialog { get; private set; }
		public static bool UseIdentitySync { get; private set; }
		public static int MaximumRowsForValidationList { get; private set; }
		public static bool WindowsAuthentication { get; private set; }
		public static bool UseServerTimeZone { get; private set; }
		public static string AnonymousDefaultApplicationID { get; private set; }
		public static bool SecureCookies { get; private set; }
		public static bool EnforceRequiredRulesOnServer { get; private set; }

#pragma warning disable S1450 // Private fields only used as local variables in methods should become local variables; this needs to be a member field do not remove the GC may cleanup untill logger is about to use it
		private static readonly LogAccess _logger;
#pragma warning restore S1450 // Private fields only used as local variables in methods should become local variables
		/// <summary>
		/// Host names of the other servers, replaced by ServersToNotify once the expiry time below
		/// has passed.
		/// </summary>
		private static List<string> _activeServers;
		/// <summary>
		/// Starts at construction time, so the first read of ServersToNotify already counts as
		/// expired and loads the list.
		/// </summary>
		private static DateTime _activeServersExpirationTime;
		/// <summary>
		/// Guards only the refresh; readers of _activeServers take no lock and may see the previous
		/// list while a refresh is running.
		/// </summary>
		private static readonly ReaderWriterLockSlim Locker;
		private const int ActiveServersCachingExpirationInSeconds = 60;
		/// <summary>
		/// Set from the AppServerToAppServerProtocol setting and handed to every cache reset
		/// executer.
		/// </summary>
		public static bool UseHttpsForAppServerCommunication = false;

		/// <summary>
		/// Refreshes the peer list when the 60-second window has elapsed and the write lock is
		/// obtained within 300 ms. If another thread holds the lock, the current list is returned,
		/// possibly stale, rather than waiting.
		/// </summary>
		private static List<string> ServersToNotify
		{
			get
			{
				if ((_activeServersExpirationTime < DateTime.Now) && Locker.TryEnterWriteLock(300))
				{
					try
					{
						_activeServers = GetActiveServers();
						// Example: a refresh at time T keeps the list until T plus 60 seconds. If
						// GetActiveServers throws, this line is skipped, the expiry stays in the
						// past and the next read retries after the finally releases the lock.
						_activeServersExpirationTime = DateTime.Now.AddSeconds(ActiveServersCachingExpirationInSeconds);
					}
					finally
					{
						Locker.ExitWriteLock();
					}
				}
				// When there are no active servers yet we are defaulting to an empty list
				else if (_activeServers == null)
				{
					_activeServers = new List<string>();
				}
				return _activeServers;
			}
		}

		/// <summary>
		/// Runs once before any static member is used or any Global instance is created, so every
		/// handler sees these settings. ConfigEditor must exist before PageProfile loads the
		/// templates path taken from it.
		/// </summary>
		static Global()
		{
			_logger = new LogAccess();
			Locker = new ReaderWriterLockSlim();
			_activeServersExpirationTime = DateTime.Now;

			// 32 uppercase hex digits (Guid format N) identifying this process instance.
			InstanceId = Guid.NewGuid().ToString("N").ToUpper();

			ServiceManagerJsonSettings.Init();
			CacheController = new CacheController();
			ConfigEditor = new SaaSConfiguration();
			PageProfile = new PageProfileLoader();
			PageProfile.Load(System.Web.Hosting.HostingEnvironment.MapPath(ConfigEditor.PageTemplates));

			// Exact, case-sensitive comparison: only the literal "true" enables these two flags.
			// The settings read through ToLower or GetBooleanAppSetting also accept other casings.
			WindowsAuthentication = ConfigurationManager.AppSettings["WindowsAuthentication"] == "true";
			UseServerTimeZone = ConfigurationManager.AppSettings["UseServerTimeZone"] == "true";
			AnonymousDefaultApplicationID = ConfigurationManager.AppSettings["AnonymousDefaultApplicationID"] ?? string.Empty;
			ServiceAPIUser = ConfigurationManager.AppSettings["ServiceAPIUser"] ?? "";
			ApplicationName = ConfigurationManager.AppSettings["AppName"] ?? "Web Application";
			ApplicationVersion = ConfigurationManager.AppSettings["BuildVersion"] ?? "1.0.0.0";
			UseEmbeddedLoginDialog = (ConfigurationManager.AppSettings["UseEmbeddedLoginDialog"] ?? "false").ToLower() == "true";
			UseIdentitySync = (ConfigurationManager.AppSettings["UseIdentitySync"] ?? "false").ToLower() == "true";
			BoMetadataController.EnableNewBoHandling = (ConfigurationManager.AppSettings["EnableNewBoHandling"] ?? "false").ToLower() == "true";
			// A missing key falls back to "50"; a present but non-numeric value leaves maximumRows
			// at 0, because TryParse writes 0 on failure.
			int.TryParse(ConfigurationManager.AppSettings.Get("MaximumRowsForValidationList") ?? "50", out var maximumRows);
			MaximumRowsForValidationList = maximumRows;
			SecureCookies = GetBooleanAppSetting("SecureCookies");
			// Case-insensitive match, so "HTTPS" also selects HTTPS. A missing setting compares
			// unequal to "https" and leaves the flag false.
			UseHttpsForAppServerCommunication = string.Compare("https", ConfigurationManager.AppSettings["AppServerToAppServerProtocol"], true) == 0;
			EnforceRequiredRulesOnServer = GetBooleanAppSetting("EnforceRequiredRulesOnServer");

			License.Start();

			var controller = new SecurityHistoryController();
			// Security events raised through SecurityTrace reach both history controllers through
			// this listener.
			SecurityTrace.Instance.Subscribe(new DefaultSecurityEventTraceListener(controller, new AnonymousSecurityHistoryController()));

			SyncController = new IdentitySyncController();

			ContextConverter.Configure();
		}

		/// <summary>
		/// Runs first for every request in this order: HTTPS marking, the WSDL IP gate, the licence
		/// redirect, then priming of the request size limit.
		/// </summary>
		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
			var httpContext = HttpContext.Current;
			// The converted context's request is what UrlResolver uses to find the URL the client
			// actually requested.
			var context = ContextConverter.Convert(httpContext);
			if (httpContext != null)
			{
				httpContext.Items[ContextConst.RequestStartTime] = DateTime.UtcNow;
				var request = httpContext.Request;
				if (request != null)
				{
					var url = UrlResolver.GetClientRequestUrl(context.Request);
					// Do not use Request.IsSecureConnection - not working for SLB
					if (!request.IsSecureConnection && (string.Compare("https", url.Scheme, true) == 0))
					{
						// Marks the request as HTTPS when the client-facing URL is https but the
						// hop to this server is not, so code reading the HTTPS server variable
						// sees the scheme the client used.
						request.ServerVariables["HTTPS"] = "on";
					}

					// Applies only to .asmx requests whose query has a parameter named wsdl in any
					// case ("?WSDL" matches because only the part before '=' is compared), except
					// paths containing MetadataValidator.
					if (string.Equals(request.CurrentExecutionFilePathExtension, ".asmx", StringComparison.OrdinalIgnoreCase) && url.Query.TrimStart('?').Split('&').Any(p => p.Split('=')[0].Equals("wsdl", StringComparison.OrdinalIgnoreCase)) && !request.Path.Contains("MetadataValidator"))
					{
						// Check is required when external hosted application tries to access non-service endpoint
						var ipAddress = ServiceAPICommon.GetIpValue(request).Trim();
						// AllowedWsdlIps is a semicolon list of single addresses or from-to
						// ranges. An empty setting splits into one empty entry, which the
						// condition below treats the same as having no list.
						var allowedIps = ConfigurationManager.AppSettings.AllKeys.Contains("AllowedWsdlIps") ? ConfigurationManager.AppSettings["AllowedWsdlIps"].Split(';') : new string[] { };
						var forceCheck = ConfigurationManager.AppSettings.AllKeys.Contains("ForceWsdlIpCheck") ? ConfigurationManager.AppSettings["ForceWsdlIpCheck"].Equals("true") : false;
						// The gate applies when ForceWsdlIpCheck is exactly "true" or a non-empty
						// allow list exists; otherwise WSDL is served without an address check.
						if (forceCheck || (allowedIps.Length != 0 && !(allowedIps.Length == 1 && allowedIps[0] == "")))
						{
							var isAllowed = false;
							foreach (var ip in allowedIps)
							{
								// A range entry such as A-B allows any client address between A
								// and B. Both ends and the client address go through
								// IPAddress.Parse, which throws on malformed text.
								if (ip.Contains("-"))
								{
									var range = ip.Split('-');
									var ipRange = new global::IPAddressRange(IPAddress.Parse(range[0].Trim()), IPAddress.Parse(range[1].Trim()));
									if (ipRange.IsInRange(IPAddress.Parse(ipAddress.Trim())))
									{
										isAllowed = true;
										break;
									}
									continue;
								}

								// A single entry must equal the trimmed client address exactly, as
								// text.
								if (ip.Trim() == ipAddress)
								{
									isAllowed = true;
									break;
								}
							}
							// Local requests bypass the allow list unless the check is forced.
							if (Request.IsLocal && !forceCheck)
							{
								isAllowed = true;
							}
							if (!isAllowed)
							{
								// Ends the response at once, so the WSDL is not returned to a
								// caller outside the list.
								Response.End();
							}
						}
					}
				}
			}

			License.RedirectToAdminIfNotLicensed();

			// Called for its side effect of computing and caching MaxAllowedContentLengthBytes on
			// the first request; the return value is discarded.
			GetMaxRequestLengthBytes(((System.Web.HttpApplication)sender).Context);
		}

		/// <summary>
		/// Collects request details for logging, reports SQL connections left open on this thread,
		/// forces no-cache headers on listed paths and, for requests with an application id, adds
		/// the cross-origin header.
		/// </summary>
		protected void Application_EndRequest(Object sender, EventArgs e)
		{
			var sbInfo = string.Empty;
			var applicationID = "";
			var userLogon = "";
			var userRole = "";
			Uri url = null;
			var httpContext = HttpContext.Current;
			if (httpContext != null)
			{
				// Any failure while reading the URL or items is ignored so the leak check below
				// still runs, with whatever values were filled before the failure.
				try
				{
					url = UrlResolver.GetClientRequestUrl(ContextConverter.Convert(httpContext).Request);
					sbInfo = Environment.NewLine + httpContext.Request.HttpMethod + ":" + url;
					applicationID = httpContext.Items[ContextConst.ApplicationId] as string ?? "";
					userLogon = httpContext.Items[ContextConst.SessionUser] as string ?? "";
					userRole = httpContext.Items[ContextConst.SessionRole] as string ?? "";
				}
				catch
				{
				}
			}

			// Counts the connections tracked on this thread, using the tracking enabled in
			// Application_Start. A positive count is logged as a leak with the method, URL and the
			// text returned by ClearCurrentThreadOpenConnectionsTracking.
			var openConnectionsCount = Connection.GetCurrentThreadOpenConnectionsCount();
			if (openConnectionsCount > 0)
			{
				var additionalInfo = Environment.NewLine + Connection.ClearCurrentThreadOpenConnectionsTracking();
				_logger.LogError(ErrorCode.SQLConnectionsLeaked.ToString(), SubSystemID.AppServer_105, LoggingContext.FromParameters(applicationID, applicationID + ":" + userLogon, userRole),
					new Exception(S._S("SQL Connection(s) leaked:{0}.{1}{2}", new object[] { openConnectionsCount, sbInfo, additionalInfo })));
			}

			if (httpContext != null)
			{
				var requestPath = url?.AbsolutePath;
				if (!string.IsNullOrEmpty(requestPath))
				{
					var noCacheRequest = false;
					// Patterns match case-insensitively, either at the end of the path or followed
					// by a slash later in it.
					string[] noCacheRequestPatterns = {
						"/AdminUI/WorkspaceLoader.aspx",
						"/Default.aspx",
						"/Modules/BusinessValueDashboard/production/app.json",
						"/Modules/DiscoveryConfiguration/DirectRouter/Index",
						"/Modules/DiscoveryConfiguration/production/app.json",
						"/Modules/DiscoveryConfiguration/production/resources/font-awesome/fonts/fontawesomewebfont.woff2",
						"/SocialIT/scripts/SignalRInclude.html",
						"/WorkspaceLoader.aspx",
						"/handlers/ChangeCalendarHandler/ChangeCalendarHandler.ashx",
						"/handlers/GetBuildVersion.ashx",
						".asmx",
						".svc",
						"GridDataHandler.ashx",
						"GridDataHandler2.ashx",
					};
					// Stops at the first match. Example: "/x/GridDataHandler.ashx/page" ends with
					// no pattern but contains "GridDataHandler.ashx/" after index 0, so it is
					// marked no-cache; "/x/service.asmx" matches by suffix.
					for (var i = 0; i < noCacheRequestPatterns.Length && !noCacheRequest; i++)
					{
						noCacheRequest = requestPath.EndsWith(noCacheRequestPatterns[i], StringComparison.InvariantCultureIgnoreCase) || requestPath.IndexOf(noCacheRequestPatterns[i] + "/", StringComparison.InvariantCultureIgnoreCase) > 0;
					}
					if (noCacheRequest)
					{
						try
						{
							var response = httpContext.Response;
							response.Cache.SetCacheability(HttpCacheability.NoCache);
							response.Cache.AppendCacheExtension("no-store, must-revalidate");
							if (!HttpResponseCompat.HeadersWritten(response))
							{
								response.AppendHeader("Pragma", "no-cache");
								response.AppendHeader("Expires", "0");
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(SubSystemID.AppServer_105, LoggingContext.FromParameters(applicationID, applicationID + ":" + userLogon, userRole),
							ex);
						}
					}
				}
			}

			// If authentication succeeded then apply Header Access-Control-Allow-Origin to support crossdomain ajax requests
			if (!string.IsNullOrEmpty(applicationID) && !HttpResponseCompat.HeadersWritten(httpContext.Response))
			{
				// applicationID comes from the request items read above; any failure here is
				// swallowed so the response finishes normally.
				try
				{
					var context = new CurrentRequest(ContextConverter.Convert(httpContext).Request);
					if (context.SessionContext != null)
					{
						var globalConstant = DataLayer.GlobalConstants.getGlobalConstantByName("AccessControlAllowOrigin", context.SessionContext, false);
						// A missing constant or any value other than the exact text "False"
						// enables the header. It names as allowed origin the request scheme,
						// "://", the application id and a trailing slash.
						if (globalConstant == null || globalConstant.Value != "False")
						{
							var scheme = httpContext.Request.IsSecureConnection ? "https" : "http";
							httpContext.Response.AppendHeader("Access-Control-Allow-Origin", scheme + "://" + applicationID + "/");
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Shutdown order: stop licensing, dispose the Logger instance, log through _logger, and
		/// run each background task one last time on this thread. It then flushes log buffers,
		/// disposes the cache and finally the sync controller.
		/// </summary>
		protected void Application_End(Object sender, EventArgs e)
		{
			License.Stop();
			Logger.Instance.Dispose();
			_logger.LogInfo(SubSystemID.AppServer_100, new LoggingContext(LogAccess.SystemLoggingAppName), "Server shutdown");
			foreach (var task in _tasks)
			{
				try
				{
					// The using block disposes the timer even when the final run throws; the
					// exception is logged and the loop moves on to the next task.
					using (task)
					{
						task.ExecuteImmediately();
					}
				}
				catch (Exception ex)
				{
					_logger.LogError(SubSystemID.AppServer_100, new LoggingContext(LogAccess.SystemLoggingAppName), ex, "Server shutdown task termination failure");
				}
			}
			_tasks.Clear();

			_logger.FlushLogBuffers();
			HeatCacheController.Dispose();

			try
			{
				// Disposal errors are logged rather than rethrown, since this is the last shutdown
				// step.
				SyncController.Dispose();
			}
			catch (Exception ex)
			{
				_logger.LogError(SubSystemID.Contract_173, LoggingContext.FromParameters(LogAccess.SystemLoggingAppName), ex);
			}
		}

		/// <summary>
		/// Wiring runs in dependency order: telemetry and the logging service name first, then the
		/// in-memory cache that later steps and the background tasks read. Proxies, localization
		/// and module filtering follow, then timers, routing and dependency injection, cookies, and
		/// encoder settings.
		/// </summary>
		protected void Application_Start(Object sender, EventArgs e)
		{
			var telemetryLogger = new TelemetryLogger();

			AppdomainTelemetryUtil.StartServerTelemetry("AppServer", telemetryLogger);
			_logger.TelemetryInstance = telemetryLogger;
			LogAccess.LoggingServiceName = "AppServer";

			Management.ManagementInstance.SetImpl(new FarmServer());
			var inMemoryCacheConfigSection = (InMemoryCacheConfigurationSection)ConfigurationManager.GetSection("InMemoryCacheConfiguration");
			// Builds the in-memory cache from the InMemoryCacheConfiguration section;
			// RetrieveTenantModules and GetTenantUnoConfiguration read it through
			// HeatCacheController.Cache.
			HeatCacheController.Initialize(new HeatCacheBuilder().CreateCache(inMemoryCacheConfigSection));

			// Initialize proxy
			ServiceFactory.GetService<IConfigServiceAPI>();
			// Tenant lookups made by metadata code are resolved through the management
			// configuration.
			MetaDataDefinition.TenantUtility.GetActiveTenantById = ManagementInstance.GetConfiguration;
			MetaDataDefinition.MetaCompatibilityController.Initialize(new AppServerMetaCompatibilityImplementer());

			SingleTaskController.PoolStartDateTime = DateTime.UtcNow;
			// Enables the per-thread connection tracking that Application_EndRequest reads.
			Connection.EnableConnectionLeakTracking();
			SaaS.Shared.SMString.StringLocalizator = new S();
			XmlConfigurator.Configure();
			// Exposes the application root folder to log4net as the ServerRoot property, after
			// XmlConfigurator has loaded the logging configuration.
			log4net.GlobalContext.Properties["ServerRoot"] = System.Web.Hosting.HostingEnvironment.MapPath("~/");
			_logger.LogInfo(SubSystemID.AppServer_100, new LoggingContext(LogAccess.SystemLoggingAppName), "Server startup");
			System.Web.Hosting.HostingEnvironment.RegisterVirtualPathProvider(new VirtualScriptProvider());
			System.Web.Hosting.HostingEnvironment.RegisterVirtualPathProvider(new VirtualCssProvider());
			ScriptHost.SetupScriptProvider();
			LocalizationCultureRetriever.SetSupportedLanguagePacksHandler(LocalizationController.GetSupportedCultures);
			LocalizationCultureRetriever.SetLanguagePackByCultureHandler(Localization.GetLanguagePackByCulture);
			// Module filtering gets this instance's RetrieveTenantModules and a licence check
			// evaluated at each call.
			ModuleMetaDataFilter.Instance.Initialize(RetrieveTenantModules, () => License.Controller.IsLicensed);

			// Intervals are in seconds, and each timer first fires one full interval after start.
			// Sessions run every 20 minutes, business rules every 24 hours (86,400 s), implicit
			// logouts every 5 minutes, and log rollover every 60 seconds, reusing the server-list
			// cache constant.
			_tasks.Add(new TaskInfo(CleanUpExpiredSessions, 1200, null, "Expired sessions clean-up"));
			_tasks.Add(new TaskInfo(BusinessRuleGC, 24 * 60 * 60, null, "Expired business rules clean-up"));
			_tasks.Add(new TaskInfo(WriteImplicitLogoutInfo, 300, null, "Logout expired sessions"));
			_tasks.Add(new TaskInfo(RolloverLogs, ActiveServersCachingExpirationInSeconds, null, "Rollover log file"));
			if (OIDCConfig.IsOpenIDConnectEnabled())
			{
				// Token clean-up is scheduled only when OpenID Connect is enabled at this point;
				// enabling it later adds no timer here.
				_tasks.Add(new TaskInfo(CleanUpOIDCTokens, 1200, null, "Expired OIDC tokens clean-up"));
			}

			RegisterMVC();

			NinjectUtils.RegisterModules(null);
			// Runs after the static constructor has read SecureCookies, which sets the secure flag
			// passed for every cookie.
			RegisterCookies();

			AntiForgeryConfig.SuppressXFrameOptionsHeader = true; //cross domain grid and other elements

			// Landscape configuration is resolved per tenant id on demand through
			// GetTenantUnoConfiguration.
			UnoConfigProvider.Instance.Initialize(t => GetTenantUnoConfiguration(t));
			// Set Lower Code Charts as safe
			AntiXssEncoder.MarkAsSafe(LowerCodeCharts.BasicLatin | LowerCodeCharts.C1ControlsAndLatin1Supplement
				| LowerCodeCharts.LatinExtendedA | LowerCodeCharts.LatinExtendedB
				| LowerCodeCharts.IpaExtensions | LowerCodeCharts.SpacingModifierLetters
				| LowerCodeCharts.CombiningDiacriticalMarks | LowerCodeCharts.Cyrillic | LowerCodeCharts.CyrillicSupplement,
				LowerMidCodeCharts.None, MidCodeCharts.None,
				UpperMidCodeCharts.CyrillicExtendedA | UpperMidCodeCharts.CjkRadicalsSupplement | UpperMidCodeCharts.CjkSymbolsAndPunctuation | UpperMidCodeCharts.Hiragana
				| UpperMidCodeCharts.Katakana | UpperMidCodeCharts.KatakanaPhoneticExtensions | UpperMidCodeCharts.CjkUnifiedIdeographs | UpperMidCodeCharts.CyrillicExtendedB
				| UpperMidCodeCharts.ModifierToneLetters | UpperMidCodeCharts.LatinExtendedD,
				UpperCodeCharts.None);
			_logger.LogInfo(SubSystemID.AppServer_100, new LoggingContext(LogAccess.SystemLoggingAppName), "Application_Start completed");
		}

		/// <summary>
		/// Web API and MVC registration. Attribute routes are mapped before the OData and
		/// convention routes are added, and earlier routes in a table are tried first.
		/// </summary>
		private void RegisterMVC()
		{
			GlobalConfiguration.Configuration.EnableDependencyInjection();
			MVCUtils.EnableModulesSupport();

			GlobalConfiguration.Configuration.MapHttpAttributeRoutes();
			RouteTable.Routes.MapMvcAttributeRoutes();

			MVCUtils.RegisterODataRoutes(GlobalConfiguration.Configuration);

			GlobalConfiguration.Configure(WebApiConfig.Register);
			AreaRegistration.RegisterAllAreas();
			MVCUtils.RegisterGlobalFilters(GlobalFilters.Filters);
			MVCUtils.RegisterRoutes(RouteTable.Routes);
			MVCUtils.RegisterBundles(BundleTable.Bundles);
			GlobalConfiguration.Configure(MVCUtils.Configure);

			// Stops MVC from emitting its version response header.
			MvcHandler.DisableMvcResponseHeader = true;

		}

		/// <summary>
		/// The anti-forgery cookie name is assigned before it is registered. The first group goes
		/// through RegisterSecureCookie and the second through RegisterScriptCookie, all with the
		/// SecureCookies value.
		/// </summary>
		private void RegisterCookies()
		{
			var secure = SecureCookies;
			AntiForgeryConfig.CookieName = ContextConst.AspDotNetAntiForgeryCookie;

			CookieController.RegisterSecureCookie(AntiForgeryConfig.CookieName, secure);
			CookieController.RegisterSecureCookie(ContextConst.SidCookie, secure, true);
			CookieController.RegisterSecureCookie(ContextConst.UserSettingsCookie, secure);
			CookieController.RegisterSecureCookie(SsoAuthenticationConfiguration.RelayStateCookieName, secure);
			CookieController.RegisterSecureCookie(SsoAuthenticationConfiguration.OIDCAuthStateCookieName, secure);
			CookieController.RegisterSecureCookie("OpsProject", secure);

			//register scripts for below identified cookies
			CookieController.RegisterScriptCookie(ContextConst.CultureCookie, secure);
			CookieController.RegisterScriptCookie(ContextConst.SessionActiveCookie, secure);
			CookieController.RegisterScriptCookie(ContextConst.RenewalCsrfTokenCookie, secure);
			CookieController.RegisterScriptCookie(ContextConst.ReferrerUrlCookie, secure);
			CookieController.RegisterScriptCookie(ContextConst.FrameLoginCookie, secure);
		}

		/// <summary>
		/// Returns the smaller of the IIS request-filtering limit and the httpRuntime limit, and
		/// caches it after the first positive result. A limit that cannot be read stays
		/// long.MaxValue and so does not lower the minimum.
		/// </summary>
		public static long GetMaxRequestLengthBytes(HttpContext httpContext)
		{
			if (MaxAllowedContentLengthBytes > 0)
			{
				return MaxAllowedContentLengthBytes;
			}

			var serverSoftware = httpContext.Request.ServerVariables["SERVER_SOFTWARE"];
			var iisMax = long.MaxValue;
			var httpMax = long.MaxValue;

			// MaxAllowedContentLengthBytes unsupported on IIS6
			if (serverSoftware.StartsWith("Microsoft-IIS/") && Version.TryParse(serverSoftware.Substring("Microsoft-IIS/".Length), out var iisVersion) && iisVersion.Major >= 7)
			{
				iisMax = GetMaxFromServer();
			}

			if (ConfigurationManager.GetSection("system.web/httpRuntime") is HttpRuntimeSection httpRuntimeSection)
			{
				// maxRequestLength is in kilobytes: 4096 becomes 4,194,304 bytes, and with an IIS
				// limit of 30,000,000 the result is 4,194,304.
				httpMax = httpRuntimeSection.MaxRequestLength * 1024;
			}

			// return MaxAllowedContentLength in bytes the length is stored in Kilobytes.
			MaxAllowedContentLengthBytes = Math.Min(httpMax, iisMax);
			return MaxAllowedContentLengthBytes;
		}

		/// <summary>
		/// Notifies all other application servers to reset the cache.
		/// </summary>
		public static void ResetRuntimeCacheByKey(IEnumerable<string> keys)
		{
			// Logs before any check. Reading ServersToNotify here may itself trigger a refresh of
			// the peer list.
			_logger.LogDebug(null, SubSystemID.AppServer_103, LoggingContext.FromParameters(LogAccess.SystemLoggingAppName), "Notifying " + string.Join(",", ServersToNotify) + " to reset cache keys " + String.Join(", ", keys) + ".");
			// Returns without notifying while this thread holds an open database transaction, and
			// also when there are no keys.
			if (Connection.IsCurrentThreadHasOpenTransaction())
			{
				_logger.LogError(null, SubSystemID.AppServer_103, LoggingContext.FromParameters(LogAccess.SystemLoggingAppName), new Exception("Cache reset notification called with open database transaction. So returning back"));
				return;
			}
			else if (!keys.Any())
			{
				return;
			}

			var applicationId = string.Empty;
			// Outside a request the context is null, so the application id stays empty.
			var httpContext = ContextConverter.Convert(HttpContext.Current);
			if (httpContext != null)
			{
				_logger.LogDebug(SubSystemID.AppServer_103, LoggingContext.FromHttpContext(httpContext), "Notifying " + String.Join(", ", ServersToNotify) + " to reset cache keys " + String.Join(", ", keys) + ".");
				applicationId = httpContext.Items[ContextConst.ApplicationId] as string ?? "";
			}

			// The executer invokes this per target with the service URL it built. A new SOAP
			// client is created and disposed for each call, redirects are followed, and each
			// parameter must be a string because of the direct cast.
			Func<string, object[], object> actionImpl = (serviceUrl, parameters) =>
				{
					using (var service = new SaaS.WebUI.CacheControlClient.CacheControl())
					{
						service.Url = serviceUrl;
						service.AllowAutoRedirect = true;
						service.ResetRuntimeCacheByKey(parameters.Select(param => (string)param).ToArray());
					}

					return null;
				};

			// Servers is read from ServersToNotify again here and may differ from the list logged
			// above if a refresh happened between reads.
			var actionExecuter = new AsyncServiceCacheResetActionExecuter
				{
					// Config
					Servers = ServersToNotify,
					Action = actionImpl,
					ActionName = nameof(ResetRuntimeCacheByKey),
					ApplicationId = applicationId,
					ServicePath = VirtualPathUtility.ToAbsolute("~/services/cachecontrol.asmx"),
					EmptyActionDescription = new EmptyActionDescription(),
					ThrottlingContainer = NotifyCacheResetNotificationOutboundThrottlingContainer.Instance,
					UseHttpsForAppServerCommunication = UseHttpsForAppServerCommunication,
					FinalLogMessage = "Notifying " + string.Join(",", ServersToNotify) + " to reset cache keys " + String.Join(", ", keys) + ".",
				};

			// keys is materialized into an array here after being enumerated several times above
			// for logging and the emptiness check.
			actionExecuter.ResetCache(keys.ToArray());
		}

		/// <summary>
		/// Notifies all other application servers to reset the cache.
		/// </summary>
		public static void ResetRuntimeCacheByRule(IEnumerable<HeatCacheResetRule> rules)
		{
			// Each rule is serialized to JSON for the log messages and again for the payload sent
			// to the other servers.
			_logger.LogDebug(SubSystemID.AppServer_103, LoggingContext.FromParameters(LogAccess.SystemLoggingAppName), "Notifying " + String.Join(",", ServersToNotify) + " to reset cache keys by rules with the start patterns " + String.Join(",", rules.Select(r => JsonSerializer.Instance.Serialize(r))) + ".");
			// Inside an open database transaction only an error is logged before execution
			// continues; an empty rule set returns without notifying.
			if (Connection.IsCurrentThreadHasOpenTransaction())
			{
				_logger.LogError(null, SubSystemID.AppServer_103, LoggingContext.FromParameters(LogAccess.SystemLoggingAppName), new Exception("Cache reset notification called with open database transaction."));
			}
			else if (!rules.Any())
			{
				return;
			}

			var applicationId = string.Empty;
			var httpContext = ContextConverter.Convert(HttpContext.Current);
			if (httpContext != null)
			{
				_logger.LogDebug(SubSystemID.AppServer_103, LoggingContext.FromHttpContext(httpContext), "Notifying " + String.Join(", ", ServersToNotify) + " to reset cache keys by rules with the start patterns " + String.Join(",", rules.Select(r => JsonSerializer.Instance.Serialize(r))) + ".");
				applicationId = httpContext.Items[ContextConst.ApplicationId] as string ?? "";
			}

			Func<string, object[], object> actionImpl = (serviceUrl, parameters) =>
				{
					// Skips the service call when the executer passes no parameters; otherwise the
					// parameters go through an as cast, so any non-string becomes null.
					if ((parameters != null) && (parameters.Length > 0))
					{
						using (var service = new SaaS.WebUI.CacheControlClient.CacheControl())
						{
							service.Url = serviceUrl;
							service.AllowAutoRedirect = true;
							service.ResetRuntimeCacheByRule(parameters.Select(p => p as string).ToArray());
						}
					}

					return null;
				};

			// Serialized once here for the payload handed to the executer.
			var serializedRules = rules.Select(r => JsonSerializer.Instance.Serialize(r)).ToArray();
			var actionExecuter = new AsyncServiceCacheResetActionExecuter
				{
					// Config
					Servers = ServersToNotify,
					Action = actionImpl,
					ActionName = nameof(ResetRuntimeCacheByRule),
					ApplicationId = applicationId,
					ServicePath = VirtualPathUtility.ToAbsolute("~/services/cachecontrol.asmx"),
					EmptyActionDescription = new EmptyActionDescription(),
					ThrottlingContainer = NotifyCacheResetNotificationOutboundThrottlingContainer.Instance,
					UseHttpsForAppServerCommunication = UseHttpsForAppServerCommunication,
					FinalLogMessage = "Notifying " + String.Join(",", ServersToNotify) + " to reset cache keys by rules with the start patterns " + String.Join(",", rules.Select(r => JsonSerializer.Instance.Serialize(r))) + ".",

					// Business Logic
					ActionStrategiesFactory = new ResetRuntimeCacheActionStrategiesFactory(NotifyCacheResetNotificationOutboundThrottlingContainer.Instance.ThrottlingConfiguration),
				};

			actionExecuter.ResetCache(serializedRules);
		}

		/// <summary>
		/// Classifies a failed cache reset call, adds the host to the critical or non-critical bag,
		/// logs the failure and increments the tenant NotificationFailed counter.
		/// </summary>
		private static void OnResetRuntimeCacheServiceCallActionFailed(ConcurrentBag<string> criticalErrorHosts,
			ConcurrentBag<string> errorHosts,
			Exception error,
			string webHost,
			string svcUrl,
			IThrottlingConfiguration throttlingConfiguration,
			string applicationId)
		{
			bool critical;
			// TimeoutException and WebException statuses not listed are non-critical. A connect
			// failure is critical only for an aborted, reset, timed-out or refused socket, while
			// protocol error, closed connection, web timeout and any non-web exception are
			// critical. Example: a ConnectFailure without an inner SocketException falls back to
			// SocketError.SocketError and is non-critical.
			switch (error)
			{
				case TimeoutException _:
					critical = false;
					break;
				case WebException connectException
					when connectException.Status == WebExceptionStatus.ConnectFailure:
					var socketErrorCode = (connectException.InnerException as SocketException)?.SocketErrorCode ?? SocketError.SocketError;
					critical = socketErrorCode == SocketError.ConnectionAborted
						|| socketErrorCode == SocketError.ConnectionReset
						|| socketErrorCode == SocketError.TimedOut
						|| socketErrorCode == SocketError.ConnectionRefused;
					break;
				case WebException webException
					when webException.Status == WebExceptionStatus.ProtocolError
					|| webException.Status == WebExceptionStatus.ConnectionClosed
					|| webException.Status == WebExceptionStatus.Timeout:
					critical = true;
					break;
				case WebException _:
					critical = false;
					break;
				default:
					critical = true;
					break;
			}
			(critical ? criticalErrorHosts : errorHosts).Add(webHost);

			var loggingContext = LoggingContext.FromParameters(LogAccess.SystemLoggingAppName);
			// Timeouts are logged as warnings that quote the configured expected timeout in
			// milliseconds; every other error is logged as an error with the service URL.
			if (error is TimeoutException)
			{
				var message = $"{svcUrl}: HEAT.Throttling.Outbound request timed out after {throttlingConfiguration.ResetRuntimeCacheExpectedTimeout}ms. The message will be retried.";
				_logger.LogWarn(SubSystemID.AppServer_103, loggingContext, error, message);
			}
			else
			{
				_logger.LogError(SubSystemID.AppServer_103, loggingContext, error, svcUrl);
			}
			RollupTenantCounter.AddCount(applicationId, TenantCounterObject.AppRequests, "NotificationFailed");
		}

		/// <summary>
		/// Timer callback: for each distinct attached application id, removes expired sessions
		/// through the config service, then clears the cached session info of each expired session
		/// id returned.
		/// </summary>
		private static void CleanUpExpiredSessions(object state)
		{
			var distinctApps = ODB.GetAttachedApplicationIds().Distinct();

			var configService = ServiceFactory.GetService<IConfigServiceAPI>();

			foreach (var applicationId in distinctApps)
			{
				try
				{
					configService.RemoveAllExpiredSessions(applicationId);

					var expiredSessionIds = ODB.GetExpiredSessions(applicationId);
					if (expiredSessionIds != null)
					{
						foreach (var sessionId in expiredSessionIds)
						{
							SessionInfo.ClearCache(applicationId, sessionId);
						}
					}
				}
				catch (Exception exception)
				{
					// A SOAP fault for one application skips to the next; any other exception ends
					// this run and is logged by TaskInfo.Execute.
					if (exception is System.Web.Services.Protocols.SoapException)
						continue;
					throw;
				}
			}
		}

		private static void BusinessRuleGC(object state)
		{
			// There is no per-application catch, so an exception stops the loop for the remaining
			// applications in this run, and TaskInfo.Execute logs it.
			var distinctApps = ODB.GetAttachedApplicationIds();
			foreach (var applicationId in distinctApps)
				BusinessRule.CleanUpExpiredRecords(applicationId);
		}

		private static void WriteImplicitLogoutInfo(object state)
		{
			RequestLoggingModule.WriteImplicitLogoutCacheEntries();
		}

		private static void RolloverLogs(object state)
		{
			_logger.RolloverLogs();
		}

		public static void TenantIdsCacheUpdate(object state)
		{
			ApplicationIdCache.UpdateCachedIds();
		}

		/// <summary>
		/// Clears expired OpenID tokens through the config service; scheduled only when OpenID
		/// Connect was enabled at start.
		/// </summary>
		private static void CleanUpOIDCTokens(object state) => ServiceFactory.GetService<IConfigServiceAPI>().CleanUpOpenIDTokens();

		/// <summary>
		/// Returns the tenant's disabled module items, loading them from the config service on a
		/// cache miss and caching them. Licence data goes to the service only when
		/// applyLicenseFiltering is true; otherwise info stays null.
		/// </summary>
		public IEnumerable<TenantModuleItemRecord> RetrieveTenantModules(ISessionContext context, bool applyLicenseFiltering, string bundleName, List<string> allowedAddOns)
		{
			AccessPolicyLicenseInfo info = null;
			if (applyLicenseFiltering)
			{
				info = new AccessPolicyLicenseInfo
				{
					BundleName = bundleName,
					AllowedAddOns = allowedAddOns.ToArray()
				};
			}

			// The key depends only on the application id, so whichever arguments first fill the
			// entry decide what later calls receive until the entry is removed.
			var cacheKey = new HeatCacheKey(HeatCacheItemType.TenantModuleItemRecords, context.ApplicationID(), "_TenantModuleItemRecorda");
			var items = HeatCacheController.Cache.GetValue<List<TenantModuleItemRecord>>(cacheKey);
			if (items == null)
			{
				// The returned array's Length presizes the list, and each item is copied field by
				// field into a TenantModuleItemRecord.
				var disabledItems = ServiceFactory.GetService<IConfigServiceAPI>().GetTenantDisabledModuleItems(context.ApplicationID(), info);
				items = new List<TenantModuleItemRecord>(disabledItems.Length);
				foreach (var item in disabledItems)
				{
					var newItem = new TenantModuleItemRecord
					{
						Name = item.Name,
						ItemType = item.ItemType,
						IncludeSubtypes = item.IncludeSubtypes,
						ModuleName = item.ModuleName,
						LicenseKey = item.LicenseKey,
						ModuleStateId = item.ModuleStateId
					};
					items.Add(newItem);
				}

				HeatCacheController.Cache.Insert(cacheKey, items, new DefaultCacheConfiguration());
			}

			return items;
		}

		/// <summary>
		/// Looks up the tenant's management settings in the cache by the key's TenantId and falls
		/// back to ManagementInstance.GetConfiguration on a miss. Returns null when neither yields
		/// settings.
		/// </summary>
		private static IUnoLandscape GetTenantUnoConfiguration(string tenantId)
		{
			var settingsKey = HeatCacheKeyFactory.GetTenantSettingsKey(tenantId, HeatCacheKeyFactory.TenantSettingsType.Management);
			if (!HeatCacheController.Cache.TryGetValue<TenantConfig>(settingsKey.TenantId, out var tenantSettings))
			{
				tenantSettings = ManagementInstance.GetConfiguration(tenantId);
			}

			if (tenantSettings == null)
			{
				return null;
			}

			return tenantSettings.UnoLandscape;
		}

		/// <summary>
		/// Must be cached for client calls for this ApplicationContext.
		/// </summary>
		/// <returns>Server List.</returns>
		private static List<string> GetActiveServers()
		{
			// A case-insensitive set of names for this machine: its IP addresses, host name,
			// localhost and the IPv4 and IPv6 loopbacks; the set ignores the repeated host name.
			var localHostAliases = new HashSet<string>(Dns.GetHostAddresses(Dns.GetHostName()).Select(a => a.ToString()), StringComparer.OrdinalIgnoreCase)
			{
				Dns.GetHostName(),
				"localhost",
				"127.0.0.1",
				"::1",
				Dns.GetHostName(),
			};

			IPHostEntry localHostEntry = null;
			try
			{
				_logger.LogDebug(SubSystemID.Contract_118, LoggingContext.FromParameters(LogAccess.SystemLoggingAppName), Dns.GetHostName());
				// A DNS lookup failure is logged and tolerated; when a host entry name is found,
				// it becomes one more alias.
				localHostEntry = Dns.GetHostEntry(Dns.GetHostName());
				_logger.LogInfo(null, SubSystemID.Contract_118, LoggingContext.FromParameters(LogAccess.SystemLoggingAppName), localHostEntry.ToString());
			}
			catch (Exception ex)
			{
				_logger.LogError(null, SubSystemID.Contract_118, LoggingContext.FromParameters(LogAccess.SystemLoggingAppName), ex, "Error getting Dns.GetHostEntry!");
			}
			if (!string.IsNullOrEmpty(localHostEntry?.HostName))
			{
				localHostAliases.Add(localHostEntry.HostName);
			}

			// Returns each active server host name from the config service except those in the
			// alias set, so entries naming this machine are excluded. Example: servers web1 and
			// web2 queried from web1 leave only web2.
			return ServiceFactory.GetService<IConfigServiceAPI>()
				.GetActiveServers()
				.Select(w => w.HostName)
				.Where(h => !localHostAliases.Contains(h))
				.ToList();
		}

		/// <summary>
		/// Uses bool.TryParse, which ignores case and surrounding whitespace; a missing or
		/// unparsable value gives false.
		/// </summary>
		private static bool GetBooleanAppSetting(string name)
		{
			if (bool.TryParse(ConfigurationManager.AppSettings[name], out var result))
			{
				return result;
			}
			return false;
		}

		/// <summary>
		/// Reads maxAllowedContentLength from the raw system.webServer XML of the current
		/// application's configuration, with DTD processing prohibited and no resolver, and returns
		/// the first match. Any exception yields long.MaxValue; an unparsable attribute yields 0
		/// because TryParse writes 0 on failure.
		/// </summary>
		private static long GetMaxFromServer()
		{
			var max = long.MaxValue;
			try
			{
				foreach (ConfigurationSection configSection in WebConfigurationManager.OpenWebConfiguration(System.Web.HttpContext.Current.Request.ApplicationPath).Sections)
				{
					if (configSection.SectionInformation.Name == "system.webServer")
					{
						using var reader = new XmlTextReader(configSection.SectionInformation.GetRawXml(), XmlNodeType.Element, null) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
						var document = new XPathDocument(reader);
						var iterator = document.CreateNavigator().Select("/system.webServer/security/requestFiltering/requestLimits/@maxAllowedContentLength");
						while (iterator.MoveNext())
						{
							long.TryParse(iterator.Current.Value, out max);
							return max;
						}
					}
				}
			}
			catch { }
			return max;
		}

		/// <summary>
		/// Writes an entry to the Windows Application event log under the given source. An empty
		/// message or source throws ArgumentNullException; it returns false when that log does not
		/// exist or writing fails, and true otherwise.
		/// </summary>
		private static bool WriteEventLog(string message, string source, System.Diagnostics.EventLogEntryType entryType, int eventId = 0)
		{
			var logLogName = "Application";
			if (string.IsNullOrEmpty(message) || string.IsNullOrEmpty(source))
			{
				throw new ArgumentNullException();
			}
			if (!EventLog.Exists(logLogName))
			{
				// event log does not yet exist so we can't write the log
				return false;
			}
			try
			{
				var eventLog = new EventLog(logLogName);
				eventLog.Source = source;
				eventLog.WriteEntry(message, entryType, eventId);
				return true;
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Pairs a callback with a System.Threading.Timer; the timer carries this instance as its
		/// state, and the static Execute unwraps it.
		/// </summary>
		private sealed class TaskInfo : IDisposable
		{
			private readonly TimerCallback _task;
			private readonly object _state;
			private readonly string _description;
			private Timer _timer;

			public TaskInfo(TimerCallback task, int timerIntervalInSeconds, object state, string description)
			{
				_task = task;
				_state = state;
				_description = description;
				// Due time and period are both the interval, so the first run comes one interval
				// after creation, not at once; seconds are converted to milliseconds.
				_timer = new Timer(Execute, this, timerIntervalInSeconds * 1000, timerIntervalInSeconds * 1000);
			}

			public void Dispose()
			{
				_timer.Dispose();
			}

			/// <summary>
			/// Runs the callback on the calling thread without the exception handling Execute
			/// provides, so callers must catch.
			/// </summary>
			public void ExecuteImmediately()
			{
				_task(_state);
			}

			private static void Execute(object state)
			{
				if (!(state is TaskInfo taskInfo))
				{
					return;
				}

				// Exceptions are caught and logged with the task description, since one escaping a
				// thread-pool timer callback would terminate the process.
				try
				{
					taskInfo._task(taskInfo._state);
				}
				catch (Exception ex)
				{
					_logger.LogError(SubSystemID.AppServer_104, new LoggingContext(LogAccess.SystemLoggingAppName), ex,
						"Task failure:" + taskInfo._description);
				}
			}
		}

		private sealed class LoggerConfigurationService { }
	}
}
