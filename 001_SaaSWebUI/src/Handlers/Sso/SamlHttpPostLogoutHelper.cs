/*
 * Converts the ASP.NET request to the server context type and passes it to
 * SamlHttpPostLogoutHandler to process a SAML HTTP-POST logout.
 */
using System;
using System.Web;
using Owin;
using HEAT.Legacy.Authentication.Sso.Saml;
using SaaS.WebUI.Handlers.Sso;

namespace SaaS.WebUI.Handlers.Sso
{
	public class SamlHttpPostLogoutHelper : IHttpHandler
	{
		public void ProcessRequest(HttpContext context)
		{
			var serverContext = Context.ContextConverter.Convert(context);
			new SamlHttpPostLogoutHandler(new SsoResponseServerActions()).ProcessRequest(serverContext);
		}

		public bool IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}
