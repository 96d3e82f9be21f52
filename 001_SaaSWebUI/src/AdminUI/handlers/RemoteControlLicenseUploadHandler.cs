/*
 * Accepts an uploaded XML license file and checks that its root holds five required child
 * elements, matched by local name. Their text values are stored as remote-control data for the
 * tenant named by the objectId request value, through the config service. Responses are JSON
 * written with TextWriterJsonSink. Success writes an empty metaData object. An error writes
 * metaData with root "rows", empty fields and the exception message, followed by an empty rows
 * array. Any exception, including a missing upload, ends in that error response.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Xml.Linq;
using CentralConfig.Contract;
using DataLayer.Modularization;
using JsonReadWrite;
using ServiceManager.Service.Common;


namespace SaaS.WebUI.AdminUI.handlers
{
    public class RemoteControlLicenseUploadHandler : IHttpHandler
    {

        /// <summary>
        /// These five values are the local names of the required child elements and also the keys
        /// of the dictionaries built from them.
        /// </summary>
        private const string RemoteWebServiceUrl = "RemoteWebServiceUrl";
        private const string RemoteClientDownloadUrl = "RemoteClientDownloadUrl";
        private const string RemoteTenantName = "RemoteTenantName";
        private const string RemoteTenantAdminUsername = "RemoteTenantAdminUsername";
        private const string RemoteTenantAdminPassword = "RemoteTenantAdminPassword";


        /// <summary>
        /// Produces {"metaData":{"root":"rows","fields":[],"exception":message},"rows":[]}, the
        /// shape of an empty row set carrying an exception message.
        /// </summary>
        public void WriteErrorResponse(HttpResponse response, string message)
        {
            response.Clear();
            var writer = new TextWriterJsonSink { Writer = response.Output };
            writer.StartJson();
            writer.StartAttribute("metaData");
            writer.StartObject();
            writer.StartAttribute("root");
            writer.PutValue("rows");
            writer.StartAttribute("fields");
            writer.StartArray();
            writer.EndArray();
            writer.StartAttribute("exception");
            writer.PutValue(message);
            writer.EndObject();
            writer.StartAttribute("rows");
            writer.StartArray();
            writer.EndArray();
            writer.EndJson();
        }

        public void WriteSuccessResponse(HttpResponse response)
        {
            response.Clear();
            var writer = new TextWriterJsonSink { Writer = response.Output };
            writer.StartJson();
            writer.StartAttribute("metaData");
            writer.StartObject();
            writer.EndObject();
            writer.EndJson();
        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                // The second argument turns on byte order mark detection, so UTF-8, UTF-16 and
                // UTF-32 files with a BOM are read correctly.
                using (var sr = new StreamReader(context.Request.Files[0].InputStream, true))
                {
                    XDocument xdoc = XDocument.Load(sr);
                    string errorMessage;
                    if (ValidateLicense(xdoc, out errorMessage))
                    {
                        // ToDictionary throws on duplicate local names, but ValidateLicense builds
                        // the same dictionary first, so duplicates are already caught there and
                        // reported as an unknown error.
                        var remoteControlCfgMap = xdoc.Root.Elements().ToDictionary(x => x.Name.LocalName, y => y);
                        var data = new TenantRemoteControlData
                        {
                            ClientDownloadUrl = remoteControlCfgMap[RemoteClientDownloadUrl].Value,
                            WebServiceUrl = remoteControlCfgMap[RemoteWebServiceUrl].Value,
                            AdminPassword = remoteControlCfgMap[RemoteTenantAdminPassword].Value,
                            AdminUsername = remoteControlCfgMap[RemoteTenantAdminUsername].Value,
                            TenantName = remoteControlCfgMap[RemoteTenantName].Value
                        };
                        var configService = ServiceFactory.GetService<IConfigServiceAPI>();
                        // HttpRequest's indexer looks for objectId in the query string, form,
                        // cookies and server variables, in that order.
                        configService.UpdateTenantRemoteControlData(context.Request["objectId"], data);
                        WriteSuccessResponse(context.Response);
                    }
                    else
                    {
                        WriteErrorResponse(context.Response, errorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorResponse(context.Response, ex.Message);
            }
        }
        
        /// <summary>
        /// Runs the checks in order. The first failure sets errorMessage, and each later check is
        /// skipped because it requires the message to still be empty. Returns true only when no
        /// check failed and no exception occurred.
        /// </summary>
        public bool ValidateLicense(XDocument xdoc, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                if (xdoc.Root == null)
                {
                    errorMessage = S._S("Invalid License: No entries found");
                }
                else
                {
                            
                    // Keys use LocalName, so the elements may be in any namespace.
                    var configMap = xdoc.Root.Elements().ToDictionary(x => x.Name.LocalName, y => y);

                    if (String.IsNullOrEmpty(errorMessage) && configMap.Count == 0)
                    {
                        errorMessage = S._S("Invalid License: No entires found");
                    }

                    if (String.IsNullOrEmpty(errorMessage) && !configMap.ContainsKey(RemoteWebServiceUrl))
                    {
                        errorMessage = S._S(String.Format("Invalid License: Entry '{0}' missing", RemoteWebServiceUrl));
                    }
                    if (String.IsNullOrEmpty(errorMessage) && !configMap.ContainsKey(RemoteClientDownloadUrl))
                    {
                        errorMessage = S._S(String.Format("Invalid License: Entry '{0}' missing", RemoteClientDownloadUrl));
                    }
                    if (String.IsNullOrEmpty(errorMessage) && !configMap.ContainsKey(RemoteTenantName))
                    {
                        errorMessage = S._S(String.Format("Invalid License: Entry '{0}' missing", RemoteTenantName));
                    }
                    if (String.IsNullOrEmpty(errorMessage) && !configMap.ContainsKey(RemoteTenantAdminUsername))
                    {
                        errorMessage = S._S(String.Format("Invalid License: Entry '{0}' missing", RemoteTenantAdminUsername));
                    }
                    if (String.IsNullOrEmpty(errorMessage) && !configMap.ContainsKey(RemoteTenantAdminPassword))
                    {
                        errorMessage = S._S(String.Format("Invalid License: Entry '{0}' missing", RemoteTenantAdminPassword));
                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception, such as from duplicate element names, becomes the error message,
                // and the method returns false.
                errorMessage = S._S(String.Format("Unknown Error: {0} ", ex.ToString()));
            }
            return String.IsNullOrEmpty(errorMessage);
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
