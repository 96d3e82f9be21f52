/*
 * Creates a SAML authentication provider from identity-provider metadata for an authenticated
 * session, and answers with an HTML link that searches for the new provider. Metadata comes from
 * the XmlUrl parameter first, else from exactly one uploaded file, else from a URL-encoded XmlText
 * form field. Any exception is written back to the response as text.
 */
using System;
using System.Web;
using Owin;

using DataLayer;
using HEAT.Legacy.Authentication.Sso.Saml.Metadata;

namespace SaaS.WebUI.Handlers.Sso
{
	/// <summary>
	/// This handler could be used to import a SAML IdP from a metadata file. 
	/// The metadata is taken from file/form post or directly from a URL.
	/// 
	/// This is an additional way to import IdP metadata and it should not be advertised
	/// </summary>
	public class SamlImportIdpMetadata : IHttpHandler
	{
		public void ProcessRequest(HttpContext context)
		{			
			try
				{
					ProcessRequestInternal(context);
				}
			catch (Exception ex)
				{
					context.Response.Write(ex.ToString());
				}
		}

		private static void ProcessRequestInternal(HttpContext context)
		{
			// Throws when the session lacks an application id or session id, and ProcessRequest
			// then writes the exception text.
			ISessionContext sessionContext = CreateSessionContext(context);

			string metadataXml = null;
			string uriToMetadata = context.Request["XmlUrl"];
			if (!string.IsNullOrEmpty(uriToMetadata))
				{
				    metadataXml =SamlMetadataImporter.ReadXmlFromUrl(uriToMetadata);
				}
			else if (context.Request.Files.Count == 1)
				{
				    metadataXml = SamlMetadataImporter.ReadAndCloseStream(context.Request.Files[0].InputStream);
				}
			// This also catches a URL or file that yields empty text, which then falls through to
			// the form field.
			if (string.IsNullOrEmpty(metadataXml))
			{
				metadataXml = context.Request.Form["XmlText"];
				if (string.IsNullOrEmpty(metadataXml))
				{
					context.Response.Write("No metadata received. Use SamlImportIdp.html to post the metadata");
					return;
				}
				metadataXml = System.Web.HttpUtility.UrlDecode(metadataXml);

			}
			
			// The certificate-attachment insert method is passed as a callback for storing
			// certificates found in the metadata.
			string providerName = SamlMetadataImporter.CreateAuthenticationProvider(metadataXml, new global::DataLayer.ExecuteAction(), 
				Services.LdapService.InsertCertificateAttachment, sessionContext);

			// Builds search command data such as "Name,=,0,MyIdp,string,AND", URL-encoded so it
			// can sit in the query string.
			string searchUrlRelPath = System.Web.HttpUtility.UrlEncode(string.Format("Name,=,0,{0},string,AND", providerName));
			
			var serverContext = Context.ContextConverter.Convert(System.Web.HttpContext.Current);
			string searchUrl = string.Format("{0}Default.aspx?Scope=ObjectWorkspace&CommandId=Search&ObjectType=Frs_AuthenticationProvider%23&CommandData={1}|#", UrlResolver.ResolveServerUrl(serverContext.Request, "~/"),
				searchUrlRelPath);
			context.Response.ContentType = "text/html";
			// The provider name is HTML-encoded before it is placed in the page text.
			string responseText = string.Format("<html><body><a href='{0}'>{1}</a> Authentication Provider created.</body></html>", searchUrl, System.Web.HttpUtility.HtmlEncode(providerName));
			context.Response.Write(responseText);
		}
		

		private static ISessionContext CreateSessionContext(HttpContext context)
		{
			var serverContext = Context.ContextConverter.Convert(context);
			ISessionContext sessionContext = new SessionContext(serverContext);

			if (string.IsNullOrEmpty(sessionContext.ApplicationID()) ||
			    string.IsNullOrEmpty(sessionContext.SessionId()))
			{
				throw new InvalidOperationException("Authentication required.");
			}
			return sessionContext;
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
