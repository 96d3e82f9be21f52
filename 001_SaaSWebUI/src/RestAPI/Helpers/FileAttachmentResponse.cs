/*
 * Carries an attachment's metadata (id, creator, modifier, dates, description). When built with a
 * MemoryStream, it also serves the file itself as a Web API download. ExecuteAsync builds a 200
 * response whose body is the stream, with an attachment Content-Disposition for FileName and a
 * content type that GetContentType derives from the extension. Which fields are filled depends on
 * the constructor used.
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
    public class FileAttachmentResponse : IHttpActionResult
    {
        /// <summary>
        /// Set only by the two constructors that take a MemoryStream. The parameterless and
        /// metadata-only constructors leave it null.
        /// </summary>
        private readonly MemoryStream fileStream;

        /// <summary>
        /// Readonly, so only a constructor can set it; the parameterless constructor leaves it
        /// null.
        /// </summary>
        public readonly string FileName;
        public string fileID;
        public string createdBy;
        public string lastModifiedBy;
        public string description;
        public DateTime createdOn;
        public DateTime LastModifiedOn;
        private HttpRequestMessage httpRequestMessage = null;
        private HttpResponseMessage httpResponseMessage = null;

        public FileAttachmentResponse()
        {

        }
        /// <summary>
        /// Sets only stream, request, name and id. Creator, modifier and description stay null, and
        /// both dates stay DateTime.MinValue.
        /// </summary>
        public FileAttachmentResponse(MemoryStream data, HttpRequestMessage request, string filename, string id)
        {
            fileStream = data;
            httpRequestMessage = request;
            this.FileName = filename;
            fileID = id;
        }
        /// <summary>
        /// Adds creator, modifier and both dates, but leaves description null.
        /// </summary>
        public FileAttachmentResponse(MemoryStream data, HttpRequestMessage request, string filename, string fileid, string createdby, string lastmodifiedby, DateTime createdon, DateTime lastmodifiedon)
        {
            fileStream = data;
            httpRequestMessage = request;
            this.FileName = filename;
            fileID = fileid;
            createdBy = createdby;
            createdOn = createdon;
            LastModifiedOn = lastmodifiedon;
            lastModifiedBy = lastmodifiedby;
        }

        /// <summary>
        /// Metadata only: no stream is stored. This is the only constructor that sets description.
        /// </summary>
        public FileAttachmentResponse(HttpRequestMessage request, string filename, string fileid, string createdby, string lastmodifiedby, DateTime createdon, DateTime lastmodifiedon, string attachmentDescription)
        {            
            httpRequestMessage = request;
            this.FileName = filename;
            fileID = fileid;
            createdBy = createdby;
            createdOn = createdon;
            LastModifiedOn = lastmodifiedon;
            lastModifiedBy = lastmodifiedby;
            description = attachmentDescription;
        }
        /// <summary>This method used to retrieve content type
        /// </summary>
        protected string GetContentType(string fileName)
        {
            var contentType = "application/octet-stream";
            var fileExtension = Path.GetExtension(fileName).ToLower();
            // Same registry lookup as in AttachmentResponse: it reads the Content Type value for
            // the lower-cased extension under HKEY_CLASSES_ROOT, falling back to
            // application/octet-stream.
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
            // with the response.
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
