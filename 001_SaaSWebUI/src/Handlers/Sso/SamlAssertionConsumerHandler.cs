/*
 * Receives a SAML response from the identity provider and acts on the result.
 * SamlAssertionHandler, given SsoResponseServerActions for the server-side steps, processes the
 * response and returns a string. The login parameters are then read back from the relay-state
 * cookie. In debug mode that string is a JSON array of a page URI and an optional message, posted
 * back as a form. Otherwise it is a URL to redirect to.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Web.Services.Protocols;

using ServiceManager.Logging;

using DataLayer;
using DataLayer.Security;
using DataLayer.Security.Sso;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Saml;
using HEAT.Legacy.Authentication.Sso;

using H_DL = HEAT.Legacy;

namespace SaaS.WebUI.Handlers.Sso
{
    public class SamlAssertionConsumerHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = Context.ContextConverter.Convert(context);
            
            string returnUrl = new SamlAssertionHandler(new SsoResponseServerActions()).ProcessAuthResponse(httpContext);

            // The relay-state cookie is read after the response is processed, and only to decide
            // whether debug mode applies.
            SsoLoginParameters loginParameters = SamlUtils.GetRelayStateCookie(httpContext, null);

            if (loginParameters != null && loginParameters.IsDebugMode)
            {
                // In debug mode ProcessAuthResponse returns a JSON string array rather than a URL.
                string[] debugInfo = System.Text.Json.JsonSerializer.Deserialize<string[]>(returnUrl);

                // debugInfo[0] contains URI; debugInfo[1] contains exception message, when it exists.
                handlers.Sso.OIDC.HttpPostForm f = new handlers.Sso.OIDC.HttpPostForm(debugInfo[0], true);
                // The form field names address the target page's logData and isResponseMode
                // controls, so that page shows the log in response mode.
                f.AddValue("ctl00$Content$logData", debugInfo[1], urlEncode: true);
                f.AddValue("ctl00$Content$isResponseMode", true.ToString(), urlEncode: true);
                f.Write(context, true);
                return;
            }

            // A blank result ends the request with no redirect and nothing written by this
            // handler.
            if (!string.IsNullOrWhiteSpace(returnUrl))
            {
                context.Response.Redirect(returnUrl, false);
            }
        }
    }
}
