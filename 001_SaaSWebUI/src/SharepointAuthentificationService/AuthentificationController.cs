/*
 * Queries a site's Authentication.asmx SOAP service through SharePointSoapClient, building the
 * service URL from the given site URL. The mode call maps the reply text onto AuthenticationMode.
 * The login call sends the credentials and lets the reply's cookies fill a fresh container. It
 * then returns those cookies as a Cookie header for the service URL.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using SaaS.WebUI.Search.SharePointSearch;

namespace SaaS.WebUI.SharepointAuthentificationService
{
    public static class AuthentificationController
    {
        private const string AuthenticationServiceFile = "Authentication.asmx";
        private static readonly XNamespace SoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";

        public static AuthenticationMode GetAuthentificationMode(string url)
        {
            XElement result = SharePointSoapClient.Call(SharePointSoapClient.GetServiceUrl(url, AuthenticationServiceFile), SoapNamespace, "Mode", null);
            AuthenticationMode mode;
            // Parsing ignores case; a null reply or unrecognised text gives None instead of
            // throwing.
            if (result == null || !Enum.TryParse(result.Value, true, out mode))
            {
                return AuthenticationMode.None;
            }
            return mode;
        }

        public static string GetAuthentificationCookies(string url, string login, string password)
        {
            var cookies = new CookieContainer();
            string serviceUrl = SharePointSoapClient.GetServiceUrl(url, AuthenticationServiceFile);
            XElement result = SharePointSoapClient.Call(serviceUrl, SoapNamespace, "Login", null, cookies,
                new XElement(SoapNamespace + "username", login),
                new XElement(SoapNamespace + "password", password));

            XElement errorCode = result == null ? null : result.Elements().FirstOrDefault(e => e.Name.LocalName == "ErrorCode");
            // Only an ErrorCode other than NoError throws; a null reply, or one without ErrorCode,
            // still returns the collected cookies.
            if (errorCode != null && errorCode.Value != "NoError")
            {
                throw new InvalidOperationException("SharePoint login failed: " + errorCode.Value);
            }
            return cookies.GetCookieHeader(new Uri(serviceUrl));
        }
    }
}
