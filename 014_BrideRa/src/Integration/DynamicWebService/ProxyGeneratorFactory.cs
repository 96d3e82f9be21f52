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

		public static IWebServiceProxyGenerator GetProxyGeneratorType(string wsdlAddress, NetworkCredential credentials, BindingType bindingType)
		{
			throw new NotImplementedException();
		}

		public static IWebServiceProxyGenerator GetProxyGeneratorType(string wsdlAddress, string serviceName, string wsdlDocument, WebserviceType webserviceType, NetworkCredential credentials, BindingType bindingType)
		{
			throw new NotImplementedException();
		}
	}
}
