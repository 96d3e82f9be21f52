/*
 * SOAP client proxy for a web service with a single operation, Ping, which takes no parameters and
 * returns nothing. The constructor sets the endpoint URL, keeps the session key and turns on
 * default credentials.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace ServiceManager.AppServer.WebReference
{
    [WebServiceBinding(Name = "LdapPingSoap", Namespace = LdapPing.ServiceNamespace)]
    public class LdapPing : SoapHttpClientProtocol
    {
        public const string ServiceNamespace = "http://tempuri.org/";

        public LdapPing(string url, string sessionKey)
        {
            Url = url;
            SessionKey = sessionKey;
            // Sends the credentials of the current security context with each request.
            UseDefaultCredentials = true;
        }

        public string SessionKey { get; }

        [SoapDocumentMethod(ServiceNamespace + "Ping", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace,
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void Ping()
        {
            // The name passed to Invoke must match this method's name, because the proxy reads
            // this method's SoapDocumentMethod attribute to build the request.
            Invoke("Ping", new object[0]);
        }
    }
}
