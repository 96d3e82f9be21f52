/*
 * Backs a translation editor that keeps draft language files as spreadsheet attachments. Grid
 * records are turned into an Excel workbook by LocalizationController and stored as an attachment.
 * Post in draft mode inserts a new attachment, while Put writes the body of the attachment named
 * by businessObjectID. Stored drafts are read back by converting the attachment's spreadsheet into
 * grid data. Publishing pushes records into the live translations through
 * UpdateTranslationsFromInLineEditor, and Post also deletes the draft attachment at that point.
 * Put calls LanguageAttachmentInfo to fetch the stored draft before merging edits into it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Linq;
using System.Web.Http;
using System.Collections.Generic;
using Autofac;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.RateLimit;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.Action;
using SpreadsheetGear;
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
    public class LanguageAttachmentController : ApiController
    {
        /// <summary>
        /// Returns every translation for languageCode except those removed by passing each record
        /// in draftLangFileData to Remove. A draft record drops out only when the collection treats
        /// it as equal to one of its own entries. Unlike the other reads, this action pushes
        /// telemetry only when it fails.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetPublishedDataByFilter(string filterType, string filterValue,string languageCode, List<Records> draftLangFileData)
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.APIGetRequests, AttachmentBusinessObject, 1);
                AttachmentsConfiguration configuration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                var translation = LocalizationController.GetAllTranslations(languageCode, sessionContext);

                if (draftLangFileData != null)
                {
                    foreach(var item in draftLangFileData)
                    {
                        translation.Remove(item);
                    }
                }
                return Ok(translation);
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logAccess.LogError("APP-ODA-05300", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Get attachment by ID", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }
        /// <summary>
        /// Reads the stored spreadsheet attachment by ID and returns it converted to grid data by
        /// GetJSONDataFromExcel. Telemetry records OK before the conversion runs, so a failed
        /// conversion produces an OK event followed by an InternalServerError event from the catch.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetLanguagesAttachementInfo(string ID)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.APIGetRequests, AttachmentBusinessObject, 1);
                AttachmentsConfiguration configuration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                using (IConnection connection = new Connection(sessionContext))
                {
                    AttachmentEntity attachments = AttachmentsController.GetAttachmentById(connection, ID);
                    if (attachments == null)
                    {
                        apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, false);
                        return new CustomExceptionHandler("ISM_4000", "Attachment with " + ID + " not found").response;
                    }
                    byte[] array = AttachmentsController.ReadAttachmentBody(attachments, configuration, connection);
                    apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.OK, null, false);
                    var attachment = LocalizationController.GetJSONDataFromExcel(new MemoryStream(array), sessionContext);
                    return Ok(attachment);
                }
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logAccess.LogError("APP-ODA-05300", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Get attachment by ID", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// A parameterless overload of the same GET action that returns an empty 200 response.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetLanguagesAttachementInfo()
        {
            return Ok();
        }
        /// <summary>
        /// Writes edited grid records back into a language file attachment and, for saveandpublish,
        /// also publishes them.
        /// </summary>
        [System.Web.Http.HttpPut]
        public IHttpActionResult Put(DataGridRecordsData dataGridRecordsData)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                string languageCode = dataGridRecordsData.languageCode;
                string languageDisplayName = dataGridRecordsData.languageDisplayName;
                DataGridRecordsData dataGridRecords = dataGridRecordsData;
                // With a businessObjectID, the stored draft is loaded and only request records
                // whose status is exactly "Modified" (case-sensitive, unlike Post) are copied onto
                // it. Edits are therefore merged into the stored rows instead of replacing the
                // file. Without an ID, the request's records are written as sent.
                if (!string.IsNullOrEmpty(dataGridRecordsData.businessObjectID))
                {
                    dataGridRecords = LanguageAttachmentInfo(dataGridRecordsData.businessObjectID);
                    foreach (var gridRecord in dataGridRecordsData.updatedLangFileData.Where(x => x.translationStatus == "Modified"))
                    {
                        // A stored row matches when objectType, objectName, propertyName, from and
                        // area are all equal, and every match takes the edited translation and
                        // status. Example: one Modified record keyed A/B/C/D/E updates each stored
                        // row with those five keys; stored rows with no matching edit stay
                        // unchanged.
                        dataGridRecords.updatedLangFileData.Where(x => x.objectType == gridRecord.objectType
                        && x.objectName == gridRecord.objectName
                        && x.propertyName == gridRecord.propertyName
                        && x.from == gridRecord.from
                        && x.area == gridRecord.area).ToList().ForEach(x => { x.translation = gridRecord.translation; x.translationStatus = gridRecord.translationStatus; });
                    }
                }
                IWorkbook workbook = LocalizationController.ConvertDataToExcelFormat(dataGridRecords.updatedLangFileData, languageCode, languageDisplayName, sessionContext, dataGridRecordsData.requestType);
                AttachmentsConfiguration configuration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                MemoryStream memoryStream = new MemoryStream();
                // FileFormat.Excel8 writes the workbook into memory in the binary .xls format.
                workbook.SaveToStream(memoryStream, FileFormat.Excel8);
                try
                {
                    using (IConnection connection = new Connection(sessionContext))
                    {
                        // ID ties this write to the attachment named by businessObjectID. The file
                        // name and description come from the request, not from the stored draft.
                        AttachmentEntity attachments = new AttachmentEntity
                        {
                            ContentLength = 100,
                            Name = dataGridRecordsData.FileName,
                            ContentType = "",
                            SaveDirectory = string.Empty,
                            SaveType = string.Empty,
                            SessionContext = sessionContext,
                            ID = dataGridRecordsData.businessObjectID,
                            Description = dataGridRecordsData.languageFileDescription
                        };
                        // ReadToEnd turns the workbook bytes into the string form that
                        // WriteAttachmentBody takes.
                        string byteData = AttachmentsController.ReadToEnd(memoryStream);
                        AttachmentsController.WriteAttachmentBody(attachments, configuration, byteData,null, connection, false, false, true);
                    }
                }
                catch (AttachmentUserException ex)
                {
                    // An AttachmentUserException here ends the request with ISM_5000 without a
                    // telemetry event, and the publish step below is skipped.
                    _logAccess.LogError("APP-ODA-05301", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Post attachment", null);
                    return new CustomExceptionHandler("ISM_5000").response;
                }
                // Publishing runs only after the attachment write has succeeded. It sends only the
                // request's Modified records, not the merged stored rows.
                if (dataGridRecordsData.requestType == "saveandpublish")
                {
                    LocalizationController.UpdateTranslationsFromInLineEditor(dataGridRecordsData.updatedLangFileData.Where(s => s.translationStatus == "Modified").ToList(), languageCode, sessionContext);
                }
                return Ok();
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logAccess.LogError("APP-ODA-05302", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Post attachment endpoint", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Chooses between two modes by requestType. An empty value or "saveasdraft" stores the
        /// filtered records as a new spreadsheet attachment; any other value publishes the records
        /// and deletes the draft attachment. The master-object link fields and the client host
        /// address come from the raw request.
        /// </summary>
        public IHttpActionResult Post(DataGridRecordsData dataGridRecordsData)
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            AttachmentsConfiguration configuration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
            string temp1 = String.Empty;
            try
            {
                var httpRequest = HttpContext.Current.Request;
                string masterObjectId = httpRequest["ObjectId"];
                string masterObjectType = httpRequest["ObjectType"];
                string relationshipTag = httpRequest["RelationshipTag"];
                string fileDescription = httpRequest["FileDescription"];
                string hostName = httpRequest.UserHostAddress;
                
                    // When the body is null or holds no records, nothing is stored and the method
                    // falls through to return Ok with an empty temp1.
                    if (dataGridRecordsData != null)
                    {
                        string langCodes = dataGridRecordsData.languageCode;
                        string languageDisplayName = dataGridRecordsData.languageDisplayName;

                        if (dataGridRecordsData.updatedLangFileData!=null && dataGridRecordsData.updatedLangFileData.Count > 0)
                        {
                            // Statuses are compared in lower case, so "Draft", "DRAFT" and "draft"
                            // all pass. Records with any other status are left out of the draft
                            // workbook. Example: statuses Publish, Draft and New keep two of the
                            // three records.
                            List<Records> updatedrecords = dataGridRecordsData.updatedLangFileData.Where(x => x.translationStatus.ToLower() == "publish" 
                            || x.translationStatus.ToLower() == "draft"
                            || x.translationStatus.ToLower() == "modified").ToList();
                            if (string.IsNullOrEmpty(dataGridRecordsData.requestType) || dataGridRecordsData.requestType == "saveasdraft")
                            {
                                // In draft mode the workbook builder always receives an empty
                                // request type, whatever the request said.
                                IWorkbook workbook = LocalizationController.ConvertDataToExcelFormat(updatedrecords, langCodes, languageDisplayName, sessionContext, "");

                                MemoryStream memoryStreamFile = new MemoryStream();
                                workbook.SaveToStream(memoryStreamFile, FileFormat.Excel8);
                                List<UploadResult> docfiles = new List<UploadResult>();
                                // The tenant request counter is bumped only in draft mode.
                                RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.APIPostRequests, "Attachment", 1);

                                // The attachment type is validated against the FileName sent by
                                // the client, not against the generated workbook.
                                if (AttachmentsController.ValidateAttachmentType(dataGridRecordsData.FileName, sessionContext))
                                {

                                    try
                                    {
                                        // Unlike in Put, SaveDirectory is set to the file-name
                                        // part of FileName and no ID is set.
                                        AttachmentEntity attachments = new AttachmentEntity
                                        {
                                            ContentLength = 100,
                                            Name = dataGridRecordsData.FileName,
                                            ContentType = "",
                                            SaveDirectory = Path.GetFileName(dataGridRecordsData.FileName),
                                            SaveType = string.Empty,
                                            SessionContext = sessionContext,
                                            Description = dataGridRecordsData.languageFileDescription
                                        };
                                        // On success, temp1 keeps the result of InsertAttachment,
                                        // which becomes the final Ok body.
                                        temp1 = AttachmentsController.InsertAttachment(attachments, configuration, new ExecuteAction(), dataGridRecordsData.FileName, hostName, memoryStreamFile, masterObjectId, masterObjectType, relationshipTag);
                                        docfiles.Add(new UploadResult { FileName = dataGridRecordsData.FileName, IsUploaded = true, Message = temp1 });
                                    }
                                    catch (AttachmentUserException ex)
                                    {
                                        _logAccess.LogError("APP-ODA-05301", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Post attachment", null);
                                        docfiles.Add(new UploadResult { FileName = dataGridRecordsData.FileName, IsUploaded = false, Message = "Upload Failed, " + ex.Message });
                                    }
                                }
                                else
                                {
                                    docfiles.Add(new UploadResult { FileName = dataGridRecordsData.FileName, IsUploaded = false, Message = "Upload Failed, Invalid attachment type." });
                                }
                                // Only one file is handled here, so the list holds at most one
                                // result. Its failure message is returned as ISM_4000.
                                UploadResult failedUpload = docfiles.FirstOrDefault(x => !x.IsUploaded);
                                if (failedUpload != null)
                                {
                                    return new CustomExceptionHandler("ISM_4000", failedUpload.Message).response;
                                }
                            }
                            else
                            {
                                // Publish mode sends the full updatedLangFileData list, not the
                                // status-filtered one, and returns the import result directly.
                                var importResult = LocalizationController.UpdateTranslationsFromInLineEditor(dataGridRecordsData.updatedLangFileData, dataGridRecordsData.languageCode, sessionContext);
                                // The draft attachment is deleted only after the translations have
                                // been updated. If the update throws, the draft stays in place.
                                if (!string.IsNullOrEmpty(dataGridRecordsData.businessObjectID))
                                {
                                    using (IConnection connection = new Connection(sessionContext))
                                    {
                                        AttachmentsController.DeleteAttachment(connection, configuration, dataGridRecordsData.businessObjectID);
                                    }
                                }
                                return Ok(importResult);
                            }
                        }
                    }
                 
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Post.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logAccess.LogError("APP-ODA-05302", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Post attachment endpoint", null);
                return new CustomExceptionHandler("ISM_5000").response;
            }
            // Reached after a successful draft insert or when there was nothing to process. In the
            // second case temp1 is empty.
            return Ok(temp1);
        }
        /// <summary>
        /// Loads a stored language file attachment and parses it into grid data. A missing
        /// attachment or any exception yields a new, empty DataGridRecordsData instead of an error
        /// response, and Put merges edits into whatever this returns.
        /// </summary>
        public DataGridRecordsData LanguageAttachmentInfo(string ID)
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.APIGetRequests, AttachmentBusinessObject, 1);
                AttachmentsConfiguration configuration = sessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                using (IConnection connection = new Connection(sessionContext))
                {
                    AttachmentEntity attachments = AttachmentsController.GetAttachmentById(connection, ID);
                    if (attachments == null)
                    {
                        apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.BadRequest, null, false);
                        return new DataGridRecordsData();
                    }
                    byte[] array = AttachmentsController.ReadAttachmentBody(attachments, configuration, connection);
                    
                    apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.OK, null, false);
                   return LocalizationController.GetJSONDataFromExcel(new MemoryStream(array), sessionContext);
                }
            }
            catch (Exception ex)
            {
                apiTelemetry.PushServerEvent(sessionContext, AttachmentBusinessObject, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError, null, false);
                _logAccess.LogError("APP-ODA-05300", SubSystemIDHelper.AppServer, new LoggingContext(sessionContext.ApplicationID()), ex, "AttachmentController - Exception found at Get attachment by ID", null);
                return new DataGridRecordsData();
            }
        }

        private readonly LogAccess _logAccess = new LogAccess();
        /// <summary>
        /// This field is resolved per instance from the static container. The static field is
        /// initialized before any instance exists, so the declaration order here does not matter.
        /// </summary>
        private IApiTelemetry apiTelemetry = container.Resolve<IApiTelemetry>();

        private static readonly IContainer container = IoCBuilder.GetContainer();

        /// <summary>
        /// The business-object name used in telemetry and tenant counters. Post passes the same
        /// text as a literal.
        /// </summary>
        private static readonly string AttachmentBusinessObject = "Attachment";
    }
}
