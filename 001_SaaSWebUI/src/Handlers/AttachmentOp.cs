/*
 * Wraps attachment operations around a session. AttachmentOp loads the application's attachment
 * configuration. Its subclasses either capture an upload to insert later or stream a stored
 * attachment back through a System.Web response. Insert and update take their data from the single
 * file posted in a request, or from a stream the caller supplies, and hold it in fields until
 * Execute hands it to AttachmentsController. The send classes build headers on m_response and let
 * AttachmentsController push the body, passing themselves as the ISendAttachment sink. Both Send
 * methods flush and end the response in a finally block and turn any exception into a logged 404.
 */
using System;
using System.Web;
using System.IO;
using DataLayer;
using SaaS.WebUI;
using SaaS.WebUI.Action;
using SaaS.WebUI.Extensions;
using System.Text;
using SaaS.WebUI.Context;
using Microsoft.Win32;
using ServiceManager.Logging;

namespace SaaS.WebUI.Handlers
{
    public class AttachmentOp : AttachmentEntity
    {
        /// <summary>
        /// Loaded once per operation in the constructor and handed to AttachmentsController by
        /// Execute, Send and Read.
        /// </summary>
        public AttachmentsConfiguration AttachmentsConfiguration { get; set; }

        #region Con Structors

        public AttachmentOp(ISessionContext sessionContext, string attachmentID, string attachmentName)
        {
            SessionContext = sessionContext;
            ID = attachmentID;
            Name = attachmentName;
            // Reads the application ID from SessionContext, so it must stay after SessionContext
            // is assigned; moved earlier, the lookup would see an unset context.
            AttachmentsConfiguration = SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
        }
        #endregion
        /// <summary>
        /// Does nothing at this level; AttachmentInsert overrides it, and the upload handler calls
        /// it on each queued operation.
        /// </summary>
        public virtual void Execute()
        {
        }
    }

    public partial class AttachmentInsert : AttachmentOp
    {
        #region Member Vars

        private string m_localName;
        private string m_hostName;
        private string m_objectId;
        private string m_objectType;
        /// <summary>
        /// Starts empty so the value passed to InsertAttachment is a non-null string even when the
        /// HTTP constructor returns early.
        /// </summary>
        private string m_relationshipTag = string.Empty;
        private Stream m_uploadedFile;
        #endregion

        #region Con Structors
        public AttachmentInsert(SessionContext sessionContext, HttpContext httpContext, string objectId, string objectType)
          : this(sessionContext, httpContext, objectId, objectType, string.Empty)
        {
        }

        /// <summary>
        /// Accepts exactly one posted file: zero files or more than one throws. The base call
        /// leaves ID and Name null, and Name is filled in from the posted file name.
        /// </summary>
        public AttachmentInsert(SessionContext sessionContext, HttpContext httpContext, string objectId, string objectType, string relationshipTag) : base(sessionContext, null, null)
        {
            if (httpContext.Request.Files.Count == 0)
                throw new Exception(S._S("There were no files uploaded in http request."));

            if (httpContext.Request.Files.Count > 1)
                throw new Exception(S._S("Can not handle more than one uploaded file in one request."));

            HttpPostedFile uploadedFile = httpContext.Request.Files[0];

            // A file part with an empty name returns before any field is set, so Name, the stream
            // and the target object all stay null.
            if (uploadedFile.FileName.Length == 0)
                return;

            // Strips any client-side path, so C:\docs\plan.pdf becomes plan.pdf.
            Name = Path.GetFileName(uploadedFile.FileName);

            // A named file with zero bytes is an error, unlike a part with no name, which is
            // silently ignored.
            if (uploadedFile.ContentLength == 0)
                throw new Exception(S._S("Uploaded File has no Content!"));

            m_localName = Name;
            // The client's host name as seen by System.Web, passed on to the insert.
            m_hostName = httpContext.Request.UserHostName;
            m_uploadedFile = uploadedFile.InputStream;
            m_objectId = objectId;
            m_objectType = objectType;
            m_relationshipTag = relationshipTag;
        }

        /// <summary>
        /// Takes the host from the ASP.NET Core request's Host header, whereas the System.Web
        /// constructors use the client's host name.
        /// </summary>
        public AttachmentInsert(Stream fileStream, string fileName, string objectId, string objectType, SessionContext context)
          : this(fileStream, fileName, context.GetHttpContext().Request.Host.Value, objectId, objectType, context)
        {
        }

        public AttachmentInsert(Stream fileStream, string fileName, string hostName, string objectId, string objectType, ISessionContext context)
          : this(fileStream, fileName, hostName, objectId, objectType, string.Empty, context)
        {

        }

