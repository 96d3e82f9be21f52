/*
 * Completes an OIDC sign-in by processing the provider's response into a redirect URL and sending
 * the browser there. When the relay-state cookie marks debug mode, the result is a JSON array of
 * target URL and log data, which is posted to that URL as a form with the client secret stripped.
 */
using System.Text.Json;
using System.Web;
using DataLayer.Extensions;
using DataLayer.Security.Sso;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.Oidc;
using SaaS.WebUI.handlers.Sso.OIDC;

namespace SaaS.WebUI.Handlers.Sso;

public class OidcAuthResultHandler : IHttpHandler
{
	public void ProcessRequest(HttpContext context)
	{
		var handler = new OidcResultHandler(new SsoResponseServerActions());
		var serverContext = Context.ContextConverter.Convert(context);
		string redirectUrl = handler.ProcessAuthResponse(serverContext);

		var relayParams = SamlUtils.GetRelayStateCookie(serverContext, null, null);

		if (relayParams is { IsDebugMode: true })
		{
			string[] debugArr = JsonSerializer.Deserialize<string[]>(redirectUrl);
			HttpPostForm debugForm = new HttpPostForm(debugArr[0], true);
			debugForm.AddValue("ctl00$Content$logData", debugArr[1].StripClientSecretFromParamString(), true);
			debugForm.AddValue("ctl00$Content$isResponseMode", true.ToString(), true);
			debugForm.Write(context, true);
			return;
		}

		if (!string.IsNullOrWhiteSpace(redirectUrl))
		{
			// Passing false finishes the request without ending the response here.
			context.Response.Redirect(redirectUrl, false);
		}
		
	}

	public bool IsReusable => false;
}
