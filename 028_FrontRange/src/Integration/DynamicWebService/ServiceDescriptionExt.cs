/*
 * Downloads WSDL text over HTTP and turns it into a parsed service description or a WCF
 * WsdlImporter. Download is the shared first step: ReadEx parses its text, GetWsdlImporter builds
 * on ReadEx, and ProxyGeneratorFactory calls Download directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Description;
using System.Text;
using ServiceDescription = System.Web.Services.Description.ServiceDescription;
using System.Xml;
using System.Xml.Schema;

namespace FrontRange.Integration.DynamicWebService
{
    public static class ServiceDescriptionExt
    {
        public static ServiceDescription ReadEx(string wsdlUrl, ICredentials credentials)
        {
            string wsdl = Download(wsdlUrl, credentials);
            using (var reader = new StringReader(wsdl))
            {
                return ServiceDescription.Read(reader);
            }
        }

        public static WsdlImporter GetWsdlImporter(string wsdlUrl)
        {
            return GetWsdlImporter(wsdlUrl, null);
        }

        public static WsdlImporter GetWsdlImporter(string wsdlUrl, ICredentials credentials)
        {
            ServiceDescription description = ReadEx(wsdlUrl, credentials);
            // The importer gets one metadata section for the WSDL document plus one for each
            // schema embedded in its types section, so types declared inline can be resolved.
            var sections = new[] { MetadataSection.CreateFromServiceDescription(description) }
                .Concat(description.Types.Schemas.Cast<XmlSchema>().Select(MetadataSection.CreateFromSchema));
            return new WsdlImporter(new MetadataSet(sections));
        }

        internal static string Download(string url, ICredentials credentials)
        {
            // Empty URLs raise ArgumentNullException as well as null ones.
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }

            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // Given credentials are used as they are; with none, the client sends the default
                // credentials of the running process.
                if (credentials != null)
                {
                    client.Credentials = credentials;
                }
                else
                {
                    client.UseDefaultCredentials = true;
                }

                return client.DownloadString(url);
            }
        }
    }
}