        /// <summary>
        /// The stream is only held here and passed on in Execute, so the caller must not dispose it
        /// before then.
        /// </summary>
        public AttachmentInsert(Stream fileStream, string fileName, string hostName, string objectId, string objectType,string relationshipTag, ISessionContext context): base(context, null, fileName)
        {
            m_localName = fileName;
            m_uploadedFile = fileStream;
            m_hostName = hostName;
            m_objectId = objectId;
            m_objectType = objectType;
            m_relationshipTag = relationshipTag;
        }
        #endregion

        /// <summary>
        /// Passes this operation as the entity together with the stored file data. The upload
        /// handler reads ID from the same object afterwards to report the result.
        /// </summary>
        public override void Execute()
        {
            AttachmentsController.InsertAttachment(this, AttachmentsConfiguration, new ExecuteAction(), m_localName, m_hostName, m_uploadedFile, m_objectId, m_objectType, m_relationshipTag);
        }

    
        /// <summary>
        /// The object type the attachment belongs to; the upload handler uses it to choose which
        /// business-object cache keys to drop after an insert.
        /// </summary>
        public string MasterTableRef => m_objectType;
    }

    public class AttachmentUpdate : AttachmentOp
    {
        #region Member Vars
        private string m_localName;
        private string m_hostName;
        private Stream m_uploadedFile;
        #endregion

        #region Con Structors
        /// <summary>
        /// Runs the same single-file checks as the insert constructor, but keeps the caller's
        /// attachment name and falls back to the uploaded file name only when that name is null or
        /// empty.
        /// </summary>
        public AttachmentUpdate(SessionContext context, HttpContext httpContext, string attachmentId, string attachmentName)
          : base(context, attachmentId, attachmentName)
        {
            if (httpContext.Request.Files.Count == 0)
                throw new Exception(S._S("There were no files uploaded in http request."));

            if (httpContext.Request.Files.Count > 1)
                throw new Exception(S._S("Can not handle more than one uploaded file in one request."));

            HttpPostedFile uploadedFile = httpContext.Request.Files[0];

            if (uploadedFile.FileName.Length == 0)
                return;

            if (uploadedFile.ContentLength == 0)
                throw new Exception(S._S("Uploaded File has no Content!"));

            m_localName = Path.GetFileName(uploadedFile.FileName);

            if (string.IsNullOrEmpty(Name))
                Name = m_localName;

            m_hostName = httpContext.Request.UserHostName;
            m_uploadedFile = uploadedFile.InputStream;
        }
        #endregion

        public override void Execute()
        {
            throw new NotImplementedException("Attachment update operation is not implemented yet.");
        }
    }

    public class AttachmentSend : AttachmentOp, ISendAttachment
    {
        private static readonly LogAccess _logger = new LogAccess();

        #region Member Vars
        /// <summary>
        /// Set only by the System.Web constructor; the ISessionContext constructor leaves it null.
        /// Send, SendFile and SendBytes all write to it.
        /// </summary>
        protected HttpResponse m_response = null;
        #endregion

        #region Con Structors
        /// <summary>
        /// Builds a SessionContext from the ASP.NET Core context, while all output goes to the
        /// System.Web response.
        /// </summary>
        public AttachmentSend(HttpContext context, Microsoft.AspNetCore.Http.HttpContext contextCore, string attachmentID, string attachmentName)
            : this(new SessionContext(contextCore), attachmentID, attachmentName)
        {
            m_response = context.Response;
        }

        public AttachmentSend(ISessionContext context, string attachmentID, string attachmentName)
          : base(context, attachmentID, attachmentName)
        {
        }
        #endregion

        /// <summary>
        /// ISendAttachment callback that writes a file from disk straight into the response body;
        /// SendBytes below does the same for a byte array.
        /// </summary>
        public void SendFile(string fileName)
        {
            m_response.WriteFile(fileName);
        }

        public void SendBytes(Byte[] bytes)
        {
            m_response.BinaryWrite(bytes);
        }

