/*
 * Serves SAML 2.0 service-provider metadata for the current tenant as a downloadable XML file
 * named after its application id. ProcessRequest takes the application id from the session, and
 * GetSamlRelyingPartyXml falls back to finding it from the request URL. It then fills
 * MetadataTemplateXml with the tenant URL, display name, an optional certificate block and the
 * technical contact. Any failure is logged and answered with a short plain-text message.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Configuration;
using CentralConfig.Contract;
using DataLayer;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.Handlers.Sso
{
	public class RelyingPartyMetadata : IHttpHandler
	{
		/// <summary>
		/// Placeholders: {0} is the tenant URL ending in a single slash, {1} the display name, {2}
		/// the KeyDescriptor block or empty, {3} and {4} the given name and surname, and {5} the
		/// email.
		/// </summary>
		private const string MetadataTemplateXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
			"<EntityDescriptor entityID=\"https://{0}\"\r\n    xmlns=\"urn:oasis:names:tc:SAML:2.0:metadata\"\r\n    xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"\r\n    xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
			"\r\n\t\t    <SPSSODescriptor protocolSupportEnumeration=\"urn:oasis:names:tc:SAML:2.0:protocol\">\r\n " +
			"\r\n\t\t        {2}\r\n " +
			"\r\n\t\t\t    <NameIDFormat>urn:oasis:names:tc:SAML:2.0:nameid-format:transient</NameIDFormat>\r\n" +
			"\t\t\t    <NameIDFormat>urn:mace:shibboleth:1.0:nameIdentifier</NameIDFormat>" +
			"\r\n \r\n\t\t\t    <AssertionConsumerService index=\"1\" isDefault=\"true\"\r\n\t\t\t\t\t    Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST\"\r\n\t\t\t\t\t    Location=\"https://{0}handlers/sso/SamlAssertionConsumerHandler.ashx\"/>" +
			"\r\n                \r\n                <SingleLogoutService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST\"" +
			"\r\n                    Location=\"https://{0}handlers/sso/SamlLogoutHandler.ashx?message=LogoutRequest\" ResponseLocation=\"https://{0}handlers/sso/SamlLogoutHandler.ashx?message=LogoutResponse\" />\r\n " +
			"\r\n\t\t    </SPSSODescriptor>\r\n " +
			"\r\n\t    <Organization>\r\n\t\t    <OrganizationName xml:lang=\"en\">BrideRa</OrganizationName>\r\n\t\t    <OrganizationDisplayName xml:lang=\"en\">{1}</OrganizationDisplayName>\r\n\t\t    <OrganizationURL xml:lang=\"en\">https://{0}</OrganizationURL>\r\n\t    </Organization>\r\n\t    <ContactPerson contactType=\"technical\">\r\n\t        <GivenName>{3}</GivenName>\r\n\t\t    <SurName>{4}</SurName>\r\n\t\t    <EmailAddress>{5}</EmailAddress>\r\n\t    </ContactPerson>\r\n\t\t \r\n    </EntityDescriptor>";
		/// <summary>
		/// {0} takes the tenant's public certificate as base64.
		/// </summary>
		private const string KeyInfoTemplateXml = "<KeyDescriptor>\r\n\t\t\t\t    <ds:KeyInfo>\r\n\t\t\t\t\t    <ds:X509Data>\r\n\t\t\t\t\t\t    <ds:X509Certificate>" +
			"\r\n    {0}\r\n\t\t\t\t\t\t    </ds:X509Certificate>\r\n\t\t\t\t\t    </ds:X509Data>\r\n\t\t\t\t    </ds:KeyInfo>\r\n\t\t\t    </KeyDescriptor>";

		public void ProcessRequest(HttpContext context)
		{
			try
				{
					// Buffering lets the Content-Disposition header be added after the XML is
					// built, since nothing is sent before Flush.
					context.Response.BufferOutput = true;
					context.Response.ContentType = "application/xml";

					var serverContext = Context.ContextConverter.Convert(System.Web.HttpContext.Current);
					ISessionContext sessionContext = new SessionContext(serverContext);
					string xml = GetSamlRelyingPartyXml(sessionContext.ApplicationID(), context);
					context.Response.AddHeader("Content-Disposition", string.Format("attachment; filename={0}.xml", sessionContext.ApplicationID()));
					context.Response.Write(xml);
					context.Response.Flush();
				}
			catch (Exception ex)
				{
					DataLayer.Security.Sso.SsoErrorLog.Error(null, "Unable to generate metadata.", ex);
					context.Response.BufferOutput = false;
					context.Response.Write("Unable to generate metadata.");
				}
		}

		private string GetSamlRelyingPartyXml(string appId, HttpContext httpContext)
		{
			var serverContext = Context.ContextConverter.Convert(httpContext);
			// With no application id in the session, the tenant is looked up from the client
			// request URL.
			if (string.IsNullOrEmpty(appId))
				{
					appId = Management.ManagementInstance.GetId
						(UrlResolver.GetClientRequestUrl(serverContext.Request));
				}
			// The exception reaches the catch in ProcessRequest, which logs it and writes the
			// error text.
			if (string.IsNullOrEmpty(appId))
				{
					throw new InvalidOperationException("Could not resolve TenantID from the URL");
				}
			var tenantConfig = Management.ManagementInstance.GetConfiguration(appId);
			var configApi = ServiceFactory.GetService<IConfigServiceAPI>();
			var tenantContact = configApi.GetTenantContact(appId);
			string cert64 = null;
			// A SoapException while fetching the certificate leaves cert64 null, and the metadata
			// is then produced without a KeyDescriptor.
			try
				{
					cert64 = System.Convert.ToBase64String(configApi.GetTenantPublicCertificate(appId));
				}
			catch (System.Web.Services.Protocols.SoapException)
				{
					
				}
			// Every trailing slash is trimmed and one is added back, so "host/" and "host//" both
			// give "host/", to which the template appends its handler paths. Text values are
			// XML-escaped, and the contact's FullName fills both GivenName and SurName.
			return string.Format(MetadataTemplateXml, tenantConfig.TenantUrl.TrimEnd(new char[] { '/' }) + "/", System.Security.SecurityElement.Escape(tenantConfig.DisplayName),
					string.IsNullOrEmpty(cert64) ? ""
					: string.Format(KeyInfoTemplateXml, cert64)
					, System.Security.SecurityElement.Escape(tenantContact.FullName), System.Security.SecurityElement.Escape(tenantContact.FullName),
					System.Security.SecurityElement.Escape(tenantContact.PrimaryEmail));
		}

		public bool IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}
