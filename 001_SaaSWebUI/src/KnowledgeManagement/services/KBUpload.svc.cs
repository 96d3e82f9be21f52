/*
 * A WCF service that lets a knowledge import client sign in, pick a role, read object schemas, and
 * create or update knowledge articles and their attachments. It records each imported file in two
 * tenant tables that it creates on demand. Nearly every call turns the session key into a
 * SessionContext through GetContext, which throws a SoapException when the session cannot be
 * validated. An import starts with StartImportSession, whose returned id comes back in the
 * SessionID field of later command data. CreateObject, AddArticleContent and AddAttachment strip
 * the control fields, hash host, path and file name into a key, and use that key to find articles
 * from earlier imports. All writes go through ProcessData, which converts values to their metadata
 * types, adds links to existing records, commits and fills a SaveAndActionResponse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using SaaS.WebUI.LogHelper;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.MetaObject;
using SaaS.WebUI.ServiceAPI;
using ServiceManager.AppServer.Contract;
using ServiceManager.Logging;
using SaaS.WebUI.Services;
using ForeignKeyConstraint = DataLayer.ForeignKeyConstraint;

namespace SaaS.WebUI.KnowledgeManagement.services
{
    [System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Required)]
    public partial class KBUpload : WCFService, IKBUpload
    {
        /// <summary>
        /// Names of control fields that callers put into ObjectCommandData;
        /// RetrieveCommandDataField removes them before ProcessData writes the remaining fields to
        /// the business object, and Path, FileName, SessionID and SourceType are also used as
        /// column names in the import tables.
        /// </summary>
        const string hostFieldname = "Host";
        const string pathFieldname = "Path";
        const string fileFieldname = "FileName";
        const string sessionIDFieldname = "SessionID";
        const string sourceTypeFieldName = "SourceType";
        /// <summary>
        /// Tables created by CreateKnowledgeImportDatabase: the first holds one row per import
        /// session, the second one row per imported item, tied to its session through the SessionID
        /// column.
        /// </summary>
        const string KnowledgeSessionsTable = "Frs_def_knowledge_session";
        const string KnowledgeImportItemsTable = "Frs_def_knowledge_imported";

        #region User and role operations

        /// <summary>
        /// Returns the session key produced by AuthenticationUtilities.AuthenticateUserInternal; an
        /// empty or null key is logged at debug level with the authentication status and tenant id,
        /// but is still returned as is, so callers must check it themselves.
        /// </summary>
        public string AuthenticateUser(string userName, string password, string tenantId)
        {
            try
            {
                var timer = new LogHelperBlockTimer(SessionContext, "KBUploadService:AuthenticateUser");
                var tenantDbAuth = AuthenticationUtilities.AuthenticateUserInternal(userName, password, tenantId);
                timer.EndTimingAndWriteLog(LogLevel.Debug);

                if (string.IsNullOrEmpty(tenantDbAuth.SessionKey))
                {
                    new LogAccess().LogDebug("NullSessionKey", SubSystemID.AppServer, 
                        LoggingContext.FromParameters(tenantDbAuth.TenantId, userName, null, tenantDbAuth.SessionId), 
                        $"SessionKey is null, status = {tenantDbAuth.AuthenticationStatus}\ntenantId = {tenantId}");
                }

                return tenantDbAuth.SessionKey;
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                // A SoapException is rethrown as a plain Exception carrying the fault detail text
                // when that text is non-empty, otherwise the SOAP message; the fault code and
                // original stack trace are not carried over.
                throw ex.Detail != null && !string.IsNullOrEmpty(ex.Detail.InnerText) ? new Exception(ex.Detail.InnerText) : new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Reads the current user's roles through the validated context and copies only Name and
        /// DisplayName of each into NameDisplayPair objects.
        /// </summary>
        public List<NameDisplayPair> GetRolesForUser(string sessionKey, string tenantId)
        {
            var timer = new LogHelperBlockTimer(this.SessionContext, "KBUploadService:GetRolesForUser");
            var roles = DataLayer.Security.Authorization.GetCurrentUserRolewithURL(GetContext(tenantId, sessionKey)).ToList();
            timer.EndTimingAndWriteLog(LogLevel.Debug);
            return roles.Select(p => new NameDisplayPair { DisplayName = p.DisplayName, Name = p.Name }).ToList();
        }

        /// <summary>
        /// Returns the new role session key as text, or an empty string when SessionManagement
        /// reports the role as not valid for the user, so an empty result is the only failure
        /// signal apart from exceptions.
        /// </summary>
        public string SetRoleForUserSession(string sessionKey, string tenantId, string roleName)
        {
            var timer = new LogHelperBlockTimer(SessionContext, "KBUploadService:SetRoleForUserSession");
            bool isValidRole;
            var roleSessionKey = SessionManagement.SetRoleForUserSession(GetContext(tenantId, sessionKey), roleName, out isValidRole);
            timer.EndTimingAndWriteLog(LogLevel.Debug);

            if (!isValidRole)
            {
                return string.Empty;
            }

            return roleSessionKey.ToString();
        }

        public List<string> GetAllAllowedObjectNames(string sessionKey, string tenantId)
        {
            var timer = new LogHelperBlockTimer(SessionContext, "KBUploadService:GetAllAllowedObjectNames");
            var context = GetContext(tenantId, sessionKey);
            // The Connection stays open for the whole metadata read; the result holds the TableRef
            // of every table brief that Meta.Readonly returns for this context.
            using (new Connection(context))
            {
                var allObjects = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context).Select(tmd => tmd.TableRef).ToList();
                timer.EndTimingAndWriteLog(LogLevel.Debug);
                return allObjects;
            }
        }

        #endregion

        #region Data operations

        public List<List<WebServiceBusinessObject>> Search(
                string sessionKey,  // user session key
                string tenantId, // the server tenant
                ObjectQueryDefinition query // the search query to perform
            )
        {
            var timer = new LogHelperBlockTimer(this.SessionContext, "KBUploadService:Search");
            // The query is passed straight to ServiceAPICommon.Select with the validated context,
            // and its rows come back grouped as lists of business objects.
            var searchResult = ServiceAPICommon.Select(query, this.GetContext(tenantId, sessionKey), null, 0, true);
            timer.EndTimingAndWriteLog(LogLevel.Debug);
            return searchResult;
        }

        public string GetSchemaForObject(
            string sessionKey, // user session key
            string tenantId, // the server tenant
            string objectName
            )
        {
            var timer = new LogHelperBlockTimer(SessionContext, "KBUploadService:GetSchemaForObject");
            var context = GetContext(tenantId, sessionKey);
            // An unknown object name gives null metadata and ends in a generic "Object not found"
            // exception rather than a SOAP fault.
            var tmd = Meta.Readonly.Get<ITableMetaData>(objectName, context);
            if (tmd == null)
            {
                throw new Exception("Object not found");
            }
            // filterIncludedFields is true here, so ShouldIncludeFieldInXML decides which fields
            // appear; the returned InnerXml includes the XML declaration.
            var xd = TableMetadataToXml(tmd, context, true);
            timer.EndTimingAndWriteLog(LogLevel.Debug);
            return xd.InnerXml;
        }

        /// <summary>
        /// Creates a new business object or, in Update mode, rewrites the articles earlier imported
        /// from the same host, path and file, and records each outcome as an import item. In
        /// NotDefined mode an earlier import of the same file stops the call: isImportedBefore
        /// becomes true and null is returned. The return value is the stored id of the new object
        /// or, in Update mode, the id of the last article updated; if Update mode finds no earlier
        /// article, it is the ObjectId the caller sent.
        /// </summary>
        public string CreateObject(
            string sessionKey, // user session key
            string tenantId, // the server tenant
            ObjectCommandData commandData, // command data
            KnowledgeImportCreationMode creationMode,
            out bool isImportedBefore
            )
        {
            isImportedBefore = false;
            var timer = new LogHelperBlockTimer(this.SessionContext, "KBUploadService:CreateObject");
            var result = new SaveAndActionResponse();
            var context = GetContext(tenantId, sessionKey);
            using (var t = new ObjectTransaction(context))
            {
                // Each control field is removed from commandData.Fields here, before any
                // ProcessData call, so only business object fields are written; a missing field
                // yields null and still takes part in the hash key.
                var hostName = RetrieveCommandDataField(commandData, hostFieldname);
                var path = RetrieveCommandDataField(commandData, pathFieldname);
                var fileName = RetrieveCommandDataField(commandData, fileFieldname);
                var currentSessionId = RetrieveCommandDataField(commandData, sessionIDFieldname);
                var sourceType = RetrieveCommandDataField(commandData, sourceTypeFieldName);
                // The key depends only on host, path and file name, so the same file imported
                // again from the same place gives the same key whatever its content.
                var hashKey = GetHashKey(hostName, path, fileName);
                if (creationMode == KnowledgeImportCreationMode.NotDefined)
                {
                    if (IsArticleWasImportedBefore(context, hashKey))
                    {
                        isImportedBefore = true;
                        return null;
                    }
                }

                if (creationMode == KnowledgeImportCreationMode.Update)
                {
                    // Every earlier article gets its own transaction, so ProcessData commits each
                    // article separately.
                    var articleIds = GetArticlesThatWereImportedBefore(context, hashKey);
                    foreach (var articleId in articleIds)
                    {
                        if (articleId == null)
                        {
                            continue;
                        }
                        commandData.ObjectId = articleId;
                        // Only the names of fields still present after the control fields were
                        // removed are declared as updated.
                        var fields = commandData.Fields.Select(p => p.Name).ToList();

                        using (var updateTransaction = new ObjectTransaction(context))
                        {
                            // The update operation is declared on the transaction before
                            // ProcessData sets field values for the same object id and commits.
                            updateTransaction.AddUpdate(commandData.ObjectType, commandData.ObjectId, fields);
                            ProcessData(context, updateTransaction, commandData, result);

                            // For NXT sources the article's existing attachments are deleted after
                            // its fields are updated; the configuration is loaded and
                            // DeleteAttachments called only when the article has at least one
                            // attachment.
                            if (sourceType == KnowledgeImportSourceType.NXT.ToString())
                            {
                                var attachmentsIds = GetAttachmentsIdsForArticle(context, articleId);

                                if (attachmentsIds.Count > 0)
                                {
                                    var attachmentParameters = new List<AttachmentEntity>();
                                    var attachmentsConfiguration = context.ApplicationID().GetDLAttachmentsConfiguration();
                                    attachmentsIds.ForEach(p => attachmentParameters.Add(new AttachmentEntity { ID = p }));
                                    AttachmentsController.DeleteAttachments(context, attachmentsConfiguration, attachmentParameters);
                                }
                            }
                            // One import item record is written per updated article, with status
                            // Update and no status info.
                            CreateImportItemRecord(sessionKey, hashKey, currentSessionId, KnowledgeImportOperationStatus.Update, null, commandData.ObjectId, path, fileName);
                        }
                    }
                }
                else
                {
                    // A fresh record id serves as the temporary id of the insert; after
                    // ProcessData commits, result.newObjectIds maps that temporary id to the id
                    // actually stored, and the stored id is what the import item record and the
                    // return value carry.
                    commandData.ObjectId = DataModel.GetNewRecordId();
                    t.AddInsert(true, commandData.ObjectType, commandData.ObjectId);
                    ProcessData(context, t, commandData, result);
                    commandData.ObjectId = result.newObjectIds[commandData.ObjectId];

                    CreateImportItemRecord(sessionKey, hashKey, currentSessionId, KnowledgeImportOperationStatus.New, null, commandData.ObjectId, path, fileName);
                }
            }

            timer.EndTimingAndWriteLog(LogLevel.Debug);
            return commandData.ObjectId;
        }

        /// <summary>
        /// Writes content fields to the object named by commandData.ObjectId and, in Update mode,
        /// writes the same fields to every article earlier imported from the same host, path and
        /// file. SessionID and SourceType are still removed from the command data even though their
        /// values are not kept, so they are not written as object fields.
        /// </summary>
        public void AddArticleContent(
          string sessionKey, // user session key
          string tenantId, // the server tenant
          ObjectCommandData commandData, // command data
          KnowledgeImportCreationMode creationMode
          )
        {
            var timer = new LogHelperBlockTimer(SessionContext, "KBUploadService:AddArticleContent");
            var result = new SaveAndActionResponse();
            var hostName = RetrieveCommandDataField(commandData, hostFieldname);
            var path = RetrieveCommandDataField(commandData, pathFieldname);
            var fileName = RetrieveCommandDataField(commandData, fileFieldname);
            // The values are discarded; these calls only remove the two fields.
            RetrieveCommandDataField(commandData, sessionIDFieldname);
            RetrieveCommandDataField(commandData, sourceTypeFieldName);
            var context = GetContext(tenantId, sessionKey);
            var fields = commandData.Fields.Select(p => p.Name).ToList();
            using (var updateTransaction = new ObjectTransaction(context))
            {
                updateTransaction.AddUpdate(commandData.ObjectType, commandData.ObjectId, fields);
                ProcessData(context,updateTransaction, commandData, result);
            }

            // The first update above always runs. This loop then repeats the same field values on
            // each earlier article, with a fresh SaveAndActionResponse per article so errors and
            // ids from one commit do not mix with the next. commandData.ObjectId is left at the
            // last article processed.
            if (creationMode == KnowledgeImportCreationMode.Update)
            {
                var hashKey = GetHashKey(hostName, path, fileName);
                var articleIds = GetArticlesThatWereImportedBefore(context, hashKey);
                foreach (var articleId in articleIds)
                {
                    if (articleId == null)
                    {
                        continue;
                    }
                    using (var t = new ObjectTransaction(context))
                    {
                        result = new SaveAndActionResponse();
                        commandData.ObjectId = articleId;
                        fields = commandData.Fields.Select(p => p.Name).ToList();
                        t.AddUpdate(commandData.ObjectType, commandData.ObjectId, fields);
                        ProcessData(context, t, commandData, result);
                    }
                }
            }

            timer.EndTimingAndWriteLog(LogLevel.Debug);
        }

        #endregion

        #region Attachments

        /// <summary>
        /// Stores the attachment for commandData.ObjectId and, in Update mode, stores a copy for
        /// every other article found under historyItemID, which is looked up like the hash key that
        /// CreateObject builds. Only the id of the first attachment is returned; each copy has its
        /// own entity whose id is not returned.
        /// </summary>
        public string AddAttachment(
            string sessionKey, // user session key  
            string tenantId,
            ObjectAttachmentCommandData commandData,
            KnowledgeImportCreationMode creationMode,
            string historyItemID
            )
        {
            var timer = new LogHelperBlockTimer(SessionContext, "KBUploadService:AddAttachment");
            var context = GetContext(tenantId, sessionKey);
            var attachmentConfiguration = context.ApplicationID().GetDLAttachmentsConfiguration();
            // Path.GetFileName keeps only the last segment of the supplied name, so
            // "docs\guide.pdf" becomes "guide.pdf" as the save directory value.
            var attachmentEntity = new AttachmentEntity { SessionContext = context, SaveDirectory = System.IO.Path.GetFileName(commandData.fileName) };
            AttachmentsController.InsertAttachment(new global::DataLayer.ExecuteAction(), attachmentEntity, attachmentConfiguration, commandData);
            var currentObjectId = commandData.ObjectId;
            if (creationMode == KnowledgeImportCreationMode.Update)
            {
                var articleIds = GetArticlesThatWereImportedBefore(context, historyItemID);
                foreach (var articleId in articleIds)
                {
                    // Null ids are skipped, and so is the article that already received the
                    // attachment above, so it does not get a second copy; commandData.ObjectId is
                    // overwritten for each article and not restored.
                    if (articleId == null || currentObjectId == articleId)
                    {
                        continue;
                    }
                    commandData.ObjectId = articleId;
                    var newAttachmentEntity = new AttachmentEntity
                    {
                        SessionContext = context,
                        SaveDirectory = System.IO.Path.GetFileName(commandData.fileName)
                    };
                    AttachmentsController.InsertAttachment(new global::DataLayer.ExecuteAction(), newAttachmentEntity,
                        attachmentConfiguration, commandData);
                }
            }

            var newAttachmentId = attachmentEntity.ID;
            timer.EndTimingAndWriteLog(LogLevel.Debug);
            return newAttachmentId;
        }

        #endregion

        public List<NameDisplayPair> GetActiveTenantDisplayNames()
        {

            // Lists active tenants from the configuration service; the tenant URL, not a separate
            // id, is returned as Name.
            var tenantConfigs = ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>().GetActiveTenantDisplayNames().Select(cfg => new NameDisplayPair
            {
                DisplayName = cfg.DisplayName,
                Name = cfg.TenantUrl
            }).ToList();

            return tenantConfigs;
        }

        public string GetBuildVersion()
        {
            return SaaS.WebUI.Management.ManagementUtils.GetBuildVersion();
        }

        public bool Ping()
        {
            // Reports the IsAvailable state inherited from WCFService.
            return IsAvailable;
        }

        #region Knowledge Import Service API

        #region Session and Registry Operations

        /// <summary>
        /// Makes sure both import tables exist, then inserts one session row and returns its
        /// generated id. The counters start at zero, created and modified times share one UtcNow
        /// value, and the login id fills both author columns. The returned id is the value later
        /// command data carries in its SessionID field, which the imported items table references
        /// through a foreign key.
        /// </summary>
        public string StartImportSession(
            string sessionKey,
            string hostId,
            KnowledgeImportSourceType sourceType
            )
        {

            // The table check runs on every session start and uses its own connection, closed
            // before the insert's connection opens.
            CreateKnowledgeImportDatabase(sessionKey);
            var context = GetContext(sessionKey);
            using (var connection = new DataLayer.Connection(context))
            {
                var insert = new Insert(KnowledgeSessionsTable);
                insert.Connection = connection;
                // NewGuid is also used to size the ID columns, so ids inserted here fit the Char
                // columns built in CreateKnowledgeSessionsTable.
                var id = DataLayer.ODB.NewGuid(context.ApplicationID());
                insert.SetValue("ID", id);
                insert.SetValue("HostID", hostId);
                // The enum name is stored as text, and the SourceType column holds at most 10
                // characters.
                insert.SetValue(sourceTypeFieldName, sourceType.ToString());
                insert.SetValue("ImportedCount", 0);
                insert.SetValue("ErrorsCount", 0);
                var lastModDateTime = DateTime.UtcNow;
                insert.SetValue("LastModDateTime", lastModDateTime);
                insert.SetValue("CreatedDateTime", lastModDateTime);
                var login = context.LoginID();
                insert.SetValue("LastModBy", login);
                insert.SetValue("CreatedBy", login);
                insert.Execute();

                return id;
            }
        }

        /// <summary>
        /// Each table is checked on its own, so a tenant that only has the sessions table gets just
        /// the imported items table added. The sessions table is created first because the imported
        /// items table's foreign key refers to its ID column.
        /// </summary>
        private void CreateKnowledgeImportDatabase(string sessionKey)
        {
            var context = GetContext(sessionKey);
            using (var connection = new DataLayer.Connection(context))
            {
                bool sessionsTableExists = SchemaQuery.TableExists(connection, KnowledgeSessionsTable);
                bool importedItemsTableExists = SchemaQuery.TableExists(connection, KnowledgeImportItemsTable);
                if (!sessionsTableExists)
                {
                    CreateKnowledgeSessionsTable(KnowledgeSessionsTable, connection);
                }

                if (!importedItemsTableExists)
                {
                    CreateKnowledgeImportedTable(KnowledgeSessionsTable, KnowledgeImportItemsTable, connection);
                }
            }
        }

        /// <summary>
        /// Builds the session table: a fixed-length Char ID, host id, source type, two integer
        /// counters and audit columns, then a clustered primary key on ID named "PK_" plus the
        /// table name, added once CreateTable has run.
        /// </summary>
        private static void CreateKnowledgeSessionsTable(string tableName, IConnection connection)
        {
            // The length is measured from a freshly generated guid rather than fixed, so the
            // column matches the guid format the application produces.
            var sessionKeyLength = ODB.NewGuid(connection.ApplicationID).Length;
            var colId = new DBColumnText { DataType = DBDataType.Char, Name = "ID", Nullable = false, Length = sessionKeyLength };
            var colHostId = new DBColumnText { Name = "HostID", Length = 100 };
            var colSourceId = new DBColumnText { Name = sourceTypeFieldName, Length = 10, Nullable = false };
            var colImportedCount = new DBColumnNumber { DataType = DBDataType.Int32, Name = "ImportedCount" };
            var colErrorsCount = new DBColumnNumber { DataType = DBDataType.Int32, Name = "ErrorsCount" };
            var colLastModBy = new DBColumnText { DataType = DBDataType.String, Name = "LastModBy", Length = 30 };
            var colCreatedBy = new DBColumnText { DataType = DBDataType.String, Name = "CreatedBy", Length = 30 };
            var colLastModDateTime = new DBColumn { DataType = DBDataType.DateTime, Name = "LastModDateTime" };
            var colCreatedDateTime = new DBColumn { DataType = DBDataType.DateTime, Name = "CreatedDateTime" };
            var columns = new[] { colId, colHostId, colSourceId, colImportedCount, colErrorsCount, colLastModDateTime, colLastModBy, colCreatedDateTime, colCreatedBy };
            DDL.CreateTable(connection, tableName, columns);
            var primaryKey = new ColumnConstraint()
                {
                    name = "PK_" + tableName,
                    clustered = true,
                    columns = new List<string>
                    {
                        colId.Name
                    }
                };
            DDL.AddPrimaryKeyConstraint(connection, tableName, primaryKey);
        }

        /// <summary>
        /// Builds the imported items table with a clustered composite primary key on ID and ItemID
        /// and a foreign key from SessionID to the session table's ID. ID, SessionID and ArticleID
        /// are sized like the session ID column.
        /// </summary>
        private static void CreateKnowledgeImportedTable(string sessionTableName, string tableName, IConnection connection)
        {
            var sessionKeyLength = ODB.NewGuid(connection.ApplicationID).Length;
            var colId = new DBColumnText { DataType = DBDataType.Char, Name = "ID", Nullable = false, Length = sessionKeyLength };
            // 64 characters hold the hexadecimal hash key: 32 characters for an MD5 digest and 40
            // for SHA1.
            var colItemId = new DBColumnText { Name = "ItemID", DataType = DBDataType.String, Nullable = false, Length = 64 };
            var colFileDate = new DBColumn { Name = "FileDate", DataType = DBDataType.DateTime };
            var colSessionId = new DBColumnText { Name = sessionIDFieldname, DataType = DBDataType.Char, Nullable = false, Length = sessionKeyLength };
            var colOperationStatus = new DBColumnText { Name = "OperationStatus", DataType = DBDataType.String, Length = 10 };
            var colOperationStatusInfo = new DBColumnText { Name = "OperationStatusInfo", Length = -1 };
            var colArticleId = new DBColumnText { Name = "ArticleID", DataType = DBDataType.Char, Length = sessionKeyLength };
            var colPath = new DBColumnText { Name = pathFieldname, Length = -1 };
            var colFileName = new DBColumnText { Name = fileFieldname, Length = -1 };
            var colLastModBy = new DBColumnText { Name = "LastModBy", DataType = DBDataType.String, Length = 30 };
            var colCreatedBy = new DBColumnText { Name = "CreatedBy", DataType = DBDataType.String, Length = 30 };
            var colLastModDateTime = new DBColumn { Name = "LastModDateTime", DataType = DBDataType.DateTime };
            var colCreatedDateTime = new DBColumn { Name = "CreatedDateTime", DataType = DBDataType.DateTime };
            var columns = new[]
                              {
                                  colId, colItemId, colFileDate, colSessionId, colOperationStatus,
                                  colOperationStatusInfo, colArticleId, colPath, colFileName, colLastModDateTime,
                                  colLastModBy, colCreatedDateTime, colCreatedBy
                              };
            DDL.CreateTable(connection, tableName, columns);
            // The key spans ID and ItemID together, so the same hash key may appear in several
            // rows as long as their IDs differ.
            var primaryKey = new ColumnConstraint()
                                 {
                                     name = "PK_" + tableName,
                                     clustered = true,
                                     columns = new List<string>
                                                   {
                                                       colId.Name,
                                                       colItemId.Name
                                                   }
                                 };
            DDL.AddPrimaryKeyConstraint(connection, tableName, primaryKey);
            // Deleting a session row deletes all of its imported item rows; changing a session ID
            // that items refer to is not carried over to them.
            var foreignKey = new ForeignKeyConstraint()
            {
                ConstraintName = "FK_" + sessionTableName,
                Columns = new List<string> { colSessionId.Name },
                ReferencedTable = sessionTableName,
                ReferencedColumns = new List<string> { "ID" },
                OnDelete = ForeignKeyConstraint.ReferenceAction.CASCADE,
                OnUpdate = ForeignKeyConstraint.ReferenceAction.NO_ACTION
            };
            DDL.AddForeignKeyConstraint(connection, tableName, foreignKey);
        }

        #endregion

        #endregion

        #region Helpers
        /// <summary>
        /// Returns the value of the first field with the given name and removes that field from the
        /// command data, so ProcessData later skips it; returns null when no field matches. Only
        /// the first match is removed, so a second field of the same name still reaches
        /// ProcessData.
        /// </summary>
        private static string RetrieveCommandDataField(ObjectCommandData commandData, string fieldName)
        {
            var field = commandData.Fields.FirstOrDefault(p => p.Name == fieldName);
            var value = field == null ? null : field.Value;
            if (field != null)
            {
                commandData.Fields.Remove(field);
            }
            return value;
        }

        /// <summary>
        /// Joins the parts with hyphens before hashing: host "h", path "p" and file "f" give the
        /// text "h-p-f". Null parts become empty text, so a missing host and an empty host give the
        /// same key.
        /// </summary>
        private static string GetHashKey(string hostName, string path, string fileName)
        {
            return GetHash($"{hostName}-{path}-{fileName}");
        }

        /// <summary>
        /// Hashes the bytes of the input in the Default encoding with SHA1 when only FIPS
        /// algorithms are allowed, and with MD5 otherwise, then returns the digest as uppercase
        /// hexadecimal. Changing the FIPS setting changes every key, so keys stored by earlier
        /// imports would no longer match.
        /// </summary>
        static string GetHash(string input)
        {

#pragma warning disable S4790 // Check if given usage is secure, setting MD5 and SHA1 hashing algorithms
            byte[] array = System.Text.Encoding.Default.GetBytes(input);
            if (CryptoConfig.AllowOnlyFipsAlgorithms == true)
            {
                using (var algorithm = ServiceManager.CryptoFactory.Factory.CreateSHA1())
                {
                    array = algorithm.ComputeHash(array);
                }
            }
            else
            {
                using (var algorithm = ServiceManager.CryptoFactory.Factory.CreateMD5())
                {
                    array = algorithm.ComputeHash(array);
                }
            }
            // BitConverter yields pairs such as "0A-1B"; removing the hyphens leaves "0A1B", two
            // characters per byte.
            return BitConverter.ToString(array).Replace("-", string.Empty);
#pragma warning restore S4790 
        }

        /// <summary>
        /// Hides the base GetContext. It validates the session key and wraps the session and the
        /// current HTTP context in a SessionContext; a session that fails validation ends in a
        /// SoapException with code RoleNotAssigned. HttpContext.Current is available here because
        /// the class requires ASP.NET compatibility mode.
        /// </summary>
        protected new SessionContext GetContext(string sessionKey)
        {
            var session = Management.ManagementInstance.ValidateSession(sessionKey, true);

            if (session == null)
            {
                var code = new XmlQualifiedName("RoleNotAssigned");
                throw new System.Web.Services.Protocols.SoapException(S._S("Role is not assigned to Your session !"), code);
            }

            var httpContext = global::SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);

            return new SessionContext(session, httpContext);
        }

        /// <summary>
        /// Builds the context exactly like the one-argument overload; tenantId takes no part in it.
        /// </summary>
        protected SessionContext GetContext(string tenantId, string sessionKey)
        {
            var session = Management.ManagementInstance.ValidateSession(sessionKey, true);

            if (session == null)
            {
                var code = new XmlQualifiedName("RoleNotAssigned");
                throw new System.Web.Services.Protocols.SoapException(S._S("Role is not assigned to Your session !"), code);
            }

            var httpContext = global::SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);
            return new SessionContext(session, httpContext);
        }

        /// <summary>
        /// Writes the command data into transaction t, adds the requested links, commits and fills
        /// result. Values are written for the record id in commandData.ObjectId, so callers set
        /// that id and declare the insert or update on t first. Errors from SetUpdateField and the
        /// commit collect in result.errors rather than being thrown, while link problems throw a
        /// SoapException.
        /// </summary>
        protected void ProcessData(ISessionContext context, ObjectTransaction t, ObjectCommandData commandData, SaveAndActionResponse result)
        {
            var errors = result.errors;
            string id = commandData.ObjectId;
            // Populate fields
            Dictionary<string, Object> values = new Dictionary<string, Object>();
            var tmd = Meta.Readonly.Get<ITableMetaData>(commandData.ObjectType, context);

            foreach (var field in commandData.Fields)
            {
                if (field != null)
                {
                    // Binary data goes in unchanged; like the text branch, values.Add throws
                    // ArgumentException if two fields share a name.
                    if (field.BinaryData != null)//this is for attachments only
                    {
                        t.SetUpdateField(true, id, field.Name, field.BinaryData, errors);
                        values.Add(field.Name, field.BinaryData);
                    }
                    else
                    {
                        object value = field.Value;
                        // Only fields defined in the object's metadata are converted; other names
                        // keep their raw value and are still passed to the transaction.
                        if (tmd.Fields.ContainsKey(field.Name)) //the field name must be available in the def
                            value = DBDataTypeConversion.ConvertValueToType(tmd.Fields[field.Name].DataType, field.Value,
                                                                 () => CurrencyController.DefaultCurrencyDelegate(context), context); //this conversion is required, wrong data type will mess up the SQL

                        t.SetUpdateField(true, id, field.Name, value, errors);
                        values.Add(field.Name, value);
                    }
                }
            }

            #region Process Link to Existent

            // Each link names its target type directly through RelatedObjectType or through a
            // relationship found by designer name, which also sets link.Relation; a link with
            // neither throws a NoRelationship fault.
            if (commandData.LinkToExistent != null)
            {
                foreach (var link in commandData.LinkToExistent)
                {
                    // Get the reference object type and the relation
                    var referenceObjectType = string.Empty;
                    if (!string.IsNullOrEmpty(link.RelatedObjectType))
                    {
                        referenceObjectType = link.RelatedObjectType;
                    }
                    else if (!string.IsNullOrEmpty(link.RelationshipName))
                    {
                        string linkType, relation;
                        if (context.FindRelationshipByDesignerName(commandData.ObjectType, link.RelationshipName,
                                                                   out linkType, out relation))
                        {
                            referenceObjectType = linkType;
                            link.Relation = relation;
                        }
                        else
                        {
                            throw new System.Web.Services.Protocols.SoapException(
                                String.Format(S._S("Cannot find business object {0} relationship by name: {1}"),
                                              commandData.ObjectType, link.RelationshipName),
                                              new System.Xml.XmlQualifiedName("BusinessObjectNotFound"));
                        }
                    }
                    else
                    {
                        throw new System.Web.Services.Protocols.SoapException(
                            S._S("Either RelatedObjectType, either RelationshipName should be specified when linking objects"),
                            new System.Xml.XmlQualifiedName("NoRelationship"));
                    }

                    // Determine if it is a single record or a set
                    if (link.RelatedObjectId.Length > 0)
                    {
                        // Add the link
                        t.AddLink(true, referenceObjectType, link.RelatedObjectId, commandData.ObjectType, id, link.Relation);
                    }
                    else if (link.SearchCriteria != null && link.SearchCriteria.Count > 0)
                    {
                        // Create query
                        ObjectQuery query = new ObjectQuery(context);
                        // The query selects only the primary key field of the target type, and
                        // each id it returns is linked to the current record.
                        query.AddTable(referenceObjectType);
                        var idField = query.AddField(referenceObjectType, query.FirstTable.Table.PrimaryKeyFieldRef);

                        foreach (var condition in link.SearchCriteria)
                        {
                            // Values starting with "$function_" are resolved from their display
                            // text and other expressions from the value itself; the resolved value
                            // replaces FieldValue in the caller's criteria.
                            if (condition.FieldValue.StartsWith("$function_"))
                            {
                                condition.FieldValue = SearchConditionParser.ParseFieldValueFunction(condition.FieldValueDisplay, context);
                            }
                            else if (SearchConditionParser.IsValueExpression(condition.FieldValue))
                            {
                                condition.FieldValue = SearchConditionParser.ParseFieldValueFunction(condition.FieldValue, context);
                            }

                            // A condition with no ObjectId refers to the target type. A condition
                            // on another object gets a bracketed table prefix, so "Status" becomes
                            // "[" plus the table name plus ".]Status"; names already starting with
                            // "[" are left as they are.
                            if (string.IsNullOrEmpty(condition.ObjectId))
                            {
                                condition.ObjectId = referenceObjectType;
                            }

                            if (condition.ObjectId != referenceObjectType && !condition.FieldName.StartsWith("["))
                            {
                                var tableName = SearchConditionParser.ParseTableName(condition.ObjectId);
                                condition.FieldName = "[" + tableName + ".]" + condition.FieldName;
                            }
                        }

                        // A null where clause adds no filter, so every record of the target type
                        // is then linked.
                        var where = SearchConditionParser.BuildSearchInfoWhere(link.SearchCriteria, query.FirstTable, null, null, context);
                        if (where != null)
                        {
                            query.AddWhere(where, false);
                        }

                        // Add the link for every returned record
                        foreach (Record row in query)
                        {
                            t.AddLink(true, referenceObjectType, row.of[idField].GetValue().ToString(), commandData.ObjectType, id, link.Relation);
                        }
                    }
                }
            }

            #endregion

            // After the commit, getFields returns the written values only for the operation whose
            // id equals the record id, and BuildResponse uses it to fill result, including the
            // newObjectIds that CreateObject reads.
            ObjectSave.ExecuteAndCommit(t, result.errors, new global::DataLayer.ExecuteAction());

            // Create the response
            Func<string, IDictionary<string, object>> getFields = opId =>
            {
                if (opId != id)
                    return null;
                return values;
            };
            SaveBatch.BuildResponse(t, getFields, result);
        }

        /// <summary>
        /// Builds an XML description of a business object: a BusinessObject root with TableName, a
        /// Fields list and a LinkedObjects list. Each Field element carries name, display name,
        /// data type, length, hidden and system flags, an IsValidated flag taken from
        /// ValidatedFields, and an IsLinked attribute. With filterIncludedFields true,
        /// ShouldIncludeFieldInXML decides which fields appear, both in Fields and inside each
        /// linked object.
        /// </summary>
        private XmlDocument TableMetadataToXml(ITableMetaData tmd, ISessionContext context, bool filterIncludedFields)
        {
            var xd = new XmlDocument();

            var declarationNode = xd.CreateXmlDeclaration("1.0", "utf-8", null);
            xd.InsertBefore(declarationNode, xd.DocumentElement);

            var boElement = xd.CreateElement("BusinessObject");
            xd.AppendChild(boElement);

            var tableNameElement = xd.CreateElement("TableName");
            tableNameElement.InnerText = tmd.TableName;
            boElement.AppendChild(tableNameElement);

            var fieldnamesElement = xd.CreateElement("Fields");
            boElement.AppendChild(fieldnamesElement);

            foreach (var field in tmd.Fields)
            {
                var fieldName = field.Key;
                var fmd = field.Value;

                if (!filterIncludedFields || (filterIncludedFields && ShouldIncludeFieldInXML(fmd)))
                {

                    var fieldElement = xd.CreateElement("Field");

                    AddElement(xd, fieldElement, "FieldName", fmd.FieldName);
                    AddElement(xd, fieldElement, "DisplayName", fmd.DisplayName);
                    AddElement(xd, fieldElement, "DataType", fmd.DataType.ToString());
                    AddElement(xd, fieldElement, "Length", fmd.Length.ToString());
                    AddElement(xd, fieldElement, "HideFromUI", fmd.HideFromUI.ToString());
                    AddElement(xd, fieldElement, "System", fmd.System.ToString());

                    if (tmd.ValidatedFields.ContainsKey(fmd.FieldName))
                    {
                        AddElement(xd, fieldElement, "IsValidated", "true");
                    }
                    else
                    {
                        AddElement(xd, fieldElement, "IsValidated", "false");
                    }

                    // A field counts as linked when its metadata has a Link, whose table becomes
                    // the Link text, or when sibling fields with the _RecID and _Category suffixes
                    // exist, in which case the Link element is empty.
                    if (fmd.Link != null)
                    {
                        string linkTable = fmd.Link.LinkTableRef;

                        var linkElement = xd.CreateElement("Link");
                        linkElement.InnerText = linkTable;
                        fieldElement.AppendChild(linkElement);
                        fieldElement.SetAttribute("IsLinked", "true");
                    }
                    else if (SubPropertyLinkTypeCheck(fmd.FieldName, tmd.Fields))
                    {
                        //we're gonna have to be creative and guess at this being a link anyway

                        var linkElement = xd.CreateElement("Link");
                        linkElement.InnerText = String.Empty;
                        fieldElement.AppendChild(linkElement);
                        fieldElement.SetAttribute("IsLinked", "true");
                    }
                    else
                    {
                        fieldElement.SetAttribute("IsLinked", "false");
                    }

                    fieldnamesElement.AppendChild(fieldElement);
                }
            }
            //get links and fields linked to other tables

            var fieldLinkNodes = xd.SelectNodes("/BusinessObject/Fields/Field[Link]");
            // Fields that have a Link child are read back from the document built above. Empty
            // link texts from the suffix rule are skipped; for every other linked table its
            // metadata is loaded and listed as a Link element named after the field, with one
            // Field element per included field.
            var linkedObjectsElement = xd.CreateElement("LinkedObjects");
            foreach (XmlNode fieldLinkNode in fieldLinkNodes)
            {
                var fieldName = fieldLinkNode.SelectSingleNode("FieldName").InnerText;
                var linkedTable = fieldLinkNode.SelectSingleNode("Link").InnerText;
                if (!string.IsNullOrEmpty(linkedTable))
                {
                    // Add fields in the object
                    xd.CreateElement("Fields");
                    // A linked table whose metadata cannot be found aborts the whole schema
                    // request.
                    var linkObjMetaData = Meta.Readonly.Get<ITableMetaData>(linkedTable, context);
                    if (linkObjMetaData == null)
                    {
                        throw new Exception("link Object definition not found");
                    }
                    var linkedObjElement = xd.CreateElement("Link");
                    linkedObjElement.SetAttribute("Name", fieldName);
                    foreach (var field in linkObjMetaData.Fields)
                    {
                        var fieldName2 = field.Key;
                        var fmd = field.Value;

                        if (!filterIncludedFields || (filterIncludedFields && ShouldIncludeFieldInXML(fmd)))
                        {
                            var fieldElement = xd.CreateElement("Field");
                            fieldElement.SetAttribute("name", fmd.FieldName);
                            linkedObjElement.AppendChild(fieldElement);
                        }
                    }
                    linkedObjectsElement.AppendChild(linkedObjElement);
                }
            }
            boElement.AppendChild(linkedObjectsElement);

            return xd;
        }

        /// <summary>
        /// Appends a child element with the given text to parentNode and returns it.
        /// </summary>
        private static XmlElement AddElement(XmlDocument xd, XmlNode parentNode, string nodeName, string nodeValue)
        {
            var newElement = xd.CreateElement(nodeName);
            newElement.InnerText = nodeValue;
            parentNode.AppendChild(newElement);
            return newElement;
        }

        /// <summary>
        /// Hidden fields are included only when they link to another table, and visible fields only
        /// when they are not system fields. A hidden unlinked field and a visible system field are
        /// both left out, while a hidden linked field is kept even if it is a system field.
        /// </summary>
        private static bool ShouldIncludeFieldInXML(IFieldMetaData fmd)
        {
            return fmd.HideFromUI ? fmd.Link != null : !fmd.System;
        }

        /// <summary>
        /// Uses the potentialParentFieldName and checks if _RecID and _Category exist in the fieldnames
        /// </summary>
        private static bool SubPropertyLinkTypeCheck(string potentialParentFieldName, IEnumerable<KeyValuePair<string, IFieldMetaData>> objectFieldMetaData)
        {
            // Returns true as soon as both potentialParentFieldName plus "_RecID" and plus
            // "_Category" are found among the field names, in any order. For "Owner", fields
            // "Owner_RecID" and "Owner_Category" give true; either one alone gives false.
            var milestoneRecIDPropExists = false;
            var milestoneCategoryPropExists = false;

            var objectFieldNames = objectFieldMetaData.Select(kvp => kvp.Value).Select(fieldMetaData => fieldMetaData.FieldName).ToList();

            foreach (var objectFieldName in objectFieldNames)
            {
                if (objectFieldName == potentialParentFieldName + "_RecID")
                {
                    milestoneRecIDPropExists = true;
                }

                if (objectFieldName == potentialParentFieldName + "_Category")
                {
                    milestoneCategoryPropExists = true;
                }

                if (milestoneRecIDPropExists && milestoneCategoryPropExists)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsRoleValidForUser(ISessionContext context, string roleName)
        {
            // True when any role of the current user has exactly this name; the string comparison
            // is case-sensitive.
            var roles = Authorization.GetCurrentUserRoleNames(context);
            return roles.Any(role => role.Name == roleName);
        }

        #endregion
    }
}