        public byte[] ReadFile(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        /// Passing a null content type makes Send derive the MIME type from the stored file name.
        /// </summary>
        public virtual void Send()
        {

            Send(null);
        }

        /// <summary>
        /// Reloads the attachment record by ID, so name, save type, directory and URL come from
        /// storage rather than from the caller. A missing record throws and ends as a 404.
        /// </summary>
        public void Send(string contentType)
        {
            try
            {
                using (Connection client = new Connection(SessionContext))
                {
                    AttachmentEntity entity = AttachmentsController.GetAttachmentById(client, ID);
                    if (entity == null)
                        throw new Exception(string.Format("Attachment with ID {0} was not found.", ID));

                    Name = entity.Name;
                    SaveType = entity.SaveType;
                    SaveDirectory = entity.SaveDirectory;
                    URL = entity.URL;
                }

                m_response.ClearHeaders();

                m_response.ContentType = contentType ?? HEAT.Attachments.Controllers.AttachsController.GetMimeType(Name);

                // UrlEncode turns spaces into plus signs, so they are swapped for %20: "my
                // file.txt" becomes "my%20file.txt".
                var contentDisposition = String.Format("attachment; filename=" + HttpUtility.UrlEncode(Name, Encoding.UTF8).Replace("+", "%20"));
                m_response.AddHeader("Content-Disposition", contentDisposition);

                // Plain text is decoded as UTF-8 and written as a string. Every other type goes
                // through SendAttachment, which receives this object both as the entity and as the
                // ISendAttachment output.
                if (m_response.ContentType.Trim() != "text/plain")
                {
                    AttachmentsController.SendAttachment(SessionContext, this, AttachmentsConfiguration, this);
                }
                else
                {
                    using (Connection client = new Connection(SessionContext))
                    {
                        Byte[] arr = AttachmentsController.ReadAttachmentBody(this, AttachmentsConfiguration, client);
                        string ret = "";
                        // A null body writes nothing, but the headers set above are still sent
                        // when the response is flushed.
                        if (arr != null)
                        {
                            ret = System.Text.Encoding.UTF8.GetString(arr);
                            m_response.Write(ret);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including a missing record, is logged and reported to the client
                // only as status 404.
                _logger.LogError(SubSystemID.Config, LoggingContext.FromSessionContext(SessionContext), e, e.Message);
                m_response.StatusCode = 404;
            }
            finally
            {
                // Runs on success and on failure; End stops any further writes to this response.
                m_response.Flush();
                m_response.End();
            }
        }

        /// <summary>
        /// Looks up the name by ID only when it is null, then returns the body bytes without
        /// touching the response.
        /// </summary>
        public Byte[] Read(string contentType)
        {
            if (Name == null)
                Name = AttachmentsController.GetAttachmentNameById(null, ID, SessionContext);
            Byte[] ret = null;
            using (Connection client = new Connection(SessionContext))
            {
                ret = AttachmentsController.ReadAttachmentBody(this, AttachmentsConfiguration, client);
            }
            return ret;
        }

        /// <summary>
        /// Lowercases the extension and looks it up under the Windows registry's HKEY_CLASSES_ROOT,
        /// using its "Content Type" value when present; it falls back to application/octet-stream
        /// when the key or the value is absent.
        /// </summary>
        protected string GetContentType(string fileName)
        {
            string ret = "application/octet-stream";

            string key = Path.GetExtension(fileName).ToLower();
            using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(key))
            {
                if (rk != null && rk.GetValue("Content Type") != null)
                {
                    ret = rk.GetValue("Content Type").ToString();
                }
            }

            return ret;
        }
    }

    public class ReportAttachmentSend : AttachmentSend
    {
        private static readonly LogAccess _logger = new LogAccess();
        /// <summary>
        /// Compared with "True" exactly, so "true" or the default "false" both take the
        /// scheduled-report branch.
        /// </summary>
        private string m_downloadReport = "false";
        public string FileExtension = "";

        public ReportAttachmentSend(HttpContext context, Microsoft.AspNetCore.Http.HttpContext contextCore, string AttachmentId, string attachmentName, string downLoadReport)
          : base(context, contextCore, AttachmentId, attachmentName)
        {
            m_response = context.Response;
            m_downloadReport = downLoadReport;
        }

        /// <summary>
        /// Uses the Name given to the constructor instead of reloading it from storage, and always
        /// sends application/octet-stream.
        /// </summary>
        public override void Send()
        {
            string ContentType = "application/octet-stream";
            try
            {
                m_response.ClearHeaders();

                m_response.ContentType = ContentType;

                string attachmentFileName = Name;
                // A name without a dot gets .rdl appended: "Sales" downloads as "Sales.rdl", while
                // "Sales.pdf" is kept as is.
                if (Name.LastIndexOf(".") < 0)
                    attachmentFileName = Name + ".rdl";

                m_response.AddHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", attachmentFileName));
                // When the flag is set, the bytes come from SSRS for this report name and are
                // written through SendBytes. Otherwise the controller sends the scheduled report
                // through this object's callbacks.
                if (m_downloadReport == "True")
                    SendBytes(Report.ReportHelper.DownloadReportFromSSRS(SessionContext, Name));
                else
                    AttachmentsController.SendScheduledReport(this, this);
            }
            catch (Exception e)
            {
                _logger.LogError(SubSystemID.Config, LoggingContext.FromSessionContext(SessionContext), e, e.Message);
                m_response.StatusCode = 404;
            }
            finally
            {
                m_response.Flush();
                m_response.End();
            }
        }

    }

    /// <summary>
    /// Passes the blob ID as the attachment ID with no name, so the inherited Send resolves the
    /// name and content type from storage.
    /// </summary>
    public class BlobAttachmentSend : AttachmentSend
    {
        public BlobAttachmentSend(HttpContext context, Microsoft.AspNetCore.Http.HttpContext contextCore, string blobId)
            : base(context, contextCore, blobId, null)
        {
        }
    }

}
