// Stands in for the NTR remote-control gateway (appSetting RemoteControl.WebServiceUrl), an outside server that RemoteControl.NtrClient calls
// with the tenant's remote-control account as Basic credentials. Like it, this module checks the account (appSettings "NtrStandIn.Accounts",
// user:password pairs separated by ';'), opens a pending session on an unattended computer (GET unattended?computerId=&html5=, answering the
// operator's URL) and answers a session it opened as JSON (GET session?id=, 404 when unknown). web.config names this module, which answers
// the requests under /NtrStandIn/; sessions live in memory.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using RemoteControl;

namespace NtrRemoteControlStandIn
{
	public class NtrGatewayModule : IHttpModule
	{
		public const string PathPrefix = "/NtrStandIn/";

		private static readonly ConcurrentDictionary<string, NtrSession> Sessions = new ConcurrentDictionary<string, NtrSession>(StringComparer.OrdinalIgnoreCase);

		public void Init(HttpApplication application)
		{
			application.BeginRequest += (sender, e) =>
			{
				var context = ((HttpApplication)sender).Context;
				if (context.Request.Path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
				{
					ProcessRequest(context);
					((HttpApplication)sender).CompleteRequest();
				}
			};
		}

		public void Dispose()
		{
		}

		private static void ProcessRequest(HttpContext context)
		{
			string authorization = context.Request.Headers["Authorization"];
			string account = authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
				? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())) : null;
			if (account == null || !(ConfigurationManager.AppSettings["NtrStandIn.Accounts"] ?? string.Empty).Split(';').Contains(account))
			{
				context.Response.StatusCode = 401;
				context.Response.SuppressFormsAuthenticationRedirect = true;
				context.Response.Write("Invalid credentials");
				return;
			}

			string operation = context.Request.Path.Substring(PathPrefix.Length).Trim('/').ToLowerInvariant();
			if (operation == "unattended" && !string.IsNullOrEmpty(context.Request.QueryString["computerId"]))
			{
				var session = new NtrSession { SessionId = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(), State = NtrSessionState.Pending, StartDateTime = DateTime.UtcNow };
				Sessions[session.SessionId] = session;
				string html5 = context.Request.QueryString["html5"] == "true" ? "&html5=true" : string.Empty;
				context.Response.Write(context.Request.Url.GetLeftPart(UriPartial.Authority) + PathPrefix + "operator?session=" + session.SessionId
					+ "&computer=" + HttpUtility.UrlEncode(context.Request.QueryString["computerId"]) + html5);
				return;
			}

			NtrSession found;
			if (operation == "session" && Sessions.TryGetValue(context.Request.QueryString["id"] ?? string.Empty, out found))
			{
				context.Response.ContentType = "application/json";
				context.Response.Write(JsonConvert.SerializeObject(found));
				return;
			}

			context.Response.StatusCode = 404;
			context.Response.Write("Not found");
		}
	}
}
