/*
 * Serves attachment records over the Web API: Get returns one attachment's stored body by ID, Post
 * saves each uploaded multipart file against a master object, and Delete removes one attachment by
 * ID. Each action takes the session context stored in Request.Properties, bumps a per-tenant
 * request counter and pushes a telemetry event tagged with the resulting HTTP status. Post does
 * its per-file work in local functions that share one result list, so a single response can report
 * both successes and failures. An unexpected exception in any action is logged under an
 * action-specific code and answered with ISM_5000.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using Autofac;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.RateLimit;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.Action;
using DataLayer;
using Logging.Counters;
using ServiceManager.Logging;
using Uno.Authentication.Common;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.RestAPI.Interfaces;
using JalleVan.WebUI.RestAPI.RateLimit;

namespace SaaS.WebUI.RestAPI.Controllers.Attachment
{
    [ValidationFilter]
    public class AttachmentController : ApiController
    {

     /// <summary>
     /// Looks up the attachment record, reads its whole body into memory and returns it as a file
     /// response named after the stored attachment name.
     /// </summary>
     public IHttpActionResult Get(string ID)
        {
            // The context is read before the try block so that the catch block can still tag its
            // telemetry and log entry with the tenant's application ID.
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.APIGetRequests, AttachmentBusinessObject, 1);
                AttachmentsConfiguration configuration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                using (IConnection connection = new Connection(sessionContext))
                {
                    AttachmentEntity attachments = AttachmentsController.GetAttachmentById(connection, ID);
                    // An unknown ID is answered with ISM_4000 and counted in telemetry as
                    // BadRequest rather than NotFound.
                    if (attachments == null)
                    {
                        apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, false);
                        return new CustomExceptionHandler("ISM_4000", "Attachment with " + ID + " not found").response;
                    }
                    // The body is fully buffered into a byte array while the connection is still
                    // open. The returned stream therefore does not depend on the connection that
                    // the using block disposes.
                    byte[] array = AttachmentsController.ReadAttachmentBody(attachments, configuration, connection);
                    apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.OK, null, false);
                    return new AttachmentResponse(new MemoryStream(array), Request, attachments.Name);
                }
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05300", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Get attachment by ID", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Form fields and files are read from HttpContext.Current.Request instead of a bound
        /// parameter, because the upload arrives as multipart form data.
        /// </summary>
        public IHttpActionResult Post()
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                var httpRequest = HttpContext.Current.Request;
                string masterObjectId = httpRequest["ObjectId"];
                string masterObjectType = httpRequest["ObjectType"];
                string relationshipTag = httpRequest["RelationshipTag"];
                // When LangCode is set, every file must be a workbook whose first cell holds that
                // same code. The code is also stored as the attachment Description.
                string langCode    = httpRequest["LangCode"];
                string hostName = httpRequest.UserHostAddress;
                // Holds one UploadResult per processed file. The local functions below append to
                // it through closure.
                List<UploadResult> docfiles = new List<UploadResult>();
                AttachmentsConfiguration configuration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.APIPostRequests, "Attachment", 1);
                // Each file is handled on its own, so a rejected file does not stop the later
                // ones. Example: for three files where the second has an invalid type, the results
                // are uploaded, failed, uploaded, and the response is 300.
                if (httpRequest.Files.Count > 0)
                {                  
                    for(int j = 0; j < httpRequest.Files.Count; j++)
                    {
                        ProcessFiles(j);
                    }
                    // If any file fails, the whole response becomes 300 MultipleChoices carrying
                    // the full result list, including the successful uploads. Only a batch in
                    // which every file succeeded gets 200.
                    if (docfiles.FindAll(a => a.IsUploaded == false).Count > 0)
                    {
                     apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Post.ToString(), HttpStatusCode.MultipleChoices, null, false);
                        return Content(HttpStatusCode.MultipleChoices, docfiles);
                    }
                    
                    apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Post.ToString(), HttpStatusCode.OK, null, false);
                    return Ok(docfiles);
                }

                // Adds exactly one UploadResult for the file at index j. The exception is any
                // error other than AttachmentUserException: it escapes to the outer catch and
                // fails the whole request with ISM_5000, discarding the results collected so far.
                void ProcessFiles(int j)
                {

                    HttpPostedFile httpPostedFile = httpRequest.Files[j];
                    // Parts with zero length or without a file name are rejected as having no
                    // content.
                    if (httpPostedFile.ContentLength > 0 && !string.IsNullOrEmpty(httpPostedFile.FileName))
                    {
                        // The file type is checked by name against the session's rules before any
                        // content is read.
                        if (AttachmentsController.ValidateAttachmentType(httpPostedFile.FileName, sessionContext))
                        {
                            if (!string.IsNullOrEmpty(langCode))
                            {
                                // The mismatch result is already added inside
                                // ValidateLanguageFileAttachment, so this branch only needs to
                                // stop.
                                if (!ValidateLanguageFileAttachment(httpPostedFile.FileName, httpPostedFile.InputStream))
                                {
                                    return;
                                }
                            }
                            try
                            {
                                AttachmentEntity attachments = new AttachmentEntity
                                {
                                    ContentLength = httpPostedFile.ContentLength,
                                    Name = httpPostedFile.FileName,
                                    ContentType = httpPostedFile.ContentType,
                                    SaveDirectory = string.Empty,
                                    SaveType = string.Empty,
                                    SessionContext = sessionContext,
                                    Description = String.IsNullOrEmpty(langCode) ? "" : langCode
                                };
                                // The string returned by InsertAttachment is sent back to the
                                // caller as the Message of the result.
                                string temp1 = AttachmentsController.InsertAttachment(attachments, configuration, new ExecuteAction(), httpPostedFile.FileName, hostName, httpPostedFile.InputStream, masterObjectId, masterObjectType, relationshipTag);
                                docfiles.Add(new UploadResult { FileName = httpPostedFile.FileName, IsUploaded = true, Message = temp1 });
                            }  
                            catch (AttachmentUserException ex)
                            {
                                _logger.LogError("APP-ODA-05301", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Post attachment", null);
                                docfiles.Add(new UploadResult { FileName = httpPostedFile.FileName, IsUploaded = false, Message = "Upload Failed, " + ex.Message });
                            }
                        }
                        else
                        {
                            docfiles.Add(new UploadResult { FileName = httpPostedFile.FileName, IsUploaded = false, Message = "Upload Failed, Invalid attachment type." });
                            return;
                        }
                    }
                    else
                    {
                        docfiles.Add(new UploadResult { FileName = httpPostedFile.FileName, IsUploaded = false, Message = "Upload Failed, Content not found." });
                    }
                }           
                // Opens the uploaded stream as a workbook and compares the formula text of the
                // first cell on the first sheet with LangCode, using an exact, case-sensitive
                // comparison. On a mismatch it logs an error, records a failed result and returns
                // false.
                bool ValidateLanguageFileAttachment(String fileName, Stream inputStream)
                {
                    SpreadsheetGear.IWorkbook optionWb = SpreadsheetGear.Factory.GetWorkbookSet().Workbooks.OpenFromStream(inputStream);
                    string languageCodeOfUploadedFile = optionWb.Worksheets[0].Cells[0, 0].Formula;
                    if (languageCodeOfUploadedFile != langCode) {
                        _logger.LogError("APP-ODA-05301", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), "Upload Failed, Uploaded Language File code " + languageCodeOfUploadedFile + " doesn't match with Language selected "+ langCode, "AttachmentController - Exception found at Post attachment");
                        docfiles.Add(new UploadResult { FileName = fileName, IsUploaded = false, Message = "Upload Failed, Imported file does not match with the language selected. Please select correct language file" });
                        return false;
                       }
                    return true;
                }
            
                // Reached only when the request carries no files. Telemetry records NoContent, and
                // the ISM_2003 response carries the message.
                apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Post.ToString(), HttpStatusCode.NoContent, null, false);
                return new CustomExceptionHandler("ISM_2003", "files not found to upload")
                   .response;
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05302", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Post attachment endpoint", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Deletes the attachment with the given ID. When no exception occurs, it answers ISM_2003,
        /// recorded in telemetry as NoContent.
        /// </summary>
        public IHttpActionResult Delete(string ID)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.APIDeleteRequests, "Attachment", 1);
                AttachmentsConfiguration configuration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                using (IConnection connection = new Connection(sessionContext))
                {
                    AttachmentsController.DeleteAttachment(connection, configuration, ID);
                    apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Delete.ToString(), HttpStatusCode.NoContent, null, false);
                    return new CustomExceptionHandler("ISM_2003")
                        .response;
                }
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Delete.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logger.LogError("APP-ODA-05303", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Delete attachment", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

       
        /// <summary>
        /// This instance field is initialized from the static container. Static initializers run
        /// before any instance is built, so the container declared below is already set.
        /// </summary>
        public IApiTelemetry apiTelemetry = container.Resolve<IApiTelemetry>();

        /// <summary>
        /// A single container shared by every instance of this controller.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();

        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// The business-object name used for telemetry events and the Get counter. Post and Delete
        /// pass the same text as a literal.
        /// </summary>
        private static readonly string AttachmentBusinessObject = "Attachment";
    }
}
