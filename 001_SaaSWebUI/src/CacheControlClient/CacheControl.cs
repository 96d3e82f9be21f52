/*
 * SOAP client for a cache control service, with two void calls that clear runtime cache entries,
 * one by rule definitions and one by keys. The endpoint comes from application settings. Both
 * calls are document/literal with wrapped parameters, so the action and namespace strings must
 * match the service's.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace SaaS.WebUI.CacheControlClient
{
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	[WebServiceBinding(Name = "CacheControlSoap", Namespace = "http://tempuri.org/")]
	public class CacheControl : SoapHttpClientProtocol
	{
		/// <summary>
		/// The URL is read once at construction. Assigning Url afterwards points the instance at
		/// another endpoint.
		/// </summary>
		public CacheControl()
		{
			Url = global::SaaS.WebUI.Properties.Settings.Default.SaaS_WebUI_CacheControlClient_CacheControl;
		}

		[SoapDocumentMethod("http://tempuri.org/ResetRuntimeCacheByRule", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void ResetRuntimeCacheByRule(string[] ruleDefintions)
		{
			// Invoke blocks until the reply arrives and raises SoapException when the service
			// returns a fault.
			Invoke("ResetRuntimeCacheByRule", new object[] { ruleDefintions });
		}

		[SoapDocumentMethod("http://tempuri.org/ResetRuntimeCacheByKey", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void ResetRuntimeCacheByKey(string[] keys)
		{
			Invoke("ResetRuntimeCacheByKey", new object[] { keys });
		}
	}
}
