/*
 * Streams a tenant's metadata package or patch as a file download. ProcessRequest checks the
 * session and reads packageId and an optional compact flag from the request. It then asks
 * MetadataManager for the metadata using the session key and writes an XML declaration followed by
 * the serialized metadata as an attachment. Any failure, such as a missing packageId or a
 * non-success status, is written as an HTML error page instead, and the response is flushed and
 * ended either way.
 */
using System;
using System.Collections.Generic;
using SaaS.WebUI.Context;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.ServiceAPI;

namespace SaaS.WebUI.AdminUI.handlers
{
    public class PackageExportHandler : SaaSWebHandler, System.Web.IHttpHandler
    {
        #region Constructors and Destructors

        private const string ContentType = "application/octet-stream";
        private const string XmlHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
        private const string ErrResponse = "<html><body><b style=\"color:red\">Failed to export package</b><br/>{0}<br/><br/><b>Detail</b><br/>{1}<body></html>";

        #endregion

        #region Public Methods and Operators

        public void ProcessRequest(System.Web.HttpContext context)
        {
            SessionAssert();
            var packageName = context.Request["packageId"];
            var compact = context.Request["compact"];

            bool toCompact = false;
            if (!string.IsNullOrEmpty(compact))
            {
                // TryParse accepts true or false in any casing and leaves toCompact false for
                // anything else.
                bool.TryParse(compact, out toCompact);
            }

            var response = context.Response;
            response.BufferOutput = true;
            response.Clear();         // Clear anything in the stream
            response.ClearHeaders();  // Clear the headers
            var sessionContext = new SessionContext(ContextConverter.Convert(context));

            try
            {
                if (string.IsNullOrEmpty(packageName))
                {
                    throw new Exception("No package is specified");
                }

                // Include "GetChangeLogPackage" to get all tenant-level tables.
                var dataFlags = new HashSet<string> { packageName, "GetChangeLogPackage" };

                // The flag set holds the requested name plus GetChangeLogPackage; when packageId
                // is GetChangeLogPackage itself, the set has one entry.
                var client = new MetadataManager();
                var request = new MetadataRequest
                {
                    SessionCookie = sessionContext.SessionKey(),
                    DataFlags = dataFlags,
                    ToCompact = toCompact
                };

                var metaRequest = client.GetMetadataWithInvoke(request);

                if (metaRequest.Status != HttpAuthStatus.Success)
                {
                    throw new Exception(metaRequest.ErrorMessage);
                }

                // A metadata root without a Name attribute throws here and ends in the error page.
                var enginerName = metaRequest.Metadata.Attribute("Name").Value;
                var packageBuffer = System.Text.Encoding.UTF8.GetBytes(metaRequest.Metadata.ToString());
                // The declaration is written separately because the metadata's ToString output
                // carries none.
                var packageHeader = System.Text.Encoding.UTF8.GetBytes(XmlHeader);

                // The root element name picks the extension: a Package root named Sales gives
                // Sales.MetadataPackage, and any other root gives Sales.MetadataPatch.
                var filename = String.Format(metaRequest.Metadata.Name == "Package" ? "{0}.MetadataPackage" : "{0}.MetadataPatch", enginerName);
                response.ContentType = ContentType;
                response.AddHeader("Content-Disposition", String.Format(@"attachment; filename=""{0}""", filename));

                // First write the Xml header
                response.BinaryWrite(packageHeader);
                // Then output the metadata export
                response.BinaryWrite(packageBuffer);
            }
            catch (Exception e)
            {
                var errorMsg = String.Format(
                    ErrResponse,
                    System.Web.HttpUtility.HtmlEncode(e.Message),
                    System.Web.HttpUtility.HtmlEncode(e.ToString()));
                response.ContentType = "text/html";
                response.Write(errorMsg);
            }
            finally
            {
                // Runs after both the file and the error page; Response.End stops further
                // processing of the request.
                response.Flush();
                response.End();
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
        #endregion
    }
}
