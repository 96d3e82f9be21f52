/*
 * Diagnostic page that shows SSO log entries for the provider named in the ProviderName query
 * string. In request mode, when the hidden isResponseMode field does not parse as true, it replays
 * the redirect to the provider against a fake HTTP context with debug logging, saves and shows the
 * captured entries, and offers a button for the real redirect with diagnostics. In response mode
 * it reads the stored entries instead. Log JSON posted in logData is URL-decoded, re-serialized
 * and exposed as ResponseLogJsonArr. Both arrays default to "[]".
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;
using DataLayer;
using HEAT.Legacy.Authentication.Sso;
using DataLayer.Security.Sso;
using System.Web.UI.HtmlControls;
using HEAT.Legacy.Authentication.Sso.Utils;
using HEAT.Legacy.Authentication.Sso.Logging;
using System.Text;

namespace SaaS.WebUI.Handlers.Sso
{
	public partial class SsoProviderLog : System.Web.UI.Page
	{
		private StringBuilder logArr = new StringBuilder(1000);

		public SsoProviderLog()
		{
			RequestLogJsonArr = "[]";
			ResponseLogJsonArr = "[]";
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			((Main)Master).UseLoaderConfig = true;
			HttpContext aspContext = this.Context;

			string providerName = aspContext.Request.QueryString["ProviderName"];
			bool isResponseModeValue;
			// An empty or unparsable field leaves the value false, which selects request mode.
			bool.TryParse(isResponseMode.Value, out isResponseModeValue);
			var serverContext = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);

			WriteLogItems(providerName, isResponseModeValue, new SessionContext(serverContext), aspContext);
		}

		private void WriteLogItems(string providerName, bool isResponseMode, ISessionContext sessionContext, HttpContext context)
		{
			ClientSsoLogItem [] logItems = null;
			bool isRequestMode = !isResponseMode;
			// The redirect button is shown only in request mode.
			RedirectButton.Visible = isRequestMode;
			if (isRequestMode)
				{
					logItems = FakeRedirectToProviderPage(providerName, sessionContext, context);
				}
			else
				{
					logItems = DebugLogStorage.ReadSsoLoggedItems(providerName, sessionContext);					
				}
			
			if (logItems != null)
			{
				var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

				// In either mode the entries go to RequestLogJsonArr; a null result keeps the "[]"
				// default.
				RequestLogJsonArr = serializer.Serialize(logItems);
			}

			string responseLogParam = logData.Value;
			if (!string.IsNullOrEmpty(responseLogParam))
				{
					string binLogArrAsString = System.Web.HttpUtility.UrlDecode(responseLogParam);
					// MaxJsonLength is raised to int.MaxValue so that large posted logs are not
					// rejected.
					var responseSerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
					// Malformed posted JSON is ignored, which leaves ResponseLogJsonArr at "[]".
					try
						{
							ResponseLogJsonArr = responseSerializer.Serialize(responseSerializer.DeserializeObject(binLogArrAsString));
						}
					catch (ArgumentException)
						{
						}
					catch (InvalidOperationException)
						{
						}
				}			
		}

		private static ClientSsoLogItem[] FakeRedirectToProviderPage(string providerName, ISessionContext sessionContext, HttpContext context)
		{
			// Debug mode makes the login parameters produce loggable steps rather than a normal
			// sign-in.
			bool isDebugMode = true;			
			var serverContext = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);
			string applicationPath = (string)context.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(serverContext.Request, "~/");
			string baseUri = UrlResolver.ResolveServerUrl(serverContext.Request, "~/Login.aspx");
			HEAT.Legacy.Authentication.Sso.SsoLoginParameters ssoLoginParameters = new HEAT.Legacy.Authentication.Sso.SsoLoginParameters(sessionContext.ApplicationID(), sessionContext.SessionTZOffset(), sessionContext.TimezoneName(),
				applicationPath, 
				null, new HEAT.Legacy.Authentication.Sso.SsoLogin(null, providerName), baseUri, false, null, false, isDebugMode);

			// Redirects issued through this fake context do nothing, so the browser stays on this
			// page while the logger records the steps.
			HttpContextBase ctx = new FakeHttpContext();

			DebugErrorLogImpl debugloggger = new DebugErrorLogImpl();
            SsoLoginHandler.RedirectToProviderPage(ssoLoginParameters, debugloggger, ctx, serverContext);
			// The captured entries are stored for the provider and session, and they are returned
			// for display.
			return DebugLogStorage.SaveDebugLoggedItems(debugloggger, providerName, sessionContext);
		}

		protected void RedirectButton_Click(object sender, EventArgs e)
		{
			ISessionContext sessionContext = new SessionContext(SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current));
			string providerName = this.Context.Request.QueryString["ProviderName"];
			// Performs the real redirect to the provider with diagnostics for the provider named
			// in the query string.
			RedirectToDiagnosticsPage(providerName, sessionContext, this.Context);
		}

		private static void RedirectToDiagnosticsPage(string providerName, ISessionContext sessionContext, HttpContext context)
		{
			var serverContext = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);
			string baseUri = UrlResolver.ResolveServerUrl(serverContext.Request, "~/Login.aspx");
			// Diagnostics are requested for the same provider, tenant and time zone as the
			// session, with Login.aspx as the base URI.
			SsoLoginController.RedirectToProviderPageWithDiagnostics(providerName, sessionContext.ApplicationID(), sessionContext.SessionTZOffset(), sessionContext.TimezoneName(), baseUri, context);
		}

		public string RequestLogJsonArr { get; set; }

		public string ResponseLogJsonArr { get; set; }
		
	}
}
