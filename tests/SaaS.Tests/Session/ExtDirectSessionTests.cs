/*
 * Call runs one Ext.Direct request through DirectRouterController as a caller of tenant localhost
 * without a session, and each test is built on it. Call installs the management implementation,
 * registers the sign-in cookies, sets the application path, builds a fresh HttpContext and makes
 * it current, then invokes Index and returns the parsed JSON answer with two added fields: the
 * names of the cookies queued to send and the user settings cookie's value. Its finally block
 * clears the current context and the path data, so no call's setup carries over to the next. The
 * tests cover the anonymous status, the refusals of IsAdmin and GetSessionInfo, and sign-in with
 * the right and a wrong password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Ext.Direct.Mvc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SaaS.Tests.Session
{
	// the session's Ext.Direct methods as the router (DirectRouter/Index) serves a caller of the tenant localhost without a session
	public class ExtDirectSessionTests
	{
		private static JObject Call(string method, params string[] data)
		{
			// The true argument lets Activator use a non-public constructor of FarmServer, which
			// is then installed as the management implementation.
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// the cookies that the sign-in sends, as the application's start registers them
			foreach (var cookie in new[] { SaaS.WebUI.ContextConst.SidCookie, SaaS.WebUI.ContextConst.UserSettingsCookie })
				global::DataLayer.CookieController.RegisterSecureCookie(cookie, false);
			foreach (var cookie in new[] { SaaS.WebUI.ContextConst.SessionActiveCookie, SaaS.WebUI.ContextConst.RenewalCsrfTokenCookie })
				global::DataLayer.CookieController.RegisterScriptCookie(cookie, false);
			// Walks up from the test binaries to the first directory that holds 001_SaaSWebUI; if
			// there is none, root becomes null and the loop throws.
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!Directory.Exists(Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			SystemWebContext.Create("http://localhost/", "", new StringWriter());
			// The web application's source folder and / are set as the application path and
			// virtual path for the request built below.
			AppDomain.CurrentDomain.SetData(".appPath", Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			// The query string carries the action AppSession, transaction id 1, the method and its
			// arguments as an escaped JSON array.
			var context = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("DirectRouter/Index", "action=AppSession&tid=1&method=" + method + "&data=" + Uri.EscapeDataString(new JArray(data).ToString()), new StringWriter()));
			// what the modules SecurityController (tenant from the host, send list) and AvailabilityController set for a caller without a session
			context.Items[SaaS.WebUI.ContextConst.ApplicationId] = "localhost";
			// The router adds the cookies it sends to this list, which Call reads back after Index
			// returns.
			context.Items["_SEND_COOKIES_"] = new List<HttpCookie>();
			// The session context is made from this very HttpContext, after the tenant and the
			// cookie list are set on it.
			context.Items[SaaS.WebUI.ContextConst.SessionContext] = new SaaS.WebUI.SessionContext(SaaS.WebUI.Context.ContextConverter.Convert(context));
			context.ApplicationInstance = new HttpApplication();
			// HttpApplication keeps its context in a private field; setting it by reflection ties
			// the application instance to this request.
			typeof(HttpApplication).GetField("context", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(context.ApplicationInstance, context);
			HttpContext.Current = context;
			try
			{
				var router = new DirectRouterController();
				router.ControllerContext = new ControllerContext(new RequestContext(new HttpContextWrapper(context), new RouteData()), router);
				// Index answers with a ContentResult whose content is the JSON reply to the call.
				var answer = JObject.Parse(((ContentResult)router.Index()).Content);
				answer["cookies"] = string.Join(",", ((List<HttpCookie>)context.Items["_SEND_COOKIES_"]).ConvertAll(c => c.Name));
				// Null when the call queued no user settings cookie.
				answer["settings"] = ((List<HttpCookie>)context.Items["_SEND_COOKIES_"]).Find(c => c.Name == SaaS.WebUI.ContextConst.UserSettingsCookie)?.Value;
				return answer;
			}
			finally
			{
				HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
		}

		[Fact]
		public void AnonymousCallerGetsTheStatusButTheAttributesRefuseIsAdminAndSessionInfo()
		{
			// Without a session the status call succeeds but reports Authorized false.
			Assert.False((bool)Call("GetSessionStatus")["result"]["Authorized"]);
			var refused = Call("IsAdmin");
			// Refusals come back as an answer of type exception whose message is the HTTP status
			// text: 403 for IsAdmin, 401 for GetSessionInfo.
			Assert.Equal("exception", (string)refused["type"]);
			Assert.Equal("403 Forbidden", (string)refused["message"]);
			Assert.Equal("401 Unauthorized", (string)Call("GetSessionInfo")["message"]);
		}

		[Fact]
		public void AuthenticateSignsInForTheRequestsTenantAndAWrongPasswordIsDenied()
		{
			var signedIn = Call("Authenticate", "Admin", "Admin#1234");
			var denied = Call("Authenticate", "Admin", "wrong");

			Assert.True((bool)signedIn["result"]["Authorized"]);
			// The application name comes from the tenant set on the request, localhost.
			Assert.Equal("localhost", (string)signedIn["result"]["AppName"]);
			Assert.Contains("SidCookie", (string)signedIn["cookies"]);
			// A wrong password is answered with the message Access denied.
			Assert.Equal("Access denied.", (string)denied["message"]);
		}

		// the sign-in keeps the user's name and role in the user settings cookie it sends (CookieController.UpdateCookie)
		[Fact]
		public void SignInSendsTheUserSettingsCookieWithTheUserAndTheRole()
		{
			var settings = (string)Call("Authenticate", "Admin", "Admin#1234")["settings"];

			// The value holds the user, the role and the application id as name=value pairs joined
			// by &, in that order.
			Assert.Equal("UserName=Admin&RoleName=Admin&AppId=localhost", settings);
		}
	}
}
