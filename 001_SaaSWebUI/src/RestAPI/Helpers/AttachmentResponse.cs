/*
 * Web API action result that sends an in-memory file back as a download. ExecuteAsync wraps the
 * stream in a 200 response, marks it as an attachment under the given file name, and sets the
 * content type that GetContentType derives from the file extension.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Win32;
namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// Builds the HTTP response that contains the attachment.
    /// </summary>
    public class AttachmentResponse : IHttpActionResult
    {
        private readonly MemoryStream fileStream;
        private readonly string FileName;
        private HttpRequestMessage httpRequestMessage = null;
        private HttpResponseMessage httpResponseMessage = null;

        public AttachmentResponse(MemoryStream data, HttpRequestMessage request, string filename)
        {
            fileStream = data;
            httpRequestMessage = request;
            this.FileName = filename;
        }
        /// <summary>This method used to retrieve content type
        /// </summary>
        protected string GetContentType(string fileName)
        {
            var contentType = "application/octet-stream";
            var fileExtension = Path.GetExtension(fileName).ToLower();
            // Looks up the lower-cased extension under HKEY_CLASSES_ROOT in the Windows registry
            // and uses its Content Type value. For example, report.PDF is looked up as .pdf. An
            // extension with no key, or a key with no such value, keeps application/octet-stream.
            using (RegistryKey regkey = Registry.ClassesRoot.OpenSubKey(fileExtension))
            {
                if (regkey != null)
                {
                    if (regkey.GetValue("Content Type") != null)
                    {
                        contentType = regkey.GetValue("Content Type").ToString();
                    }
                }
            }
            return contentType;
        }
        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            httpResponseMessage = httpRequestMessage.CreateResponse(System.Net.HttpStatusCode.OK);
            // StreamContent sends from the stream's current position and disposes the stream along
            // with the response. The caller should therefore leave the stream positioned at the
            // start and not dispose it itself.
            httpResponseMessage.Content = new StreamContent(fileStream);
            httpResponseMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = this.FileName
            };
            httpResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue(GetContentType(this.FileName));

            return Task.FromResult(httpResponseMessage);
        }
    }
}
