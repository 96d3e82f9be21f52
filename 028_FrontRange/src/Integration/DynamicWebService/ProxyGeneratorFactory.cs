/*
 * Classifies a web service by downloading its WSDL text through ServiceDescriptionExt.Download and
 * testing that text for the WCF contract namespace; the one-argument overload passes null
 * credentials, so Download uses default ones.
 */
using System.Net;

namespace FrontRange.Integration.DynamicWebService
{
    public static class ProxyGeneratorFactory
    {
        public const string WcfContractNamespace = "http://schemas.microsoft.com/ws/2005/12/wsdl/contract";

        public enum WebserviceType
        {
            ASMX,
            WCF
        }

        public static WebserviceType GetType(string wsdlUrl)
        {
            return GetType(wsdlUrl, null);
        }

        public static WebserviceType GetType(string wsdlUrl, ICredentials credentials)
        {
            string wsdl = ServiceDescriptionExt.Download(wsdlUrl, credentials);
            // This is a plain substring test: WCF when the namespace text appears anywhere,
            // otherwise ASMX.
            return wsdl != null && wsdl.Contains(WcfContractNamespace) ? WebserviceType.WCF : WebserviceType.ASMX;
        }
    }
}
