/*
 * Supplies SAML POST-binding parameters to the base binding class from the form fields of an
 * ASP.NET Core request.
 */
using HEAT.Legacy.Authentication.Sso.Base;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;
using HttpRequest = Microsoft.AspNetCore.Http.HttpRequest;

namespace HEAT.Legacy.Authentication.Sso.Saml
{
    internal class HttpSamlResponsePostBinding : SamlResponsePostBinding
    {
        private HttpRequest request;

        public HttpSamlResponsePostBinding(HttpRequest request)
        {
            this.request = request;
        }

        protected override string GetParameter(string paramName)
        {
            // A missing field yields null, and a field sent several times is joined with commas by
            // the StringValues conversion. Reading Form on a request without form content throws
            // InvalidOperationException.
            return (string)request.Form[paramName];
        }
    }

}
