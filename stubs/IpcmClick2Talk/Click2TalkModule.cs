// Stands in for the IPCM (HEAT Voice) telephony server's Click2Talk SOAP service (urn:Click2Talk, RPC/encoded), an outside server that
// IPCMServiceProxy.Click2Talk calls at the appSetting IPCM.Url with the IPCM.LoginID account. Like it, this module asks for Basic
// credentials (appSettings "IpcmStandIn.Accounts", user:password pairs separated by ';'), lists its voice applications (appSetting
// "IpcmStandIn.Applications", separated by ';'), starts a click-to-talk call of a known application to the user's phone (InitC2TRequest,
// Code 0 and the call's token; Code 1 for an unknown application or no phone) and cancels a running call by its token (CancelApplication,
// Result 0; 1 for an unknown token) and answers a call's status by its token (GetC2TStatus: Dialing until cancelled, then Cancelled and
// final; Code 1 for an unknown token). web.config names this module, which answers the requests under /IpcmStandIn/; calls live in memory.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace IpcmClick2TalkStandIn
{
	public class Click2TalkModule : IHttpModule
	{
		public const string PathPrefix = "/IpcmStandIn/";

		private static readonly ConcurrentDictionary<string, string> Calls = new ConcurrentDictionary<string, string>();
		private static readonly ConcurrentDictionary<string, string> Cancelled = new ConcurrentDictionary<string, string>();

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

		private static string[] Setting(string key)
		{
			return (ConfigurationManager.AppSettings[key] ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private static void ProcessRequest(HttpContext context)
		{
			string authorization = context.Request.Headers["Authorization"];
			string account = authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
				? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())) : null;
			if (account == null || !Setting("IpcmStandIn.Accounts").Contains(account))
			{
				context.Response.StatusCode = 401;
				context.Response.SuppressFormsAuthenticationRedirect = true;
				context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"IPCM\"");
				return;
			}

			XElement call = XDocument.Load(context.Request.InputStream).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
			Func<string, string> arg = name => call.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
			string result;
			switch (call.Name.LocalName)
			{
				case "InitC2TRequest":
					bool known = Setting("IpcmStandIn.Applications").Contains(arg("AppName")) && !string.IsNullOrEmpty(arg("UserPhone"));
					string token = known ? Guid.NewGuid().ToString("N") : string.Empty;
					if (known)
						Calls[token] = arg("AppName") + ":" + arg("UserPhone") + ":" + arg("ScreenpopObjectName") + ":" + arg("ScreenpopObjectRecId");
					result = Value("Code", "int", known ? "0" : "1") + Value("Token", "string", token);
					break;
				case "CancelApplication":
					string removed;
					bool running = Calls.TryRemove(arg("Token") ?? string.Empty, out removed);
					if (running)
						Cancelled[arg("Token")] = removed;
					result = Value("Result", "int", running ? "0" : "1");
					break;
				case "GetC2TStatus":
					string callToken = arg("Token") ?? string.Empty;
					bool dialing = Calls.ContainsKey(callToken), cancelled = Cancelled.ContainsKey(callToken);
					result = Value("Code", "int", dialing || cancelled ? "0" : "1") + Value("Status", "string", dialing ? "Dialing" : cancelled ? "Cancelled" : string.Empty)
						+ Value("StatusId", "int", dialing ? "1" : cancelled ? "2" : "0") + Value("Reason", "string", cancelled ? "Cancelled by the caller" : string.Empty)
						+ Value("Final", "boolean", cancelled ? "true" : "false");
					break;
				case "GetApplicationsList":
					string[] apps = Setting("IpcmStandIn.Applications");
					result = "<AppsList xsi:type=\"soapenc:Array\" soapenc:arrayType=\"xsd:string[" + apps.Length + "]\">"
						+ string.Concat(apps.Select(a => Value("Item", "string", a))) + "</AppsList>" + Value("Code", "int", "0");
					break;
				default:
					context.Response.StatusCode = 500;
					return;
			}

			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\""
				+ " xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">"
				+ "<soap:Body soap:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><tns:" + call.Name.LocalName + "Response xmlns:tns=\"urn:Click2Talk\">"
				+ result + "</tns:" + call.Name.LocalName + "Response></soap:Body></soap:Envelope>");
		}

		private static string Value(string name, string type, string value)
		{
			return "<" + name + " xsi:type=\"xsd:" + type + "\">" + SecurityElement.Escape(value) + "</" + name + ">";
		}
	}
}
