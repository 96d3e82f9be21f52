/*
 * Sends one SOAP 1.1 request to a SharePoint web service and returns the element holding the
 * method's result. Call wraps the method element and its arguments in an envelope, sets the
 * SOAPAction header and authentication, posts the UTF-8 body and searches the response for the
 * element named after the method plus Result.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace SaaS.WebUI.Search.SharePointSearch
{
    public static class SharePointSoapClient
    {
        private static readonly XNamespace SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        public static string GetServiceUrl(string siteUrl, string serviceFile)
        {
            // Trailing slashes on the site are removed so exactly one slash precedes _vti_bin; a
            // null site yields /_vti_bin/ followed by the file.
            return (siteUrl ?? string.Empty).TrimEnd('/') + "/_vti_bin/" + serviceFile;
        }

        public static XElement Call(string serviceUrl, XNamespace serviceNamespace, string method, AuthentificationParameters parameters, params XElement[] arguments)
        {
            // Passes no cookie container, so response cookies are not kept.
            return Call(serviceUrl, serviceNamespace, method, parameters, null, arguments);
        }

        public static XElement Call(string serviceUrl, XNamespace serviceNamespace, string method, AuthentificationParameters parameters, CookieContainer cookies, params XElement[] arguments)
        {
            var envelope = new XDocument(
                new XElement(SoapNamespace + "Envelope",
                    new XElement(SoapNamespace + "Body",
                        new XElement(serviceNamespace + method, arguments))));

            var request = (HttpWebRequest)WebRequest.Create(serviceUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // The action is the namespace without a trailing slash, a slash and the method, in
            // quotes: urn:Microsoft.Search with Query gives "urn:Microsoft.Search/Query".
            request.Headers.Add("SOAPAction", "\"" + serviceNamespace.NamespaceName.TrimEnd('/') + "/" + method + "\"");
            request.CookieContainer = cookies;
            ApplyAuthentification(request, parameters);

            byte[] content = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            // ContentLength must be set before GetRequestStream and is the byte count of the UTF-8
            // body, not the character count.
            request.ContentLength = content.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(content, 0, content.Length);
            }

            // GetResponse throws WebException for error status codes, such as a SOAP fault sent
            // with status 500; a response without the result element gives null.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                XDocument result = XDocument.Parse(reader.ReadToEnd());
                return result.Descendants(serviceNamespace + method + "Result").FirstOrDefault();
            }
        }

        private static void ApplyAuthentification(HttpWebRequest request, AuthentificationParameters parameters)
        {
            // Without parameters the request runs with the default credentials of the process.
            if (parameters == null)
            {
                request.Credentials = CredentialCache.DefaultCredentials;
                return;
            }

            switch (parameters.Type)
            {
                // Forms mode sends the stored cookie string as a Cookie header and sets no
                // credentials; an empty string sends none.
                case AuthentificationType.Forms:
                    if (!string.IsNullOrEmpty(parameters.Cookies))
                    {
                        request.Headers.Add(HttpRequestHeader.Cookie, parameters.Cookies);
                    }
                    break;
                case AuthentificationType.UserCredentials:
                    request.Credentials = new NetworkCredential(parameters.Login, parameters.Password, parameters.Domain);
                    break;
                default:
                    request.Credentials = CredentialCache.DefaultCredentials;
                    break;
            }
        }
    }
}
