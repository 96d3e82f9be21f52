/*
 * Keeps one proxy generator per key in a process-wide concurrent dictionary. A WSDL is therefore
 * fetched and compiled once per address, user name and document. The binding, service name and
 * service type arguments do not enter the key.
 */
using System;
using System.Net;

namespace BrideRa.Integration.DynamicWebService
{
	public static class ProxyGeneratorFactory
	{
		public enum WebserviceType
		{
			ASMX,
			WCF
		}

		// a proxy is built once for a WSDL address or document
		private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IWebServiceProxyGenerator> Proxies = new System.Collections.Concurrent.ConcurrentDictionary<string, IWebServiceProxyGenerator>();

		public static IWebServiceProxyGenerator GetProxyGeneratorType(string wsdlAddress, NetworkCredential credentials, BindingType bindingType)
		{
			// The key is the address, "|" and the user name, so a null credential gives a key such
			// as "svcAddr|". Under a race GetOrAdd may build twice, but it keeps only one.
			return Proxies.GetOrAdd(wsdlAddress + "|" + credentials?.UserName, k => new WebServiceProxyGenerator(wsdlAddress, null, credentials));
		}

		public static IWebServiceProxyGenerator GetProxyGeneratorType(string wsdlAddress, string serviceName, string wsdlDocument, WebserviceType webserviceType, NetworkCredential credentials, BindingType bindingType)
		{
			// The document is part of this key, so one address given different documents gets
			// separate proxies.
			return Proxies.GetOrAdd(wsdlAddress + "|" + credentials?.UserName + "|" + wsdlDocument, k => new WebServiceProxyGenerator(wsdlAddress, wsdlDocument, credentials));
		}
	}
}
