/*
 * Stores an uploaded image in the session blob table and answers with JSON. ProcessImage extracts
 * the bytes and content type from the request, hashes the bytes, and inserts a row keyed by a new
 * id together with the current session id. ProcessRequest then returns the hash, the id and a
 * DownloadImageHandler URL that carries the id. Any exception becomes a failure object with code
 * 1001.
 */
using System;
using System.Text;
using System.Web;
using ServiceManager.Logging;
using ServiceManager.Shared;
using JsonReadWrite;
using SaaS.WebUI.Context;
using DataLayer;
using Char = ServiceManager.Shared.Char;
using HEAT.ServiceHelpers.Attachment;
using Newtonsoft.Json;

namespace SaaS.WebUI.handlers.SessionStorage
{
    public class UploadImageHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            string json;
            try
            {
                string imageHash;
                var name = ProcessImage(context, out imageHash);

                // Resolves the app-relative path against the current request, giving a URL such as
                // ".../handlers/SessionStorage/DownloadImageHandler.ashx?id=<blob id>".
                var downloadImageHandlerLocation = UrlResolver.ResolveUrl(HttpContext.Current.Convert().Request,
                    "~/handlers/SessionStorage/DownloadImageHandler.ashx");

                json = JsonConvert.SerializeObject(new
                {
                    success = true,
                    hash = imageHash,
                    location = $"{downloadImageHandlerLocation}?id={name}",
                    fileId = name
                });
            }
            catch (Exception ex)
            {
                json = JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = HttpUtility.HtmlEncode(ex.Message),
                    code = 1001
                });
            }

            context.Response.Write(json);
        }

        private string ProcessImage(HttpContext ctx, out string computedHash)
        {
            string contentType;
            var bytes = ImageHandlerHelper.ExtractRequestImage(ctx, out contentType);
            computedHash = SaaS.Shared.ConversionUtils.ComputeHash(bytes);
            var sessionContext = new SessionContext(HttpContext.Current.Convert());

            // The connection is disposed whether the insert succeeds or throws. A thrown error
            // reaches the catch in ProcessRequest.
            using (var conn = new Connection(sessionContext))
            {
                var ins = new Insert("Frs_ops_session_blob_storage")
                {
                    Connection = conn
                };

                // The new id is both the row key and the value returned to the caller.
                var blobId = ODB.NewGuid(sessionContext.ApplicationID());
                var sessionId = sessionContext.SessionId();
                ins.SetValue("Id", blobId);
                ins.SetValue("SessionId", sessionId);
                ins.SetValue("Type", contentType);
                ins.SetValue("Data", bytes);
                ins.Execute();
                return blobId;
            }
        }
    }
}
