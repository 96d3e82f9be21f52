/*
 * Serves attachment downloads and handles icon uploads for service request templates through
 * classic ASP.NET handlers. DownloadAttachment resolves the stored attachment name for an
 * objectId, picks a MIME type from it and streams the file through AttachmentSend, turning a
 * missing attachment into a 404. UploadAttachment is asynchronous: BeginProcessRequest creates an
 * UploadAttachmentDataResult, which queues DoRequest on the thread pool. DoRequest re-encodes and
 * thumbnails each posted image, stores it through UploadServiceReqIcon and writes the new ids
 * back. Success and each error path end in SetCompleted, which signals the wait handle and calls
 * ASP.NET's callback only on its first call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Services;
using AppServer.Common;
using DataLayer;
using HEAT.SelfService.Controllers;
using HEAT.ServiceCatalog.Controllers;
using HEAT.WebUI;
using HEAT.WebUI.ChangeLogger;
using SaaS.WebUI;
using SaaS.WebUI.Action;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Controllers;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.ServiceCatalog;
using S = SaaS.WebUI.S;

namespace SaaS.ServiceCatalog.Handlers
{
    /// <summary>
    /// Returns a stored attachment for the objectId taken from the request values.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class DownloadAttachment : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            try
            {
                // SessionContext needs the converted context; the original context is still used
                // for request values and the response.
                var httpContext = WebUI.Context.ContextConverter.Convert(context);

                string objectId = context.Request["objectId"];
                var sessionContext = new SessionContext(httpContext);

                string attachURI;
                // The connection lives only for the name lookup and is closed before any bytes are
                // sent.
                using (var connection = new Connection(sessionContext))
                {
                    attachURI = AttachmentsController.GetAttachmentNameById(connection, objectId, sessionContext);
                }
                // An unknown id yields an empty name, which becomes a FileNotFoundException; the
                // catch below turns it into a 404.
                if (String.IsNullOrEmpty(attachURI))
                {
                    throw new FileNotFoundException(S._S("Invalid attachment id !"), objectId);
                }
                var mimeType = HEAT.Attachments.Controllers.AttachsController.GetMimeType(attachURI);
                var attachSend = new AttachmentSend(context, httpContext, objectId, attachURI);
                attachSend.Send(mimeType);
            }
            catch (FileNotFoundException fileEx)
            {
                // Only FileNotFoundException is mapped to 404; any other exception propagates to
                // ASP.NET. The exception message becomes the status description.
                context.Response.Clear();
                context.Response.StatusCode = 404;
                context.Response.StatusDescription = fileEx.Message;
                context.Response.End();
            }
        }

        public bool IsReusable
        {
            get
            {
                // False makes ASP.NET create a new handler instance for each request.
                return false;
            }
        }
    }

    /// <summary>
    /// Uploads icon images for a service request template, doing the work off the request thread.
    /// </summary>
    public class UploadAttachment : IHttpAsyncHandler
    {
        #region IHttpAsyncHandler Members

        public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback cb, object asyncState)
        {
            // The content type is set before the work is queued, so both the result list and any
            // error text go out as plain text.
            httpContext.Response.ContentType = "text/plain";
            return new UploadAttachmentDataResult(httpContext, cb, asyncState);
        }

        public void EndProcessRequest(IAsyncResult asyncResult)
        {
            // Runs after the callback fires; once the event is closed here, AsyncWaitHandle must
            // not be used.
            asyncResult.AsyncWaitHandle.Close();
        }

        public void ProcessRequest(HttpContext context)
        {
            // ASP.NET calls the Begin/End pair for async handlers, so this synchronous entry point
            // is not meant to run.
            throw new InvalidOperationException();
        }
        #endregion

        #region IHttpHandler Members

        public bool IsReusable
        {
            get
            {
                // Reuse is possible because all per-request state lives in
                // UploadAttachmentDataResult, not in the handler.
                return true;
            }
        }

        /// <summary>
        /// Carries one upload's state and implements the IAsyncResult contract that ASP.NET waits
        /// on.
        /// </summary>
        private class UploadAttachmentDataResult : IAsyncResult
        {
            private object m_asyncState;
            private System.Threading.ManualResetEvent m_completedEvent;
            private bool m_completedSynchronously;
            /// <summary>
            /// Holds 0 until finished, then 1; it is an int so that Interlocked and VolatileRead
            /// can work on it.
            /// </summary>
            private int m_completed;
            private AsyncCallback m_cb;
            private HttpResponse m_response;
            private HttpRequest m_request;


            #region IAsyncResult Members

            object IAsyncResult.AsyncState
            {
                get { return m_asyncState; }
            }

            System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get { return m_completedEvent; }
            }

            bool IAsyncResult.CompletedSynchronously
            {
                get { return m_completedSynchronously; }
            }

            bool IAsyncResult.IsCompleted
            {
                get { return CheckCompleted(); }
            }

            #endregion

            public UploadAttachmentDataResult(HttpContext httpContext, AsyncCallback cb, object asyncState)
            {
                m_asyncState = asyncState;
                m_completedEvent = new System.Threading.ManualResetEvent(false);
                m_completedSynchronously = false;
                m_cb = cb;
                m_response = httpContext.Response;
                m_request = httpContext.Request;

                try
                {
                    // The worker receives a clone of the context, while the original Request and
                    // Response are kept in fields. DoRequest reads the files from the original
                    // request, and the ids and session from the clone.
                    System.Threading.ThreadPool.QueueUserWorkItem(
                        new System.Threading.WaitCallback(DoRequest),
                        HttpContextExtended.Clone(httpContext)); 
                }
                catch (Exception e)
                {
                    // If queueing fails, the result is marked synchronous, and the error path
                    // calls the callback before the constructor returns.
                    m_completedSynchronously = true;
                    WriteErrorResponse(e);
                }
            }

             private bool CheckCompleted()
            {
                // VolatileRead makes the worker thread's write to m_completed visible to the
                // thread that polls.
                return m_completedSynchronously || System.Threading.Thread.VolatileRead(ref m_completed) != 0;
            }

            private void SetCompleted()
            {
                // Exchange returns the old value, so only the first call sets the event and
                // invokes the callback. Later calls, for example from an error path after success,
                // return at once.
                if (System.Threading.Interlocked.Exchange(ref m_completed, 1) != 0)
                {
                    return;
                }
                m_completedEvent.Set();
                m_cb(this);
            }
            
            private void DoRequest(object x)
            {
                try 
                {                    
                    var extended = (HttpContextExtended) x;
                    string objectId = extended.Request["objectId"];

                    // A missing or empty objectId ends the request with an error message instead
                    // of results.
                    if (string.IsNullOrEmpty(objectId))
                    {       
                        throw new Exception(S._S("There is no object to attach file to."));
                    }

                    var attachmentURIs = new List<string>();
                    for (int i = 0; i < m_request.Files.Count; i++)
                    {
                        HttpPostedFile file = m_request.Files[i];
                        // Empty file inputs in the form arrive with no name and are skipped.
                        if (file.FileName.Length == 0) 
                        {
                            continue; 
                        }

                        // An empty file stops the whole batch with an error; files handled earlier
                        // in the loop are already stored.
                        if (file.ContentLength == 0)
                        {
                            throw new Exception(S._S("Uploaded File has no Content!"));
                        }
                        // Every file is decoded as an image and re-encoded, so the stored bytes
                        // come from ImageToStream, not from the raw upload.
                        var image = HEAT.Attachments.Controllers.AttachsController.StreamToImage(file.InputStream);

                        string contentType = file.ContentType;
                        // PNG uploads are relabelled before encoding; the new label still contains
                        // "image", so they take the thumbnail path below.
                        if (contentType == "image/png")
                        {
                            contentType = "image/x-png"; 
                        }
                        Stream fileStream = HEAT.Attachments.Controllers.AttachsController.ImageToStream(image, contentType);
                        image.Dispose();

                        string draftRecId = DraftController.GetDraftIdByTemplateId(objectId, extended.SessionContext);
                        // Duplicate names are checked only when the template has no draft; uploads
                        // to a draft skip the check.
                        if (string.IsNullOrEmpty(draftRecId))
                        {
                            if (HEAT.Attachments.Controllers.AttachsController.FileWithSameNameExists(file.FileName, objectId, extended.SessionContext))
                            {
                                throw new Exception(S._S("Image with the same name already attached to this object. Please change the name."));
                            }
                        }

                        if (contentType.Contains("image")) 
                        {
                            // Thumbnails are 110 by 110 pixels. The size limit passed is 50, which
                            // the error message reports as kB.
                            int thumbSize = 110;
                            uint maxSizeImage = 50;

                            // Within the limit, the re-encoded stream is replaced by a thumbnail
                            // built from the original upload stream; over the limit, the batch
                            // stops.
                            if (HEAT.Attachments.Controllers.AttachsController.IsImageHasValidSize(maxSizeImage, file.InputStream))
                            {
                                fileStream.Dispose();
                                using (var thumbnail = HEAT.Attachments.Controllers.AttachsController.GetThumbnail(thumbSize, thumbSize, file.InputStream))
                                {
                                    fileStream = HEAT.Attachments.Controllers.AttachsController.ImageToStream(thumbnail, contentType);
                                }
                            }
                            else
                            {
                                throw new Exception(S._S("Image size has exceeded upload limits: {0} kB.", maxSizeImage));
                            }
                        }
                        // The stored id is collected, and the stream is disposed once the upload
                        // has consumed it.
                        attachmentURIs.Add(UploadServiceReqIcon(extended, objectId,
                            draftRecId , file.FileName, fileStream));
                        fileStream.Dispose();
                    }

                    // For ids "a1" and "b2" the output is {attachments:['a1','b2']}; with no files
                    // it is {attachments:[]}. Keys are unquoted and strings single-quoted, so the
                    // client must parse that form rather than strict JSON.
                    string jsonAttachments = string.Empty;
                    foreach (string attachId in attachmentURIs)
                    {
                        jsonAttachments += String.Format("'{0}',", attachId);
                    }

                    jsonAttachments = jsonAttachments.TrimEnd(',');
                    extended.Response.Write("{attachments:[" + jsonAttachments + "]}");
                    // Completion is signalled only after the body is written.
                    SetCompleted();
                }
                catch (Exception e)
                {
                    WriteErrorResponse(e);
                }
            }


            /// <summary>
            /// Joins the messages of the exception and of each inner exception, one per line, so
            /// wrapped causes reach the client.
            /// </summary>
            public void WriteErrorResponse(Exception e)
            {                
                try
                {
                    string str = "";
                    for(; e != null; e = e.InnerException)
                    { 
                        str += e.Message + "\n";
                    }
                    WriteErrorResponse(str);
                }
                catch(Exception)
                {
                    WriteErrorResponse(S._S("Unknown error - can't get error message from an exception."));
                }
            }

            /// <summary>
            /// The status code is left as it is, so errors go out as ordinary text bodies. The
            /// finally block makes SetCompleted run even if writing fails, so the request can
            /// always finish.
            /// </summary>
            public void WriteErrorResponse(string message)
            {
                try
                {
                    if (m_response != null)
                    {
                        m_response.Clear();
                        m_response.Write(message);
                    }
                }
                finally
                {
                    SetCompleted();
                }
            }

            private static string UploadServiceReqIcon(HttpContextExtended extended, string strObjectId, string strDraftRecId, string localName, Stream fileStream)
            {
                // Drops any client path, so "C:\pics\icon.png" is stored as "icon.png".
                var fileName = Path.GetFileName(localName);

                var aspNetCoreContext = extended.AspNetCoreContext;
                var hrContext = extended.SessionContext;
                // Applies the current metadata project and a change-log transaction id to the
                // session before any database work.
                MetadataProjectController.ApplyCurrentMetadataProject(aspNetCoreContext, hrContext);
                ChangeLogger.SetTxIdInSessionContext(hrContext);

                using (var conn = new DataLayer.Connection(hrContext))
                {
                    string userName, currentUserPublicKey;
                    ServiceCatalogService.RetrieveUserInfo(conn, hrContext, out userName, out currentUserPublicKey);

                    // Both current icon ids are read before the insert, so the comparison below
                    // uses the values from before this upload.
                    string oldIconId = SelfServiceAttachmentController.GetIconId(conn,strDraftRecId);
                    string defaultIconId = SelfServiceAttachmentController.GetIconId(conn, strObjectId);

                    // The attachment belongs to the draft when the draft id is not null, otherwise
                    // to the template itself; storage is forced to the database.
                    AttachmentInsert attachInsert = new AttachmentInsert(fileStream, fileName, strDraftRecId ?? strObjectId, "ServiceReqTemplate#", extended.SessionContext);
                    attachInsert.SaveType = DataLayer.AttachmentsSaveType.Database;
                    attachInsert.Execute();

                    var result = new SaveAndActionResponse();
                    if (!String.IsNullOrEmpty(attachInsert.ID))
                    {
                        var valuePairs = new Dictionary<string, object>();
                        using (var transaction = new HEAT.SelfService.Models.scObjects.scObjectTransaction(extended.SessionContext, conn))
                        {
                            using (var logConnection = new DataLayer.Connection(extended.SessionContext))
                            {
                                var helper = new ChangeLogHelper(extended.SessionContext, aspNetCoreContext);
                                // The row is captured before the update so the "U" change-log
                                // entry can hold the previous values.
                                var oldXml = helper.GetRowXmlDataWithCheckForNull(strDraftRecId ?? strObjectId, "ServiceReqTemplate#", conn);

                                valuePairs.Add("IconName", attachInsert.ID); 
                                transaction.Update("ServiceReqTemplate#", strDraftRecId ?? strObjectId, valuePairs, result.errors);
                                transaction.Execute(result, () => new ExecuteAction());
                                // Change-log entries are written only after the commit, on a
                                // separate connection. Clear empties the helper between the
                                // Attachment# and FusionAttachments# saves, so each save holds one
                                // entry.
                                transaction.Commit();

                                helper.AddChangeLogState("U", strDraftRecId ?? strObjectId, "ServiceReqTemplate#", logConnection, oldXml, false);

                                helper.AddChangeLogState("C", attachInsert.ID, "Attachment#", logConnection, null);
                                helper.Save(logConnection);

                                helper.Clear();
                                helper.AddChangeLogState("C", attachInsert.ID, "FusionAttachments#", logConnection, null);
                                helper.Save(logConnection);
                            }
                        }
                    }

                    // The draft's previous icon is removed only when both ids exist and differ; an
                    // icon id equal to the template's is kept. The deletion is logged against both
                    // tables.
                    if (!string.IsNullOrEmpty(oldIconId) && !string.IsNullOrEmpty(defaultIconId) && defaultIconId != oldIconId)
                    {
                        var config = extended.SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                        SelfServiceAttachmentController.RemoveOldIcon(conn, hrContext, oldIconId, config);

                        using (var logConnection = new DataLayer.Connection(hrContext))
                        {
                            ChangeLogHelper helper = new ChangeLogHelper(hrContext, aspNetCoreContext);
                            helper.AddChangeLogState("D", oldIconId, "FusionAttachments#", logConnection, null);
                            helper.Save(logConnection);

                            helper.Clear();
                            helper.AddChangeLogState("D", oldIconId, "Attachment#", logConnection, null);
                            helper.Save(logConnection);

                        }
                    }

                    // May be null or empty if the insert produced no id; such a value appears as
                    // '' in the response list.
                    return attachInsert.ID;
                }
            }
        }
        #endregion
    }
}
