/*
 * An HTTP module that hooks the step just before each request handler runs. Unless identity server
 * browser authentication is enabled, it marks the request as aware, available and connected, and
 * stores a new SessionContext in the request items.
 */
using HEAT.ServiceHelpers.Security;

using Microsoft.AspNetCore.Http;

using System;
using System.Web;


namespace SaaS.WebUI.Services


{

	public class AvailabilityController : IHttpModule
	{
		public string ModuleName
		{
			get
			{
				return "AvailabilityController";
			}
		}

		public void Init(HttpApplication Application)
		{
			Application.PreRequestHandlerExecute += new EventHandler(Application_PreRequestHandlerExecute);
		}

		static void Application_PreRequestHandlerExecute(Object Application, EventArgs e)
		{
			var CurrentHttpContext = ((HttpApplication)Application).Context;
			var coreContext = Context.ContextConverter.Convert(CurrentHttpContext);
			// When both checks pass, the handler returns early, so none of the four request items
			// below are set for that request.
			if (OwinStartupHelper.IsIdentityServerEnabled() && OwinStartupHelper.IsIdentityServerBrowserAuthEnabled(coreContext)) 
			{
				return;
			}
			CurrentHttpContext.Items[ContextConst.AppAware] = true;
			CurrentHttpContext.Items[ContextConst.AppAvailable] = true;
			CurrentHttpContext.Items[ContextConst.AppConnected] = true;
			CurrentHttpContext.Items[ContextConst.SessionContext] = new SessionContext(coreContext);
		}

		public void Dispose()
		{
		}
	}
}
