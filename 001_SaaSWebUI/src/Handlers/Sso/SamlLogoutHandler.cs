/*
 * Handles SAML single-logout messages chosen by the "message" query parameter. A LogoutResponse
 * goes straight to SamlLogoutHelper, and any unknown value throws. A LogoutRequest first ends the
 * local session when the user is authenticated, copying the logout cookies onto the response, then
 * lets SamlLogoutHelper answer. FakeHttpContext and FakeHttpResponse give code that expects an
 * HttpContextBase a response whose redirects and End do nothing and whose output goes to a memory
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.IO;
using System.Web.Security;
using System.Web.SessionState;
using System.Security.Principal;
using Owin;

using Uno.Authentication.Common;
using Uno.Authentication.Common.Entities;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.Sso;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.Saml;

namespace SaaS.WebUI.Handlers.Sso
{
	public class SamlLogoutHandler : IHttpHandler
	{
		private const string messageTypeParameter = "message";
		private const string LogoutRequestMessage = "LogoutRequest";
		private const string LogoutResponseMessage = "LogoutResponse";

		public void ProcessRequest(HttpContext context)
		{
			ProcessSAMLResponse(context);
		}

		public bool IsReusable
		{
			get
			{
				return false;
			}
		}

		private void ProcessSAMLResponse(HttpContext context)
		{			
		   
			string messageType = context.Request.QueryString[messageTypeParameter];
			var serverContext = Context.ContextConverter.Convert(context);
			switch (messageType)
				{
				    case LogoutRequestMessage:
						break;
				    case LogoutResponseMessage:
						SamlLogoutHelper.ProcessLogoutResponse(serverContext);
						return;
				    default:
						throw new InvalidOperationException(string.Format("Invalid message type {0}.", messageType));
					}

			// DoAuth returning null is taken to mean the user is authenticated.
			bool isUserAuthenticated = Services.SecurityController.DoAuth(context, false, null) == null;
			ISessionContext sessionContext = new SessionContext(serverContext);
			if (isUserAuthenticated)
			{
				List<DataLayer.HttpCookie> serverCookies = new List<DataLayer.HttpCookie>();
				// The application path from the request items is preferred, with the resolved site
				// root as fallback.
				string applicationPath = (string)context.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(serverContext.Request, "~/");
				SaaS.WebUI.Account.AccountService accountService = new Account.AccountService();
				accountService.Logout(sessionContext, serverCookies, applicationPath, true);
				// Any failure while converting or appending the logout cookies is ignored, so the
				// SAML logout request is still answered.
				try
				{
					foreach (var cookie in serverCookies)
					{
						System.Web.HttpCookie curCookie = Context.ContextConverter.Convert(cookie); 
						context.Response.AppendCookie(curCookie);
					} 
				}
				catch { }                   
			}

			SamlLogoutHelper.ProcessLogoutRequest(isUserAuthenticated, serverContext, sessionContext, new SsoResponseServerActions());

		   
		}

	}

	class FakeHttpContext : HttpContextBase
	{
		/// <summary>
		/// Each read of Response creates a new FakeHttpResponse, so cookies or output written
		/// through one access are not seen by the next.
		/// </summary>
		public override HttpResponseBase Response { get { return new FakeHttpResponse(); } }
	}

	class FakeHttpResponse : HttpResponseBase
	{
		public override void Redirect(string url)
		{
			Redirect(url, false);
		}

		public override void Redirect(string url, bool endResponse)
		{
		}

		public override void End()
		{
		}

		private HttpCookieCollection cookies = new HttpCookieCollection();
		public override HttpCookieCollection Cookies { get { return cookies; } }

		private System.IO.TextWriter output;
		public FakeHttpResponse()
		{
			// Field initializers run before the constructor body, so outputStream already exists
			// when the writer wraps it.
			output = new System.IO.StreamWriter(outputStream);
		}

		private System.IO.MemoryStream outputStream = new System.IO.MemoryStream();
		public override System.IO.TextWriter Output { get { return output; } set { output = value; } }
		public override System.IO.Stream OutputStream { get { return outputStream; } }
	}
}
