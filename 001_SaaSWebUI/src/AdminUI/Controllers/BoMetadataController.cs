/*
 * Creates, updates and deletes business object definitions by turning an edited table metadata
 * object into database DDL and metadata repository writes. When the change comes from the admin
 * UI, each public entry point first normalizes the incoming metadata. It then builds a BoChange
 * that works out field, index, audit, relationship, group and composite-view effects, and
 * validates it. Unless the controller was built for pre-validation only, flagged full text indexes
 * are dropped outside the transaction, schema changes and metadata writes run inside one
 * transaction, and a finally block rebuilds those indexes whether or not the transaction
 * succeeded. Every step shares the session context, connection and source info captured by the
 * constructor, and failures are mostly reported by adding to the SyncResult and returning null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SaaS.WebUI.Services;

using DataLayer;
using MetaDataDef = MetaDataDefinition.Revisions.R1;
using MetaDataDefinition;

using Datatype = MetaDataDefinition.DBDataType;
using ExpressionMetaData = MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;
using IndexConditionOperation = MetaDataDefinition.Revisions.R1.IndexConditionOperation;
using IndexFieldOrder = MetaDataDefinition.Revisions.R1.IndexFieldOrder;
using ObjectType = MetaDataDefinition.Revisions.R1.ObjectType;
using Op = SaaS.WebUI.Services.Op;
using Permissions = MetaDataDefinition.Revisions.R1.Permissions;
using S = SaaS.WebUI.S;
using System.Text.RegularExpressions;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class BoMetadataController
    {
        /// <summary>
        /// Session the controller acts for; it is passed to every repository and DDL call, and cast
        /// to ISessionContextEx when saving so the publish flag can be toggled.
        /// </summary>
        private readonly ISessionContext _context;
        /// <summary>
        /// Database connection used both for metadata reads and for the DDL; the public methods
        /// start their transactions on it.
        /// </summary>
        private readonly IConnection _connection;
        /// <summary>
        /// Resolved once from the session context; its Source decides whether a change is treated
        /// as a single admin UI edit, normalized here, or as part of a batch from another source.
        /// </summary>
        private readonly SourceInfo _sourceInfo;
        /// <summary>
        /// When true, CreateBo and UpdateBoChanges stop after validation and return the table
        /// without touching the database or the repository; the flag is also passed on to
        /// ValidateChanges.
        /// </summary>
        private readonly bool _preValidateOnly;
        
        /// <summary>
        /// The source info is resolved in the constructor, so the session context must already
        /// carry its change-source data when the controller is built.
        /// </summary>
        public BoMetadataController(ISessionContext ctx, IConnection conn, bool preValidateOnly = false)
        {
            _context = ctx;
            _connection = conn;
            _sourceInfo = ChangeLogger.GetSourceInfoFromSessionContext(_context);
            _preValidateOnly = preValidateOnly;
        }

        /// <summary>
        /// Creates a new business object. Returns the table metadata on success, or null after
        /// adding errors to result; with pre-validation only, it returns the table once validation
        /// passes. baseModified is the group base timestamp the client saw, compared only when the
        /// new object is a group member. newConds maps relationship keys to condition text that is
        /// parsed onto those relationships.
        /// </summary>
        public MetaDataDef.TableMetaData CreateBo(MetaDataDef.TableMetaData newTable,
                                                            Dictionary<string,string> newConds,
                                                            DateTime baseModified,
                                                            DataLayer.DbMaintenance.DBMaintain.SyncResult result
                                                            )
        {
            DateTime start;
            // start is filled here only so the finally block can write the elapsed time to the
            // performance log.
            bool profileIsOn = ServiceManager.Logging.Central.Logger.Instance.IsPerformanceLogEnabled(_context.ApplicationID(), out start);

            // These sets stay empty for admin UI edits; for other sources they list the objects,
            // grids and rules the same batch is also inserting or updating, and the sync steps
            // receive them.
            HashSet<string> insertingBoRefSet = new HashSet<string>();
            HashSet<string> updatingBoRefSet = new HashSet<string>();
            HashSet<string> insertingGridRefSet = new HashSet<string>();
            HashSet<string> insertingRuleRefSet = new HashSet<string>();

            bool isAdminUi = true;
            // Any source other than the admin UI is treated as a batch, and the sets are read from
            // session additional data under the keys shown; the inserting table refs come from
            // their own helper.
            if (_sourceInfo.Source != ChangeLogger.AdminUi)
            {
                isAdminUi = false;
                insertingBoRefSet = CompositeTable.FindInsertingTableRefInAdditionalData(_context);
                updatingBoRefSet = CompositeTable.FindItemSetInAdditionalData(_context, "UpdateBusinessObjects");
                insertingGridRefSet = CompositeTable.FindItemSetInAdditionalData(_context, "Grids");
                insertingRuleRefSet = CompositeTable.FindItemSetInAdditionalData(_context, "Rules");
            }

            // adjustment for AdminUi business object
            if (isAdminUi)
            {
                // Conflict check plus group and condition preparation; both timestamp parameters
                // receive baseModified because with no old table only the group base timestamp is
                // compared.
                if (!PreProcessBo(newTable, newConds, baseModified, baseModified, result))
                {
                    return null;
                }

                // Fills in what the admin UI does not send, such as display names, system flags,
                // object type, contract fields, unique and primary key indexes and the audit list;
                // it can add errors, for example for duplicate unique indexes.
                PrepareMissingChangeInNewBoFromAdminUi(newTable, result);
                if (result.Errors.Any())
                {
                    return null;
                }
            }

            // A default rule is requested unless the object is an audit table or the batch's Rules
            // set already contains this table ref.
            bool toAddDefaultRule = !AuditHistoryTableMetadata.IsAuditTableRef(newTable.TableRef) &&
                                    !insertingRuleRefSet.Contains(newTable.TableRef);

            BoChange boChange = new BoChange(newTable, result, _sourceInfo)
                                    {
                                        IsNewBusinessObject = true,
                                        ToAddDefaultRule = toAddDefaultRule
                                    };
            // Works out the fields, indexes, audit fields and related object changes of the new
            // object; every later step reads these collections from boChange.
            boChange.FindNewBoChanges(_context, _connection, isAdminUi);

            // update some other metadata
            // - the full text fields of a group base
            if (newTable.ObjectType == ObjectType.GroupBaseTable)
                boChange.FindFtsFieldsInGroup(boChange.NewTable, new List<MetaDataDef.TableMetaData>());
            // - the group base of a new group member
            else if (newTable.ObjectType == ObjectType.GroupMemberTable)
                boChange.SynchronizeChangesInMemberToGroupBase(_context, _connection, insertingBoRefSet,
                                                               updatingBoRefSet);

            // Sync audit changes
            if (!AuditHistoryTableMetadata.IsAuditTableRef(newTable.TableRef) &&
                    (boChange.AuditFieldsToAdd.Any() || boChange.AuditFieldsToDelete.Any() || boChange.AuditFieldsToUpdate.Any()))
            {
                // Runs only for a non-audit table with at least one audit field to add, delete or
                // update, and receives the batch sets including the grids being inserted.
                boChange.SynchronizeChangesToAudit(_context, _connection, insertingBoRefSet, updatingBoRefSet,
                                                   insertingGridRefSet);
            }
            // Relationships are synchronized only when the new object declares at least one.
            if (newTable.Relationships != null && newTable.Relationships.Any())
            {
                boChange.SynchronizeRelationship(_context, _connection, insertingBoRefSet, updatingBoRefSet);
            }

            // Every related change gets the main change's language pack list, so localized columns
            // created for related objects cover the same languages.
            foreach (string boRef in boChange.RelatedBoChanges.Keys)
            {
                boChange.RelatedBoChanges[boRef].AffectedLanguagePacks = boChange.AffectedLanguagePacks;
            }

            // Now validate the changes.
            MetaDataPermissionsController.ValidatePermissions(newTable, Op.Create, result, _context, _connection);

            // Permission errors end the call before the more expensive ValidateChanges runs.
            if (result.Errors.Any())
            {
                result.Ok = false;
                return null;
            }

            // An empty conversion-field map is passed because a new object has no existing columns
            // to convert; a false result or any recorded error aborts.
            if (!boChange.ValidateChanges(_context, _connection, _sourceInfo, new Dictionary<string, string>(), isAdminUi, _preValidateOnly) ||
                result.Errors.Any())
            {
                result.Ok = false;
                return null;
            }

            // Remove non-stored fields from the schemas to be processed before commiting into database
            boChange.RemoveNonStoredFields();
            // Related objects get the same removal, so none of the schemas handed to the DDL step
            // carry non-stored fields.
            foreach (string boRef in boChange.RelatedBoChanges.Keys)
            {
                boChange.RelatedBoChanges[boRef].RemoveNonStoredFields();
            }

            // Pre-validation ends here, before any full text index is dropped or any DDL runs.
            if (_preValidateOnly) // done with validation
                return newTable;

            // Protect the SQL Fulltext index
            DropFtsIndexFromDbBeforeTransaction(boChange, isAdminUi);

            //
            // Note: from here, to include commiting into database, persisting metadata, this need to be within a transaction
            //
            // note on inserting/updating database schema, i.e. tables, fields, etc
            //	SQL command like 'drop column' will end transaction
            //	SQL command like 'begin transaction' while one is already running will raise exception
            //
            bool txSucceeded = false;
            // Schema DDL and metadata writes share this transaction, and Rollback is issued if
            // either step throws.
            ITransaction tx = _connection.StartTransaction();
            try
            {
                // Prepare Database
                ApplySchemaChangeToDb(boChange);

                // Prepare on Metadata Repository
                SaveBusinessObjectDefinition(boChange);

                // commit transaction
                tx.Commit();
                // Read by the finally block to choose between building the index from the new
                // definition and restoring it from the old one.
                txSucceeded = true;
                // The finally block still runs after this return, so full text indexes are rebuilt
                // before the caller gets the table.
                return newTable;
            }
            catch (Exception e)
            {
                // On failure the exception message becomes an error in result and null is
                // returned; the finally block then rebuilds indexes from the old definition.
                tx.Rollback();
                result.Ok = false;
                result.AddError(e.Message);
                return null;
            }
            finally
            {
                // Runs on success and on failure alike because any full text index dropped before
                // the transaction has to be rebuilt either way.
                CreateFtsIndexesInDbAfterTransaction(boChange, txSucceeded, result);

                if (profileIsOn)
                {
                    // The session conversion happens only when profiling is on, and the client
                    // host address is read from the current HTTP request.
                    ServiceManager.HttpContextCore.IHttpSessionCore session = SaaS.WebUI.Context.ContextConverter.Convert(_context);
                    ServiceManager.Logging.Central.Logger.Instance.LogPerformance(session, System.Web.HttpContext.Current.Request.UserHostAddress, start, "BoMetadataCntl.CreateBo", ServiceManager.Logging.SubSystemID.WUI.ToString(), string.Format("Create BO {0}", newTable.TableRef));
                }
            }
        }

        /// <summary>
        /// Admin UI pre-processing for a new object: fills display names, marks default system
        /// fields, then runs the shared Prepare steps, object type first because the contract,
        /// index and audit steps branch on it. Group members also inherit the base's full text
        /// fields and encryption settings, objects other than group members get a primary key
        /// index, and composite views get a clustered index.
        /// </summary>
        void PrepareMissingChangeInNewBoFromAdminUi(MetaDataDef.TableMetaData newTable,
                                                    DataLayer.DbMaintenance.DBMaintain.SyncResult result
                                                )
        {
            // Field names returned as default system fields for this session; matching fields are
            // forced to system and owned, even if the client sent otherwise.
            var defaultFieldNames = CompositeTable.GetDefaultSystemFields(_context).Keys;
            foreach (var field in newTable.Fields.Values)
            {
                // A null or empty display name falls back to the field name.
                if (string.IsNullOrEmpty(field.DisplayName))
                {
                    field.DisplayName = field.FieldName;
                }

                // this may overwrite if from client. but it should be ok.
                if (defaultFieldNames.Contains(field.FieldName))
                {
                    field.System = true;
                    field.IsFrsOwned = true;
                }
            }

            // Sets ObjectType from the type selector and contracts; the later steps read it.
            PrepareObjectType(newTable);

            // With no old table every listed contract counts as newly added, so its fields are
            // added to the table.
            PrepareContractAndFields(newTable);

            // Must follow contract preparation so fields supplied by contracts are seen when
            // unique indexes are generated.
            PrepareUniqueFieldIndexes(newTable, result);

            // Can throw when currency fields exist but the currency validation list cannot be
            // found.
            PrepareFields(newTable);

            // ERS: Only for new Business Object, do not need baseTable.
            PrepareAuditedFieldsAndRelationships(newTable);

            if (newTable.ObjectType == ObjectType.GroupMemberTable)
            {
                // The group base is read from the repository through its root table ref; its full
                // text fields and encryption maps are merged into the new member.
                var baseTableRef = TableExtension.GetRootTableRef(newTable);
                var baseTable = Meta.Readonly.Get<MetaDataDef.TableMetaData>(baseTableRef, _context, _connection);

                // Base full text fields missing from the member are copied over, and any entry the
                // member already defines is kept.
                if (baseTable.FullTextSearchIndex != null && baseTable.FullTextSearchIndex.Fields != null && baseTable.FullTextSearchIndex.Fields.Any())
                {
                    // When the member has no index or no field map, a fresh index object is
                    // created for the loop below to add to.
                    if (newTable.FullTextSearchIndex == null || newTable.FullTextSearchIndex.Fields == null)
                        newTable.FullTextSearchIndex = new MetaDataDef.FullTextSearchIndexMetaData();

                    foreach (string fieldName in baseTable.FullTextSearchIndex.Fields.Keys)
                    {
                        if (!newTable.FullTextSearchIndex.Fields.ContainsKey(fieldName))
                            newTable.FullTextSearchIndex.Fields.Add(fieldName, baseTable.FullTextSearchIndex.Fields[fieldName]);
                    }
                }

                // encryption
                PrepareEncryptedFields(newTable, baseTable);
            }

            // Group members are not given a primary key index here; every other object type is.
            if (newTable.ObjectType != ObjectType.GroupMemberTable)
            {
                PreparePrimaryKey(newTable);
            }
            // Clustered index on the first unique contract relationship field, built by
            // PrepareCompositeViewClusterIndex.
            if (newTable.ObjectType == ObjectType.CompositeView)
            {
                PrepareCompositeViewClusterIndex(newTable);
            }
        }

        /// <summary>
        /// Copies the base's encryption entries, regular and public, into the member for every key
        /// the member lacks; existing member entries win.
        /// </summary>
        private static void PrepareEncryptedFields(MetaDataDef.TableMetaData newTable, MetaDataDef.TableMetaData baseTable)
        {
            // ToList fixes the list of missing keys before the loop adds to the member's map.
            foreach (var pair in baseTable.FieldsEncryption.Where(x => !newTable.FieldsEncryption.ContainsKey(x.Key)).ToList())
            {
                newTable.FieldsEncryption.Add(pair.Key, pair.Value);
            }

            foreach (var pair in baseTable.FieldsPublicEncryption.Where(x => !newTable.FieldsPublicEncryption.ContainsKey(x.Key)).ToList())
            {
                newTable.FieldsPublicEncryption.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Ensures a primary key index on PrimaryKeyFieldRef, defaulting that ref to RecId. When an
        /// old table with the same object type is given, nothing changes. A table with contracts
        /// still gets the index, but it is not flagged as primary key.
        /// </summary>
        public static void PreparePrimaryKey(MetaDataDef.TableMetaData newTable, MetaDataDef.TableMetaData oldTable = null)
        {
            // The primary key field defaults to RecId, which is needed in order to link from group to group base table.
            if (oldTable != null && oldTable.ObjectType == newTable.ObjectType)
            {
                // i.e. no change for primary key
                return;
            }

            // Example: a table with no PrimaryKeyFieldRef ends up keyed on RecId.
            if (string.IsNullOrEmpty(newTable.PrimaryKeyFieldRef))
            {
                newTable.PrimaryKeyFieldRef = "RecId";
            }

            // Any contract means a composite view, whose index is kept unique but not flagged as
            // primary key.
            bool isPrimaryKeyIndex = (newTable.CompositeContracts == null ||
                                      !newTable.CompositeContracts.Any());

            // Example: table name Incident gives the index key PK_Incident.
            string indexKey = "PK_" + newTable.TableName;
            if (newTable.Indexes == null)
            {
                newTable.Indexes = new Dictionary<string, MetaDataDef.IndexMetaData>();
            }
            else
            {
                // If any index is already flagged as primary key, only its flag is recomputed and
                // no PK_ index is added, so a table that now has contracts loses the flag on that
                // index.
                var whatIndex = newTable.Indexes.Values.FirstOrDefault(i => i.IsPrimaryKey);
                if (whatIndex != null)
                {
                    whatIndex.IsPrimaryKey = isPrimaryKeyIndex;
                    return;
                }
            }

            // A PK_ index that exists but is not flagged keeps its definition and only gets the
            // flag; otherwise a unique, non-clustered system index is created.
            if (!newTable.Indexes.ContainsKey(indexKey))
            {
                MetaDataDef.IndexMetaData primaryKey = new MetaDataDef.IndexMetaData
                {
                    IndexName = indexKey,
                    IsPrimaryKey = isPrimaryKeyIndex,
                    Unique = true,
                    System = true,
                    IsClustered = false,
                    IsDisabled = false,
                    Origin = MetaDataDef.IndexOrigin.System,
                    Fields = new List<MetaDataDef.IndexField> {
                                new MetaDataDef.IndexField
                                {
                                    // The index covers just the primary key field, ascending, as
                                    // key ordinal 1.
                                    FieldRef = newTable.PrimaryKeyFieldRef,
                                    KeyOrdinal = 1,
                                    Included = false,
                                    Rank = 0,
                                    Order = MetaDataDef.IndexFieldOrder.Ascending
                                }
                            }
                };
                newTable.Indexes.Add(indexKey, primaryKey);
            }
            else
            {
                newTable.Indexes[indexKey].IsPrimaryKey = isPrimaryKeyIndex;
            }
        }
        /// <summary>
        /// For a composite view, adds or refreshes a unique clustered index named CL_ plus the
        /// table name over one contract relationship field; for any other object type it removes
        /// that index if present. Nothing is added when there is no unique contract relationship
        /// field.
        /// </summary>
        public static void PrepareCompositeViewClusterIndex(MetaDataDef.TableMetaData newTable)
        {
            // find the primary key of the first contract
            var indexKey = GetClusteredIndexName(newTable);
            // UpdateBo pre-processing also calls this when a view turns back into a simple table,
            // so the leftover clustered index is removed from the metadata.
            if (newTable.ObjectType != ObjectType.CompositeView)
            {
                if (newTable.Indexes.ContainsKey(indexKey))
                {
                    newTable.Indexes.Remove(indexKey);
                }
                return;
            }

            // Candidates are unique Relationship fields that come from contracts, and the first by
            // FieldName order is used; with Asset_RecId and Contract_RecId the index goes on
            // Asset_RecId.
            var firstFieldOfFirstPrimaryKey = newTable.Fields.Values.Where(f => f.DataType == Datatype.Relationship && f.Unique && f.IsContractField)
                .OrderBy(f => f.FieldName).FirstOrDefault();
            // A view with no such field gets no clustered index from this method.
            if (firstFieldOfFirstPrimaryKey == null)
                return;

            if (newTable.Indexes == null)
            {
                newTable.Indexes = new Dictionary<string, MetaDataDef.IndexMetaData>();
            }

            List<MetaDataDef.IndexField> indexFields = new List<MetaDataDef.IndexField> {
                new MetaDataDef.IndexField {
                    FieldRef = firstFieldOfFirstPrimaryKey.FieldName,
                    KeyOrdinal = 1,
                    Included = false,
                    Rank = 0,
                    Order = MetaDataDef.IndexFieldOrder.Ascending
                }
            };

            // If the index already exists only its field list is replaced; its other settings stay
            // as they were.
            if (!newTable.Indexes.ContainsKey(indexKey))
            {
                MetaDataDef.IndexMetaData primaryKey = new MetaDataDef.IndexMetaData
                {
                    IndexName = indexKey,
                    IsPrimaryKey = false,
                    Unique = true,
                    System = true,
                    IsClustered = true,
                    IsDisabled = false,
                    Origin = MetaDataDef.IndexOrigin.System,
                    Fields = indexFields
                };
                newTable.Indexes.Add(indexKey, primaryKey);
            }
            else
            {
                newTable.Indexes[indexKey].Fields = indexFields;
            }
        }

        /// <summary>
        /// Updates an existing business object. The stored definition is read here, lastModified
        /// and baseModified are the timestamps the client saw for the object and its group base,
        /// convFields is handed to validation, and syncIndexMethod steers index diffing and group
        /// sync. Returns newTable, or null with errors or warnings in result.
        /// </summary>
        public MetaDataDef.TableMetaData UpdateBoChanges(MetaDataDef.TableMetaData newTable, 
                                                        Dictionary<string,string> newConds, 
                                                        DateTime lastModified, 
                                                        DateTime baseModified, 
                                                        Dictionary<string, string> convFields, 
                                                        DataLayer.DbMaintenance.DBMaintain.SyncResult result,
                                                        DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod syncIndexMethod = DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.Noop
                                                        )
        {
            DateTime start;
            // Profiling start time, used only by the finally block.
            bool profileIsOn = ServiceManager.Logging.Central.Logger.Instance.IsPerformanceLogEnabled(_context.ApplicationID(), out start);

            // Same batch sets as CreateBo minus the rules set, since no default rule is added on
            // update.
            HashSet<string> insertingBoRefSet = new HashSet<string>();
            HashSet<string> updatingBoRefSet = new HashSet<string>();
            HashSet<string> insertingGridRefSet = new HashSet<string>();

            // Sources other than the admin UI read their sets from session additional data.
            bool isAdminUi = true;
            if (_sourceInfo.Source != ChangeLogger.AdminUi)
            {
                isAdminUi = false;
                insertingBoRefSet = CompositeTable.FindInsertingTableRefInAdditionalData(_context);
                updatingBoRefSet = CompositeTable.FindItemSetInAdditionalData(_context, "UpdateBusinessObjects");
                insertingGridRefSet = CompositeTable.FindItemSetInAdditionalData(_context, "Grids");
            }

            // The stored definition, read before any preparation, is both the concurrency
            // reference and the base of the diff.
            var oldTable = Meta.Readonly.Get<MetaDataDef.TableMetaData>(newTable.TableRef, _context, _connection);

            // One BO is being updated at a time from AdminUi, including deleting a BO
            // Otherwise, multiple BO can be updated at once as part of release upgrade process.
            if (isAdminUi)
            {
                // Rejects the update when the stored object or its group base changed after the
                // client loaded it.
                if (!PreProcessBo(newTable, newConds, lastModified, baseModified, result, oldTable))
                {
                    return null;
                }

                // Unlike the new-object path, this keeps link field types and the primary key
                // relative to the old table and carries old full text fields forward.
                PrepareMissingChangeInUpdatedBoFromAdminUi(newTable, oldTable, result);

                // Errors from pre-processing, such as duplicate unique indexes, end the call
                // before any diff is computed.
                if (result.Errors.Any())
                {
                    return null;
                }
            }

            // this is to detect all changes in metadata. Therefore it works regardlessly its from adminUi or not.
            BoChange boChange = new BoChange(oldTable, newTable, result, _sourceInfo);
            // The diff runs for every source, not only the admin UI, and honours syncIndexMethod.
            boChange.FindUpdatedBoChanges(_context, _connection, syncIndexMethod, isAdminUi);

            // Sync schema changes and others changes relating to old vs new table.
            switch (newTable.ObjectType) 
            {
                // Only group bases, group members and contracts propagate to other objects here;
                // any other object type goes straight to the audit and relationship sync below.
                case ObjectType.GroupBaseTable:
                    // Propagate the group base changes to the members of the group
                    boChange.SynchronizeChangesInBaseToMember(_context, _connection, insertingBoRefSet, updatingBoRefSet, syncIndexMethod);
                    break;
                case ObjectType.GroupMemberTable:
                    // Binding members of a group to the new Group header to derive the union of columns
                    boChange.SynchronizeChangesInMemberToGroupBase(_context, _connection, insertingBoRefSet, updatingBoRefSet, syncIndexMethod);
                    break;
                // Changes to a contract are carried to the composite views built on it.
                case ObjectType.Contract:
                    boChange.SynchronizeChangesInContractToView(_context, _connection, insertingBoRefSet, updatingBoRefSet);
                    break;
            }

            // Consequential changes from sync and new and delete a tables - audit table, composite view, composite base table, etc
            if (!AuditHistoryTableMetadata.IsAuditTableRef(newTable.TableRef) && 
                (boChange.AuditFieldsToAdd.Any() || boChange.AuditFieldsToDelete.Any() || boChange.AuditFieldsToUpdate.Any()))
            {
                // Same audit guard as in CreateBo: non-audit table and at least one audit field
                // change.
                boChange.SynchronizeChangesToAudit(_context, _connection, insertingBoRefSet, updatingBoRefSet, insertingGridRefSet);
            }
            // Runs unconditionally here, whereas CreateBo calls it only when the new table has
            // relationships.
            boChange.SynchronizeRelationship(_context, _connection, insertingBoRefSet, updatingBoRefSet);

            // Related changes share the main change's language packs for their localized column
            // DDL.
            foreach (string boRef in boChange.RelatedBoChanges.Keys)
            {
                boChange.RelatedBoChanges[boRef].AffectedLanguagePacks = boChange.AffectedLanguagePacks;
            }

            // Here non-stored fields are removed before validation, whereas CreateBo removes them
            // after validation.
            boChange.RemoveNonStoredFields();
            foreach (string boRef in boChange.RelatedBoChanges.Keys)
            {
                boChange.RelatedBoChanges[boRef].RemoveNonStoredFields();
            }

            // Now validate the changes.
            if (_preValidateOnly)
            {
                // Permissions are checked here only in pre-validation mode; an update that goes on
                // to commit does not call this.
                MetaDataPermissionsController.ValidatePermissions(newTable, Op.Update, result, _context, _connection);

                if (result.Errors.Any())
                {
                    result.Ok = false;
                    return null;
                }
            }

            // convFields from the caller is passed on; a false result or any recorded error aborts
            // before the database is touched.
            if (!boChange.ValidateChanges(_context, _connection, _sourceInfo, convFields, isAdminUi, _preValidateOnly) ||
                result.Errors.Any())
            {
                result.Ok = false;
                return null;
            }

            // Pre-validation ends before any full text index is dropped.
            if (_preValidateOnly) // done with validation
                return newTable;

            // Protect the SQL Fulltext index
            DropFtsIndexFromDbBeforeTransaction(boChange, isAdminUi);

            // note on inserting/updating database schema, i.e. tables, fields, etc
            //				SQL command like 'drop column' will end transaction
            //				SQL command like 'begin transaction' while one is already running will raise exception
            //
            bool txSucceeded = false;
            // DDL and metadata writes share this transaction, rolled back if either throws.
            ITransaction tx = _connection.StartTransaction();
            try
            {
                // Prepare Database
                ApplySchemaChangeToDb(boChange);

                // Prepare on Metadata Repository
                SaveBusinessObjectDefinition(boChange);

                // commit transaction
                tx.Commit();
                // Tells the finally block to build full text indexes from the new definition.
                txSucceeded = true;
                return newTable;
            }
            catch (Exception e)
            {
                // On failure null is returned and the finally block rebuilds indexes from the old
                // definition.
                tx.Rollback();
                result.Ok = false;
                // A repository validator warning exception is recorded as a warning rather than an
                // error, yet the transaction is still rolled back and null returned.
                if( e is DataLayer.Revisions.R1.MetadataRepositoryValidatorWarningException)
                    result.AddWarning(e.Message);
                else                                                                                    
                    result.AddError(e.Message);
                return null;
            }
            finally
            {
                // Runs on success and failure, since indexes dropped before the transaction must
                // be rebuilt either way.
                CreateFtsIndexesInDbAfterTransaction(boChange, txSucceeded, result);

                // Performance entry is written only when profiling was enabled at the start.
                if (profileIsOn)
                {
                    ServiceManager.HttpContextCore.IHttpSessionCore session = SaaS.WebUI.Context.ContextConverter.Convert(_context);
                    ServiceManager.Logging.Central.Logger.Instance.LogPerformance(session, System.Web.HttpContext.Current.Request.UserHostAddress, start, "BoMetadataCntl.UpdateBoChanges", ServiceManager.Logging.SubSystemID.WUI.ToString(), string.Format("Update BO {0}", newTable.TableRef));
                }
            }
        }

        /// <summary>
        /// Admin UI pre-check shared by create and update. Returns false with an error when the
        /// stored object (update only) or its group base has a LastModified different from what the
        /// client saw, merges group base fields into a member, and parses relationship conditions
        /// when newConds has entries.
        /// </summary>
        private bool PreProcessBo(MetaDataDef.TableMetaData newTable,
                                Dictionary<string,string> newConds,
                                DateTime lastModified,
                                DateTime baseModified,
                                DataLayer.DbMaintenance.DBMaintain.SyncResult result,
                                MetaDataDef.TableMetaData oldTable=null)
        {
            // New business object will be created with old table null.
            if (oldTable != null)
            {
                // update out-dated bo
                if (oldTable.LastModified != lastModified)
                {
                    // Example: the client loaded the object, another session saved it meanwhile,
                    // so the stored LastModified differs and the change is refused.
                    result.AddError(S._S("Data conflict - the data was modified outside of your session."));
                    result.Ok = false;
                    return false;
                }
            }

            // Synch base lastModified timestamp for group
            if (newTable.ObjectType == ObjectType.GroupMemberTable)
            {
                // For group members the base is re-read and compared with baseModified, on create
                // as well as on update.
                var baseTable = Meta.Readonly.Get<MetaDataDef.TableMetaData>(TableExtension.GetRootTableRef(newTable), _context, _connection);
                if (baseTable.LastModified != baseModified)
                {
                    result.AddError(S._S("Data conflict - the data (group object) was modified outside of your session."));
                    result.Ok = false;
                    return false;
                }

                // Base fields the member lacks are added; fields in both are replaced by a clone
                // of the base field that keeps only the member's annotations, so base settings
                // override the member's copy.
                foreach(string fieldName in baseTable.Fields.Keys)
                {
                    if(!newTable.Fields.ContainsKey(fieldName))
                    {
                        // The base table's own field object is added here, not a clone.
                        newTable.Fields.Add(fieldName, baseTable.Fields[fieldName]);
                    }
                    else
                    {
                        MetaDataDef.FieldMetaData member = (MetaDataDef.FieldMetaData)baseTable.Fields[fieldName].Clone();
                        member.Annotations = newTable.Fields[fieldName].Annotations;
                        newTable.Fields[fieldName] = member;
                    }
                }
            }

            // Note: do not change thetables policies or permissions here.

            if (newConds.Any() && !PrepareRelationshipConditions(_context, newTable, newConds, result))
            {
                // Condition parse errors are already in result, so only Ok is set here.
                result.Ok = false;
                return false;
            }
            // Reaching here means no conflict and every condition parsed.
            return true;
        }

        /// <summary>
        /// Admin UI pre-processing for an update; like the new-object path, but each step compares
        /// with oldTable: contracts are diffed, the primary key is kept when the object type is
        /// unchanged, the audit list follows contract changes, link fields keep their old types,
        /// and full text fields of deleted group fields are carried forward. oldTable must not be
        /// null, since its ObjectType is read directly.
        /// </summary>
        private void PrepareMissingChangeInUpdatedBoFromAdminUi(MetaDataDef.TableMetaData newTable, 
                                                            MetaDataDef.TableMetaData oldTable,
                                                            DataLayer.DbMaintenance.DBMaintain.SyncResult result)
        {
            // Only display names are filled here; unlike creation, system flags of default fields
            // are not reset.
            foreach (var field in newTable.Fields.Values)
            {
                if (string.IsNullOrEmpty(field.DisplayName))
                {
                    field.DisplayName = field.FieldName;
                }
            }

            // Recomputes ObjectType before the steps that compare old and new type.
            PrepareObjectType(newTable);

            // Only contracts added or removed relative to oldTable change the field list.
            PrepareContractAndFields(newTable, oldTable);

            // Must follow contract preparation so contract fields are seen.
            PrepareUniqueFieldIndexes(newTable, result);

            // Set up primary key
            PreparePrimaryKey(newTable, oldTable);

            // Sets currency validators; can throw when the currency validation list is missing.
            PrepareFields(newTable);

            // ERS: Only if it's an audit enabled object, create/update audit relationship
            // note doing this tweak before sync otherwise we loose audited fields for CompositeViews
            PrepareAuditedFieldsAndRelationships(newTable, oldTable);

            // Runs after the other field steps so link field types restored from the old table are
            // not overwritten later in this method.
            PrepareLinkFields(newTable, oldTable);

            // Runs for a composite view, and also when a view becomes a simple table so the old
            // CL_ index is removed.
            if (newTable.ObjectType == ObjectType.CompositeView || 
                oldTable.ObjectType==ObjectType.CompositeView && newTable.ObjectType!= ObjectType.CompositeView)
            {
                // Keeps or refreshes the clustered index for the view, or removes it for the
                // converted table.
                PrepareCompositeViewClusterIndex(newTable);
            }

            if (newTable.ObjectType == ObjectType.GroupBaseTable)
            {
                // For a group base, an old full text entry is carried over when the old table's
                // Fields lacks that name and the new index lacks it too.
                if ((oldTable.FullTextSearchIndex != null) && (oldTable.FullTextSearchIndex.Fields != null) && oldTable.FullTextSearchIndex.Fields.Any())
                {
                    if (newTable.FullTextSearchIndex == null || newTable.FullTextSearchIndex.Fields == null)
                        newTable.FullTextSearchIndex = new MetaDataDef.FullTextSearchIndexMetaData();

                    // Entries already in the new index are never overwritten.
                    foreach (string fieldName in oldTable.FullTextSearchIndex.Fields.Keys)
                    {
                        // Append field to Table if field has been deleted from table
                        // and the field is not in the updated FullTextSearchIndex
                        if (!oldTable.Fields.ContainsKey(fieldName) && !newTable.FullTextSearchIndex.Fields.ContainsKey(fieldName))
                            newTable.FullTextSearchIndex.Fields.Add(fieldName, oldTable.FullTextSearchIndex.Fields[fieldName]);
                    }
                }
            }
            else if (newTable.ObjectType == ObjectType.GroupMemberTable)
            {
                // The base table is read to tell which old full text fields belong to the base.
                var baseTableRef = TableExtension.GetRootTableRef(newTable);
                var baseTable = Meta.Readonly.Get<MetaDataDef.TableMetaData>(baseTableRef, _context, _connection);

                // Carry-over only happens when the old definition had a full text index with
                // fields.
                if ((oldTable.FullTextSearchIndex != null) && (oldTable.FullTextSearchIndex.Fields != null) && oldTable.FullTextSearchIndex.Fields.Any())
                {
                    if (newTable.FullTextSearchIndex == null || newTable.FullTextSearchIndex.Fields == null)
                        newTable.FullTextSearchIndex = new MetaDataDef.FullTextSearchIndexMetaData();

                    // For a member, old full text entries are also carried over when the field
                    // belongs to the base table, since such fields may be absent from the member's
                    // own definition.
                    foreach (string fieldName in oldTable.FullTextSearchIndex.Fields.Keys)
                    {
                        // Append field to Table if field has been deleted from table or if the field is in the base table
                        // [batch update] will remove the field definition if it's in base
                        // and the field is not in the updated FullTextSearchIndex
                        if ((!oldTable.Fields.ContainsKey(fieldName) || baseTable.Fields.ContainsKey(fieldName)) && !newTable.FullTextSearchIndex.Fields.ContainsKey(fieldName))
                            newTable.FullTextSearchIndex.Fields.Add(fieldName, oldTable.FullTextSearchIndex.Fields[fieldName]);
                    }
                }

                // encryption
                PrepareEncryptedFields(newTable, baseTable);
            }

            // Note: field permissions are not changeable yet, hence we don't do anything with field permissions here
        }

        /// <summary>
        /// For updates, keeps the length of enum-validated _Valid fields and the data type, scale
        /// and length of link fields and their _RecID companions from the old table, so the client
        /// cannot change them. Does nothing without an old table.
        /// </summary>
        private void PrepareLinkFields(MetaDataDef.TableMetaData newTable, MetaDataDef.TableMetaData oldTable)
        {
            if (oldTable == null)
                return;

            foreach (var field in newTable.Fields.Values)
            {
                // A field qualifies when its name ends in _Valid and its FieldType has both the
                // Enum and Single flags.
                if (field.FieldName.EndsWith("_Valid") && CheckForValidEnum(field.FieldType))
                {
                    // An existing _Valid field keeps its stored length.
                    if (oldTable.Fields.ContainsKey(field.FieldName))
                    {
                        var oldField = oldTable.Fields[field.FieldName];
                        field.Length = oldField.Length;
                    }
                    else
                    {
                        // A new _Valid field gets the fixed length 42.
                        field.Length = 42;
                    }
                }

                if (field.FieldType == FieldType.Link)
                {
                    // A link field that already existed takes its type from the old field; a new
                    // link field keeps what the client sent.
                    if (oldTable.Fields.ContainsKey(field.FieldName))
                    {
                        var oldField = oldTable.Fields[field.FieldName];

                        //We cannot change type of Link Field hence the value is loaded from its previous 
                        field.DataType = oldField.DataType;
                        field.Scale = oldField.Scale;
                        field.Length = oldField.Length;
                    }

                    //We cannot change type of Link-RecID. Hence get its value from its previous version
                    var linkRecId = field.FieldName + "_RecID";
                    // The companion is named after the link field plus _RecID, e.g. Owner_RecID
                    // for link Owner, and is adjusted only when both versions contain it.
                    if (oldTable.Fields.ContainsKey(linkRecId) && newTable.Fields.ContainsKey(linkRecId))
                    {
                        var oldLinkRecIdField = oldTable.Fields[linkRecId];
                        var newLinkRecIdField = newTable.Fields[linkRecId];

                        newLinkRecIdField.DataType = oldLinkRecIdField.DataType;
                        newLinkRecIdField.Scale = oldLinkRecIdField.Scale;
                        newLinkRecIdField.Length = oldLinkRecIdField.Length;
                    }
                }
            }
        }

        /// <summary>
        /// True only when every bit of the combined Enum and Single mask is set in enumValue.
        /// </summary>
        private bool CheckForValidEnum(FieldType enumValue)
        {
            return enumValue.HasFlag(FieldType.Enum | FieldType.Single);
        }


        /// <summary>
        /// For non-audit tables: makes the ID field of each non-stored link field copy its Unique
        /// flag, and gives validated currency fields with no validator the first list found under
        /// the currency validation list name. Throws CompositeTableException when that list cannot
        /// be found.
        /// </summary>
        private void PrepareFields(MetaDataDef.TableMetaData newTable, MetaDataDef.TableMetaData oldTable = null)
        {
            // ERS: Currency support. Not for system audit tables.
            if (!AuditHistoryTableMetadata.IsAuditTableRef(newTable.TableRef))
            {
                var currencyFields = new List<String>();
                // One pass over the field names collects _Currency fields and handles link ID
                // fields.
                foreach (string fieldName in newTable.Fields.Keys)
                {
                    if (fieldName.EndsWith("_Currency"))
                    {
                        currencyFields.Add(fieldName);
                    }

                    var field = newTable.Fields[fieldName];
                    if (!field.Stored && field.IsLinkField())
                    {
                        // Without Link metadata the ID field is found by the _RecID naming
                        // convention, otherwise through Link.LinkIdFieldRef; the lookup expects
                        // that field to exist in the table.
                        var idField = field.Link == null ? newTable.Fields[field.FieldName + "_RecID"] : newTable.Fields[field.Link.LinkIdFieldRef];
                        if (idField != null)
                        {
                            //linkIdMember should inherit unique and indexed from LinkField which is the ultimate reason for this code
                            idField.Unique = field.Unique;
                        }
                    }
                }


                // The validation list lookup is skipped when no currency field exists.
                if (currencyFields.Any())
                {
                    var currencyValidationListName = DataLayer.CurrencyController.GetCurrencyValidationListName(_connection);
                    var currValidationLists = BusinessObjectCtrl.GetValidationListsByName(currencyValidationListName, _context, _connection);
                    if (!currValidationLists.Any())
                    {
                        throw new CompositeTableException(S._E("Validation List {0} is required for currency data field. Please Verify if it is not altered", currencyValidationListName));
                    }
                    // The first column of the first returned row is used as the validator ref.
                    var currValId = currValidationLists.First()[0];

                    foreach (var currField in currencyFields)
                    {
                        // Only fields already present in ValidatedFields with no validator are
                        // filled; explicit validators stay.
                        if (newTable.ValidatedFields.ContainsKey(currField) && newTable.ValidatedFields[currField].ValidatorRef == null)
                        {
                            newTable.ValidatedFields[currField].ValidatorRef = currValId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets ObjectType: a type selector means a group table, the base when the ref ends with #
        /// and a member otherwise; contracts without a selector mean a composite view; Contract,
        /// View and the group types are kept; anything else becomes Unknown, which also resets
        /// types a client may send from older metadata.
        /// </summary>
        private void PrepareObjectType(MetaDataDef.TableMetaData newTable)
        {
            if (!string.IsNullOrEmpty(newTable.TypeSelectorFieldRef))
            {
                // Example: with a type selector, ref Asset# becomes GroupBaseTable, while any ref
                // not ending in # becomes GroupMemberTable.
                newTable.ObjectType = newTable.TableRef.EndsWith("#")
                                          ? ObjectType.GroupBaseTable
                                          : ObjectType.GroupMemberTable;
            }
            else if (newTable.CompositeContracts != null && newTable.CompositeContracts.Any())
            {
                // With contracts and no type selector the object is a composite view.
                newTable.ObjectType = ObjectType.CompositeView;
            }
            else if (newTable.ObjectType != ObjectType.Contract &&
                newTable.ObjectType != ObjectType.View &&
                newTable.ObjectType != ObjectType.GroupBaseTable &&
                newTable.ObjectType != ObjectType.GroupMemberTable)
            {
                // This can also be from client old published metadata so we need to protect this.
                newTable.ObjectType = ObjectType.Unknown;
            }
        }

        /// <summary>
        /// Adds the fields of newly listed contracts and removes those of dropped ones, based on
        /// the difference between old and new CompositeContracts, then sets or clears CompositeBase
        /// and CompositeType and adjusts full text entries to match. Returns early when the
        /// contract list is unchanged.
        /// </summary>
        private void PrepareContractAndFields(MetaDataDef.TableMetaData newTable, MetaDataDef.TableMetaData oldTable = null)
        {
            var oldCompositeFields = (oldTable == null || oldTable.CompositeContracts == null) ? new List<string>() : oldTable.CompositeContracts;
            var newCompositeFields = (newTable == null || newTable.CompositeContracts == null) ? new List<string>() : newTable.CompositeContracts;
            // Item1 holds removed contracts and Item2 added ones; old {A, B} and new {B, C} gives
            // ({A}, {C}).
            var diffset = FindDeletedAndNewItems(oldCompositeFields, newCompositeFields);
            
            // there is nothing to do. skip 
            if (!diffset.Item1.Any() && !diffset.Item2.Any())
            {
                // An unchanged contract list means no field, composite or full text change, even
                // for a composite view.
                return;
            }

            // remove old fields
            foreach(string contract in diffset.Item1)
            {
                // Fields contributed by a removed contract are taken out of the table.
                DataLayer.CompositeObjects.CompositeContractController.RemoveContractFields(newTable, contract, null);
            }

            // Scratch list handed to AddContractFields for every added contract.
            List<MetaDataDef.FieldMetaData>  fields= new List<MetaDataDef.FieldMetaData>();
            // add new fields
            foreach (string contract in diffset.Item2)
            {
                // Each added contract's fields are added to the table, reading the contract
                // through the session and connection.
                DataLayer.CompositeObjects.CompositeContractController.AddContractFields(newTable, contract, fields, _context, _connection, true);
            }

            // Any remaining contract keeps the object composite; none left clears both composite
            // properties.
            if (newCompositeFields.Any())
            {
                // The composite base table name is derived from the table by the contract
                // controller.
                newTable.CompositeBase = DataLayer.CompositeObjects.CompositeContractController.CreateCompositeBaseTableName(newTable);

                // CompositeType defaults to the table name, but a value already set is kept.
                if (string.IsNullOrEmpty(newTable.CompositeType))
                    newTable.CompositeType = newTable.TableName;
            }
            else
            {
                newTable.CompositeBase = null;
                newTable.CompositeType = null;
            }

            // Makes sure a full text index with a field map exists before entries are removed or
            // added.
            if (diffset.Item1.Any() || diffset.Item2.Any())
            {
                if (newTable.FullTextSearchIndex == null)
                    newTable.FullTextSearchIndex = new MetaDataDef.FullTextSearchIndexMetaData();

                if (newTable.FullTextSearchIndex.Fields == null)
                    newTable.FullTextSearchIndex.Fields = new Dictionary<string, MetaDataDef.FullTextSearchIndexField>();

                // Full text entries of removed contracts are dropped by field name, reading each
                // contract's metadata from the repository.
                foreach (string contractRef in diffset.Item1)
                {
                    var contractMeta = Meta.Readonly.Get<MetaDataDef.TableMetaData>(contractRef, _context, _connection);
                    if (contractMeta.FullTextSearchIndex != null && contractMeta.FullTextSearchIndex.Fields != null)
                    {
                        foreach (string fieldName in contractMeta.FullTextSearchIndex.Fields.Keys)
                        { 
                            if (newTable.FullTextSearchIndex.Fields.ContainsKey(fieldName))
                                newTable.FullTextSearchIndex.Fields.Remove(fieldName);
                        }
                    }
                }

                // Full text entries of added contracts are copied in unless the table already has
                // an entry with that name.
                foreach (string contractRef in diffset.Item2)
                {
                    var contractMeta = Meta.Readonly.Get<MetaDataDef.TableMetaData>(contractRef, _context, _connection);
                    if (contractMeta.FullTextSearchIndex != null && contractMeta.FullTextSearchIndex.Fields != null)
                    {
                        foreach (string fieldName in contractMeta.FullTextSearchIndex.Fields.Keys)
                        {
                            if (!newTable.FullTextSearchIndex.Fields.ContainsKey(fieldName))
                                newTable.FullTextSearchIndex.Fields.Add(fieldName, contractMeta.FullTextSearchIndex.Fields[fieldName]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generates single-field unique indexes for stored unique fields that lack one, RecId
        /// excluded, and clears conditions on existing unique indexes of non-nullable fields. Two
        /// unique indexes on one field are reported as an error.
        /// </summary>
        private void PrepareUniqueFieldIndexes(MetaDataDef.TableMetaData newTable, DataLayer.DbMaintenance.DBMaintain.SyncResult result)
        {
            // Find all unique fields without isIndex properties => fieldsToConsider
            // comparing fieldsToConsider with unique index definitions
            //	 remove any thing from the index list that are already there
            //
            Dictionary<string, MetaDataDef.FieldMetaData> fieldsToConsider = new Dictionary<string, MetaDataDef.FieldMetaData>();
            // Keys are field refs compared case-insensitively, so Code and code count as the same
            // field.
            Dictionary<string, MetaDataDef.IndexMetaData> uniqueIndexDefs = new Dictionary<string, MetaDataDef.IndexMetaData>(StringComparer.InvariantCultureIgnoreCase);
            // A table with no Indexes simply has no existing unique definitions.
            if (newTable.Indexes != null)
            {
                foreach (var index in newTable.Indexes.Values)
                {
                    // Only unique single-field indexes are considered; multi-field unique indexes
                    // never count.
                    if (index.Unique && index.Fields.Count == 1)
                    {
                        try
                        {
                            // Dictionary Add throws on a repeated key; that exception becomes a
                            // duplicate-index error and scanning continues.
                            uniqueIndexDefs.Add(index.Fields[0].FieldRef, index);
                        }
                        catch (Exception)
                        {
                            result.AddError(S._S("There are duplicate unique indexes for field {0}." +
                                                 "  Please delete one that is not a primary key and not a system one before saving the change.", index.Fields[0].FieldRef));
                        }
                    }
                }
            }

            // Group members skip fields that also exist on the group base, which is read from the
            // repository.
            if (newTable.ObjectType == ObjectType.GroupMemberTable)
            {
                var baseTableRef = TableExtension.GetRootTableRef(newTable);
                var baseTable = Meta.Readonly.Get<MetaDataDef.TableMetaData>(baseTableRef, _context, _connection);

                // consider the table under modification, and its group base if a member
                foreach (var field in newTable.Fields.Values)
                {
                    // Only stored unique fields other than RecId are considered.
                    if (field.Unique && field.Stored
                        && field.FieldName != "RecId"
                        && !baseTable.Fields.ContainsKey(field.FieldName))
                    {
                        // consider fields in the member tables only
                        fieldsToConsider.Add(field.FieldName, field);
                    }
                }
            }
            else if(newTable.ObjectType==ObjectType.CompositeView)
            {
                // Composite views skip fields that come from contracts.
                fieldsToConsider = newTable.Fields.Values.Where(f => f.Unique && f.Stored && !f.IsContractField && f.FieldName != "RecId").ToDictionary(f => f.FieldName, f => f);
            }
            else
            {
                // For all other object types every stored unique field except RecId is considered.
                fieldsToConsider = newTable.Fields.Values.Where(f=> f.Unique && f.Stored && f.FieldName!="RecId").ToDictionary(f=>f.FieldName, f=>f);
            }

            // clean up the unique indexes that are not needed or not
            // persisted as property
            if (newTable.ObjectType != ObjectType.GroupMemberTable)
            {
                foreach (var fieldName in fieldsToConsider.Keys)
                {
                    // A non-nullable unique field needs no NOT NULL filter, so conditions on its
                    // existing index are cleared; members are excluded because their indexes also
                    // filter on the type selector.
                    if (!fieldsToConsider[fieldName].Nullable && uniqueIndexDefs.ContainsKey(fieldName))
                    {
                        var index = uniqueIndexDefs[fieldName];
                        if (index.Conditions != null)
                        {
                            index.Conditions = null;
                        }
                    }
                }
            }

            // add missing unique indexes
            foreach (var fieldName in fieldsToConsider.Keys)
            {
                // Fields whose index exists, under any letter case, are left alone.
                if (!uniqueIndexDefs.ContainsKey(fieldName))
                {
                    // we need to generate a unique index for this field
                    var field = fieldsToConsider[fieldName];
                    // Example: field Code gives Code_Unique; in a member with SubtypeName Laptop
                    // it gives Laptop_Code_Unique.
                    var indexName = newTable.ObjectType != ObjectType.GroupMemberTable ? 
                        String.Format("{0}_Unique", fieldName) :
                        String.Format("{0}_{1}_Unique", newTable.SubtypeName, fieldName);

                    var newIndex = new MetaDataDef.IndexMetaData
                                        {
                                            IndexName = indexName,
                                            Description = String.Format("System index for {0} unique field", fieldName),
                                            Unique = true,
                                            System = false
                                        };
                    // The generated index covers only the field, ascending.
                    newIndex.Fields.Add(new MetaDataDef.IndexField { FieldRef = fieldName, Order= IndexFieldOrder.Ascending});

                    // Nullable fields get a NOT NULL condition, so only rows with a value are
                    // covered by the unique index.
                    if (field.Nullable)
                    {
                        newIndex.Conditions.Add(new MetaDataDef.IndexCondition { FieldRef = fieldName, Operation = IndexConditionOperation.NotNull });
                    }

                    if (newTable.ObjectType == ObjectType.GroupMemberTable)
                    {
                        // Members filter on their type selector equal to the quoted subtype name,
                        // e.g. 'Laptop', so uniqueness holds within the subtype.
                        newIndex.Conditions.Add(new MetaDataDef.IndexCondition { FieldRef = newTable.TypeSelectorFieldRef, Operation = IndexConditionOperation.EqualValue, Value = String.Format("'{0}'", newTable.SubtypeName) });
                    }

                    // The index map is created on demand for tables that had none.
                    if (newTable.Indexes == null)
                    {
                        newTable.Indexes = new Dictionary<string, MetaDataDef.IndexMetaData>();
                    }

                    // An index already stored under the generated name is not overwritten.
                    if(!newTable.Indexes.ContainsKey(indexName))
                    {
                        newTable.Indexes.Add(indexName, newIndex);
                    }
                }
            }
        }

        // This should be done before validation. Hence include this in the op pre-proc.
        private void PrepareAuditedFieldsAndRelationships(
            MetaDataDef.TableMetaData newTable, 
            MetaDataDef.TableMetaData oldTable = null)
        {
            // Normalizes the audited fields and relationships before validation: audit tables get
            // an empty list, composite views merge or remove contract audit entries, decimal and
            // date fields are paired with their _Currency and _timezone companions, and the
            // relationship to the audit table is added or removed when auditing is turned on or
            // off.
            var isAudit = AuditHistoryTableMetadata.IsAuditTableRef(newTable.TableRef);
            var hasAuditedList = newTable.AuditedFieldsAndRelationships != null;

            // An audit table never audits itself; a non-null list is replaced by an empty one and
            // nothing else is done.
            if (isAudit)
            {
                if (hasAuditedList)
                    // ERS: Audit does not need to be part of audit.
                    newTable.AuditedFieldsAndRelationships = new List<string>();
                return;
            }

            if (newTable.ObjectType == ObjectType.CompositeView)
            {
                // A new composite view starts with every contract's audit entries.
                if (oldTable == null)
                {
                    PreAddAuditedFieldsAndRelationships(newTable, newTable.CompositeContracts);
                }
                else
                {
                    switch (oldTable.ObjectType)
                    {
                        // A simple table turning into a view also takes every contract's entries.
                        case ObjectType.Unknown:
                            PreAddAuditedFieldsAndRelationships(newTable, newTable.CompositeContracts);
                            break;
                        // For a view that stays a view, entries change only when auditing is on:
                        // removed contracts' entries go, added contracts' entries come in.
                        case ObjectType.CompositeView:
                            if (newTable.AuditedFieldsAndRelationships != null && newTable.AuditedFieldsAndRelationships.Count > 0)
                            {
                                // Remove contracts
                                PreRemoveAuditedFieldsAndRelationships(newTable, oldTable.CompositeContracts.Where(w => !newTable.CompositeContracts.Contains(w)));
                                // Add contract
                                PreAddAuditedFieldsAndRelationships(newTable, newTable.CompositeContracts.Where(w => !oldTable.CompositeContracts.Contains(w)));
                            }
                            break;
                        // Any other old object type changes nothing here.
                        default:
                            break;
                    }
                }
            }
            else if (newTable.ObjectType == ObjectType.Unknown && oldTable != null 
                && oldTable.ObjectType == ObjectType.CompositeView
                && newTable.AuditedFieldsAndRelationships != null && newTable.AuditedFieldsAndRelationships.Count > 0)
            {
                // A view turned back into a simple table drops the entries of its former contracts
                // when auditing is on.
                PreRemoveAuditedFieldsAndRelationships(newTable, oldTable.CompositeContracts);
            }

            //
            // helper that
            //   (1) make sure that currency field is audited together with decimal field
            //   (2) audit object checkbox status and rel to audit table is in sync
            //
            bool auditedObject = newTable.AuditedFieldsAndRelationships != null && newTable.AuditedFieldsAndRelationships.Any();

            //
            // Object was being audited and is no longer audited
            //
            bool wasAuditedObject = oldTable != null &&
                oldTable.AuditedFieldsAndRelationships != null && oldTable.AuditedFieldsAndRelationships.Any();

            //
            // solves the dependency of a currency field on a decimal field
            //
            var decimalFields = new HashSet<string>();
            // These sets split the audited names into companions and the decimal or date fields
            // that need them.
            var timezoneDependentDatetimeFields = new HashSet<string>();
            var currencyFields = new HashSet<string>();
            var timezoneFields = new HashSet<string>();
            // Classification is skipped entirely when nothing is audited.
            if (auditedObject)
            {
                // An empty entry is removed and the audited status recomputed, so a list holding
                // only an empty string counts as not audited.
                newTable.AuditedFieldsAndRelationships.Remove("");
                auditedObject = newTable.AuditedFieldsAndRelationships.Any();
                foreach (var afr in newTable.AuditedFieldsAndRelationships)
                {
                    // Names ending in _Currency or _timezone are companions and are not looked up
                    // in Fields.
                    if (afr.EndsWith("_Currency"))
                    {
                        currencyFields.Add(afr);
                        continue;
                    }
                    if (afr.EndsWith("_timezone"))
                    {
                        timezoneFields.Add(afr);
                        continue;
                    }
                    MetaDataDef.FieldMetaData field;
                    // Names that are not fields of the table, such as relationships, are kept but
                    // not classified.
                    var bDefined = newTable.Fields.TryGetValue(afr, out field);
                    if (bDefined)
                    {
                        // Decimal fields need a currency companion; DateTime and
                        // TimeOnlyAsDateTime fields need a timezone companion.
                        if (field.DataType == Datatype.Decimal)
                        {
                            decimalFields.Add(afr);
                        }
                        else if (field.DataType == Datatype.DateTime || field.DataType == Datatype.TimeOnlyAsDateTime)
                        {
                            timezoneDependentDatetimeFields.Add(afr);
                        }
                        // None of these can reference a link field no checking of link field needed
                    }
                }
            }

            // Pairing runs on the cleaned list, so both directions are fixed before auditing is
            // recomputed.
            if (auditedObject)
            {
                // Adds a missing companion, e.g. audited Amount adds Amount_Currency.
                foreach (var decimalField in decimalFields)
                {
                    var currencyField = decimalField + "_Currency";
                    if (!currencyFields.Contains(currencyField))
                    {
                        newTable.AuditedFieldsAndRelationships.Add(currencyField);
                    }
                }
                // Likewise audited StartDate adds StartDate_timezone.
                foreach (var datetimeField in timezoneDependentDatetimeFields)
                {
                    var timezoneField = datetimeField + "_timezone";
                    if (!timezoneFields.Contains(timezoneField))
                    {
                        newTable.AuditedFieldsAndRelationships.Add(timezoneField);
                    }
                }
                // A currency companion whose decimal field is not audited is removed.
                foreach (var currencyField in currencyFields)
                {
                    // Both suffixes are 9 characters long; Amount_Currency has length 15, and
                    // cutting 9 leaves Amount.
                    var decimalField = currencyField.Substring(0, currencyField.Length - 9);
                    if (!decimalFields.Contains(decimalField))
                    {
                        newTable.AuditedFieldsAndRelationships.Remove(currencyField);
                    }
                }
                foreach (var timezoneField in timezoneFields)
                {
                    // StartDate_timezone has length 18, and cutting 9 leaves StartDate.
                    var datetimeField = timezoneField.Substring(0, timezoneField.Length - 9);
                    if (!timezoneDependentDatetimeFields.Contains(datetimeField))
                    {
                        newTable.AuditedFieldsAndRelationships.Remove(timezoneField);
                    }
                }
                // Recomputed after pairing, so a list that held only companions now counts as not
                // audited.
                auditedObject = newTable.AuditedFieldsAndRelationships.Any();
            }
            // Turning auditing on adds the relationship to the audit table, keyed by its name plus
            // #., unless that key is already present.
            if (auditedObject && !wasAuditedObject)
            {
                if (newTable.Relationships == null)
                {
                    newTable.Relationships = new Dictionary<string, MetaDataDef.RelationshipMetaData>();
                }
                string relName = AuditHistoryTableMetadata.GetAuditTableName(newTable.TableName) + "#.";
                if (!newTable.Relationships.ContainsKey(relName))
                {
                    // The relationship definition is generated from the table by
                    // AuditHistoryMetadata.
                    MetaDataDef.RelationshipMetaData auditRelationship = AuditHistoryMetadata.GenRelationshipMetaData(newTable, null, true);
                    newTable.Relationships.Add(AuditHistoryTableMetadata.GetAuditTableName(newTable.TableName) + "#.", auditRelationship);
                }
            }
            // Turning auditing off removes the same key; when auditing stays on or stays off
            // nothing changes here.
            if (!auditedObject && wasAuditedObject)
            {
                if (newTable.Relationships != null && newTable.Relationships.Any())
                {
                    newTable.Relationships.Remove(AuditHistoryTableMetadata.GetAuditTableName(newTable.TableName) + "#.");
                }
            }
        }

        /// <summary>
        /// Adds each listed contract's audited entries to the table's list without duplicates,
        /// creating the list if needed; contracts are read with the session context only.
        /// </summary>
        private void PreAddAuditedFieldsAndRelationships(MetaDataDef.TableMetaData newTable, IEnumerable<string> compositeContracts)
        {
            if (newTable.AuditedFieldsAndRelationships == null)
                newTable.AuditedFieldsAndRelationships = new List<string>();
            foreach (var cc in compositeContracts)
            {
                var ccMeta = Meta.Readonly.Get<MetaDataDef.TableMetaData>(cc, _context);

                // The contract's audited list is iterated directly, so it has to be present on
                // every contract passed in.
                foreach (var afr in ccMeta.AuditedFieldsAndRelationships)
                {
                    if (!newTable.AuditedFieldsAndRelationships.Contains(afr))
                    {
                        newTable.AuditedFieldsAndRelationships.Add(afr);
                    }
                }
            }
        }

        /// <summary>
        /// Removes from the table's list every entry audited by any of the given contracts,
        /// including a same-named entry the table audits on its own.
        /// </summary>
        private void PreRemoveAuditedFieldsAndRelationships(MetaDataDef.TableMetaData newTable, IEnumerable<string> compositeContracts)
        {
            foreach (var cc in compositeContracts)
            {
                var contractMeta = Meta.Readonly.Get<MetaDataDef.TableMetaData>(cc, _context);
                newTable.AuditedFieldsAndRelationships.RemoveAll(f => contractMeta.AuditedFieldsAndRelationships.Contains(f));
            }
        }
        
        /// <summary>
        /// Save the business object definition and delete the forms, grids and layouts that are no longer valid.
        /// This should be after the changes to database schema are done.
        /// e.g. Add Column, Remove Column and Update Schema (i.e. data types)
        /// Note that this also includes the updating of the BO associated with the other touch points relating to this BO's change e.g. SaveAs New Fields, Grids
        /// </summary>
        /// <param name="mainBoChange"></param>
        private void SaveBusinessObjectDefinition(BoChange mainBoChange)
        {
            ((ISessionContextEx)_context).SetAdditionalData(ChangeLogger.ToPublish, true, true);

            // The publish flag set in session additional data just above brackets the deletions
            // and the main header write; the default rule, audit grid and related object writes
            // run after it is reset. Grids, forms and layouts invalidated by the change are
            // deleted before the header is written.
            foreach (var gridRef in mainBoChange.GridsToDelete)
            {
                Meta.Writable.Delete<MetaDataDef.GridMetaData>(gridRef, _context, _connection);
            }
            foreach (var formRef in mainBoChange.FormsToDelete)
            {
                Meta.Writable.Delete<MetaDataDef.FormMetaData>(formRef, _context, _connection);
            }
            foreach (var layoutRef in mainBoChange.LayoutsToDelete)
            {
                Meta.Writable.Delete<MetaDataDef.LayoutMetaData>(layoutRef, _context, _connection);
            }

            // update bo header
            if (mainBoChange.IsDeletingBusinessObject)
            {
                // A deleted object loses its table definition, its permission record and other
                // related metadata.
                Meta.Writable.Delete<MetaDataDef.TableMetaData>(mainBoChange.NewTable.TableRef, _context, _connection);
                Meta.Writable.Delete<MetaDataDef.PermissionMetaData>(mainBoChange.NewTable.TableRef, _context, _connection);
                DeleteRelatedMetadata(mainBoChange.NewTable.TableRef, _context, _connection);
            }
            else
            {
                if (mainBoChange.IsNewBusinessObject)
                {
                    // A new object is inserted with a permission record at Super_Administrator
                    // level for a super admin session and Administrator otherwise.
                    Meta.Writable.Insert<MetaDataDef.TableMetaData>(mainBoChange.NewTable, _context, _connection);

                    var perk = _context.SessionPerks() == SessionPerks.SuperAdmin
                                           ? Permissions.Super_Administrator
                                           : Permissions.Administrator;
                    Meta.Writable.Insert(new MetaDataDef.PermissionMetaData(mainBoChange.NewTable.TableRef, perk), _context, _connection);
                }
                else
                {
                    // An existing object's definition is overwritten with the new one.
                    Meta.Writable.Update<MetaDataDef.TableMetaData>(mainBoChange.NewTable, _context, _connection);
                }
            }

            ((ISessionContextEx)_context).SetAdditionalData(ChangeLogger.ToPublish, false, true);

            // The default rule and audit grid are inserted only when they are both requested and
            // generated.
            if (mainBoChange.ToAddDefaultRule && mainBoChange.NewDefaultRule != null)
            {
                Meta.Writable.Insert(mainBoChange.NewDefaultRule, _context, _connection);
            }
            if (mainBoChange.ToAddAuditGrid && mainBoChange.NewAuditGrid != null)
            {
                Meta.Writable.Insert(mainBoChange.NewAuditGrid, _context, _connection);
            }

            // update related bo's header
            foreach (BoChange boChange in mainBoChange.RelatedBoChanges.Values)
            {
                // Related changes flagged to defer their composite view change are skipped
                // entirely here, and their full text index is not rebuilt either.
                if(!boChange.ToDeferCompositeViewChange)
                {
                    // Each related object goes through the same delete, insert-or-update and audit
                    // grid steps as the main one, minus the default rule.
                    foreach (var gridRef in boChange.GridsToDelete)
                    {
                        Meta.Writable.Delete<MetaDataDef.GridMetaData>(gridRef, _context, _connection);
                    }
                    foreach (var formRef in boChange.FormsToDelete)
                    {
                        Meta.Writable.Delete<MetaDataDef.FormMetaData>(formRef, _context, _connection);
                    }
                    foreach (var layoutRef in boChange.LayoutsToDelete)
                    {
                        Meta.Writable.Delete<MetaDataDef.LayoutMetaData>(layoutRef, _context, _connection);
                    }

                    // update bo header
                    if (boChange.IsDeletingBusinessObject)
                    {
                        Meta.Writable.Delete<MetaDataDef.TableMetaData>(boChange.NewTable.TableRef, _context, _connection);
                        Meta.Writable.Delete<MetaDataDef.PermissionMetaData>(boChange.NewTable.TableRef, _context, _connection);
                        DeleteRelatedMetadata(boChange.NewTable.TableRef, _context, _connection);
                    }
                    else
                    {
                        if (boChange.IsNewBusinessObject)
                        {
                            Meta.Writable.Insert<MetaDataDef.TableMetaData>(boChange.NewTable, _context, _connection);

                            var perk = _context.SessionPerks() == SessionPerks.SuperAdmin
                                                   ? Permissions.Super_Administrator
                                                   : Permissions.Administrator;
                            Meta.Writable.Insert(new MetaDataDef.PermissionMetaData(boChange.NewTable.TableRef, perk), _context, _connection);
                        }
                        else
                        {
                            Meta.Writable.Update<MetaDataDef.TableMetaData>(boChange.NewTable, _context, _connection);
                        }
                    }

                    if (boChange.ToAddAuditGrid && boChange.NewAuditGrid != null)
                    {
                        Meta.Writable.Insert(boChange.NewAuditGrid, _context, _connection);
                    }
                }
            }
            // Contract mapping is updated last from the main change's added and removed contracts.
            DataLayer.CompositeObjects.CompositeContractController.UpdateContractMappingModel(_context, _connection, mainBoChange.NewTable, mainBoChange.ContractsToAdd, mainBoChange.ContractsToDelete);
        }

        /// <summary>
        /// Runs before the transaction. For an admin UI update that has a full text index defined,
        /// it flags the index for recreation afterwards when the database object has none. It then
        /// drops the existing full text index of the main and related objects flagged for dropping.
        /// </summary>
        private void DropFtsIndexFromDbBeforeTransaction(BoChange mainBoChange, bool isAdminUi)
        {
            // New objects and non-admin sources skip the missing-index check.
            if (isAdminUi && !mainBoChange.IsNewBusinessObject)
            {
                if (mainBoChange.NewTable?.FullTextSearchIndex != null)
                {
                    // For a composite view whose type is unchanged the view schema is checked,
                    // read from the database when BoChange did not load it.
                    if ((mainBoChange.ObjectTypeChangeType == ObjectTypeChangeType.None) && (mainBoChange.NewTable.ObjectType == ObjectType.CompositeView))
                    {
                        var viewSchema = mainBoChange.CurrentViewSchema;
                        if (viewSchema == null)
                        {
                            viewSchema = DataLayer.SchemaQuery.GetTableSchema(_connection, mainBoChange.NewTable.TableName);
                        }
                        if (viewSchema != null && viewSchema.fullTextIndex == null)
                        {
                            mainBoChange.ToCreateFtsIndexAfterTransaction = true;
                        }
                    }
                    else
                    {
                        // For anything else the table schema captured by BoChange is checked.
                        if ((mainBoChange.CurrentSchema != null) && (mainBoChange.CurrentSchema.fullTextIndex == null))
                        {
                            mainBoChange.ToCreateFtsIndexAfterTransaction = true;
                        }
                    }

                }
            }

            if (mainBoChange.ToDropFtsIndexBeforeTransaction)
            {
                // Drops when the table schema shows a full text index, or for an unchanged
                // composite view, where the table schema is not checked.
                if (mainBoChange.CurrentSchema.fullTextIndex != null || (mainBoChange.ObjectTypeChangeType == ObjectTypeChangeType.None && mainBoChange.NewTable != null && mainBoChange.NewTable.ObjectType == ObjectType.CompositeView))
                {
                    // A new group member's index is dropped by the new table name; in every other
                    // case the old table name is used.
                    if (mainBoChange.IsNewBusinessObject && mainBoChange.NewTable.ObjectType == ObjectType.GroupMemberTable)
                    {
                        DataLayer.DDL.DropFullTextSearchIndex(_connection, mainBoChange.NewTable.TableName);
                    }
                    else
                    {
                        DataLayer.DDL.DropFullTextSearchIndex(_connection, mainBoChange.OldTable.TableName);
                    }
                }
            }

            foreach (BoChange boChange in mainBoChange.RelatedBoChanges.Values)
            {
                // A related object's index is dropped only when flagged and an index shows in its
                // table or view schema.
                if (boChange.ToDropFtsIndexBeforeTransaction && ( boChange.CurrentSchema.fullTextIndex != null || ( boChange.CurrentViewSchema?.fullTextIndex!=null)))
                {
                    DataLayer.DDL.DropFullTextSearchIndex(_connection, boChange.OldTable.TableName);
                }
            }
        }

        /// <summary>
        /// Rebuilds full text indexes for the main change and for each non-deferred related change
        /// flagged for recreation, from new definitions after success and from old ones after
        /// failure.
        /// </summary>
        private void CreateFtsIndexesInDbAfterTransaction(BoChange mainBoChange, bool txSuceeded, DataLayer.DbMaintenance.DBMaintain.SyncResult result)
        {
            if (mainBoChange.ToCreateFtsIndexAfterTransaction)
            {
                CreateOneFtsIndexInDb(mainBoChange, txSuceeded, result);
            }

            foreach (BoChange boChange in mainBoChange.RelatedBoChanges.Values)
            {
                if (boChange.ToCreateFtsIndexAfterTransaction && !boChange.ToDeferCompositeViewChange)
                {
                    CreateOneFtsIndexInDb(boChange, txSuceeded, result);
                }
            }
        }

        private void CreateOneFtsIndexInDb(BoChange boChange, bool txSuceeded, DataLayer.DbMaintenance.DBMaintain.SyncResult result)
        {
            // Defaults to every field of the new definition.
            var fields = boChange.NewTable.Fields;
            // Group tables pass only the group's full text fields, not their whole field list.
            if (boChange.NewTable.ObjectType == ObjectType.GroupMemberTable || boChange.NewTable.ObjectType == ObjectType.GroupBaseTable)
            {
                // keep the non fts fields out of the fts index. we only need the fts fields in fts index
                fields = boChange.NewFtsFieldsInGroup;
            }

            try
            {
                if (txSuceeded)
                {
                    // A deleted object has nothing to index, unless it is a group member, whose
                    // group table remains.
                    if (boChange.IsDeletingBusinessObject && !boChange.IsDeletingGroupMember)
                        return;

                    // After a commit the index is rebuilt from the new definition.
                    DataLayer.DDL.RecreateFullTextSearchIndex(_connection, _context, boChange.NewTable, fields);
                }
                else
                {
                    // After a failed transaction a new object needs nothing restored, except a new
                    // group member, whose group index is rebuilt from the old group full text
                    // fields.
                    if (boChange.IsNewBusinessObject)
                    {
                        if (boChange.NewTable.ObjectType == ObjectType.GroupMemberTable)
                        {
                            // An error happened during tx. recreate old index
                            DataLayer.DDL.RecreateFullTextSearchIndex(_connection, _context, boChange.NewTable, boChange.OldFtsFieldsInGroup);
                        }                   
                    }
                    else
                    {
                        // An existing object's index is rebuilt from the old definition, using the
                        // old group full text fields for group tables.
                        var fieldsLatest = boChange.OldTable.Fields;
                        if (boChange.NewTable.ObjectType == ObjectType.GroupMemberTable || boChange.NewTable.ObjectType == ObjectType.GroupBaseTable)
                        {
                            // keep the non fts fields out of the fts index. we only need the fts fields in fts index
                            fieldsLatest = boChange.OldFtsFieldsInGroup;
                        }

                        DataLayer.DDL.RecreateFullTextSearchIndex(_connection, _context, boChange.OldTable, fieldsLatest);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures here become errors in result but are not rethrown; the message says re-
                // when restoring after a failed transaction.
                result.AddError(S._S("Unable to {0} create the full text search index for {1} due to: {2}.  You may manually touch the BO to fix it on Configuration Console.",
                                    txSuceeded ? "" : "re-", boChange.NewTable.TableRef, e.Message), e);
            }
        }

        /// <summary>
        /// Picks the DDL strategy: object type conversions first, then composite views and
        /// contracts, otherwise the general path; afterwards every related change goes through the
        /// general path. Runs inside the transaction.
        /// </summary>
        private void ApplySchemaChangeToDb(BoChange mainBoChange)
        {
            // A simple table turning into a composite view keeps its data by renaming the table.
            if (mainBoChange.ObjectTypeChangeType == ObjectTypeChangeType.SimpleToCompositeView)
            {
                ApplySchemaChangeInDb_SimpleToCompositeView(mainBoChange);
            }
            else if (mainBoChange.ObjectTypeChangeType == ObjectTypeChangeType.CompositeViewToSimple)
            {
                // A composite view turning into a simple table renames its base table back.
                ApplySchemaChangeInDb_CompositeViewToSimple(mainBoChange);
            }
            else if (mainBoChange.NewTable.ObjectType == ObjectType.CompositeView)
            {
                // we may consider this scenerio regardless of object type change.
                // if object type changes it will not have changes in additional to composite views recalc;
                // if its unchanged but table schema changed the additional contract fields are not covered without this.
                ApplySchemaChangeInDb_CompositeView(mainBoChange);
            }
            else if (mainBoChange.NewTable.ObjectType == ObjectType.Contract)
            {
                // Contracts may also force implementing views to be dropped and rebuilt.
                ApplySchemaChangeInDb_CompositeContract(mainBoChange);
            }
            else
            {
                // Simple tables, group tables and other object types.
                ApplySchemaChangeInDb_General(mainBoChange);
            }

            // when adding new memebers, old member table as GroupBaseTable schema may need to be changed too.
            // so do schema change for all these related changes as well.
            foreach (string boRef in mainBoChange.RelatedBoChanges.Keys)
            {
                // Composite views among related changes return early from the general path, so
                // only their own handlers rebuild them.
                BoChange relatedBoChange = mainBoChange.RelatedBoChanges[boRef];
                ApplySchemaChangeInDb_General(relatedBoChange);
            }
        }

        /// <summary>
        /// General DDL for one change: drop the table of a deleted object unless it is a group
        /// member, create the table for a new object that is not a group member, otherwise drop
        /// changed indexes and apply column changes; indexes are then added. Composite views are
        /// skipped.
        /// </summary>
        private void ApplySchemaChangeInDb_General(BoChange boChange)
        {
            // A deleted group member does not drop a table; it goes on to the index and column
            // steps.
            if (boChange.IsDeletingBusinessObject && !boChange.IsDeletingGroupMember)
            {
                ApplySchemaChangeInDb_DropTable(boChange);
                return;
            }

            // composite view is handled seperately
            if (boChange.NewTable.ObjectType == ObjectType.CompositeView)
            {
                // Composite views are handled by their own DDL path.
                return;
            }

            // New group members get no table of their own; their columns go through the column
            // step.
            if (boChange.IsNewBusinessObject && boChange.NewTable.ObjectType != ObjectType.GroupMemberTable)
            {
                CreateNewTableInDb(boChange);
            }
            else
            {
                // Indexes are dropped before columns change, so no index still refers to a column
                // being dropped or altered.
                DropIndexesInDb(boChange);
                ApplyColumnChangesInDb(boChange);
            }

            // Runs for new and changed objects alike.
            AddIndexesToDb(boChange);
        }

        /// <summary>
        /// Drops by the old table name, since the change is a deletion.
        /// </summary>
        private void ApplySchemaChangeInDb_DropTable(BoChange boChange)
        {
            string tableName = boChange.OldTable.TableName;
            DataLayer.DDL.DropTable(_connection, tableName);
        }

        /// <summary>
        /// Applies the column diffs to the table, or to the composite base table for a view, in the
        /// order drop, add, alter. Updated fields that are non-stored in both versions get their
        /// columns dropped instead.
        /// </summary>
        private void ApplyColumnChangesInDb(BoChange boChange)
        {
            string tableName = boChange.NewTable.TableName;
            if(boChange.NewTable.ObjectType == ObjectType.CompositeView)
            {
                tableName = boChange.NewTable.CompositeBase;
            }

            // FieldsToDelete holds names; the drop checks the current schema so absent columns are
            // skipped.
            foreach (var field in boChange.FieldsToDelete)
            {
                DropColumnsInDbForField(tableName, field, boChange.AffectedLanguagePacks, boChange.LocalizedFieldsToDelete, boChange.CurrentSchema);
            }

            // New fields take their definition from NewTable; TableHasRecords decides whether a
            // not-null column needs a backfill.
            foreach (var field in boChange.FieldsToAdd)
            {
                AddColumnsToDbForField(tableName, boChange.NewTable.Fields[field], boChange.AffectedLanguagePacks, boChange.LocalizedFieldsToAdd, boChange.TableHasRecords);
            }

            foreach (var field in boChange.FieldsToUpdate)
            {
                // Example: a calculated field that stays non-stored has any leftover column
                // dropped rather than altered.
                if (!boChange.NewTable.Fields[field].Stored
                    && !boChange.OldTable.Fields[field].Stored)
                {
                    DropColumnsInDbForField(tableName, field, boChange.AffectedLanguagePacks, boChange.LocalizedFieldsToDelete, boChange.CurrentSchema);
                    continue;
                }
                // Old and new definitions are both passed so the conversion kind can be chosen
                // from the type pair.
                AlterColumnsInDbForField(tableName, boChange.OldTable.Fields[field], boChange.NewTable.Fields[field], boChange.AffectedLanguagePacks, boChange.LocalizedFieldsToDelete, boChange.LocalizedFieldsToAdd, boChange.CurrentSchema, boChange.TableHasRecords);
            }
        }

        /// <summary>
        /// Drops indexes of the old table listed as removed or changed, plus extras found by index
        /// sync; changed ones are recreated by AddIndexesToDb.
        /// </summary>
        private void DropIndexesInDb(BoChange boChange)
        {
            if (boChange.OldTable == null)
                return; // some scenerio a report is chnaged to a view or viceversa that indexes will not be applied to database

            // drop all index as new metadata could potentially change all index names. (removing a field etc)
            foreach (string indexKey in boChange.AdditionalIndexesToDeleteFromIndexSync)
            {
                DataLayer.DDL.DropIndex(_connection, boChange.OldTable.TableName, indexKey);
            }

            foreach (string indexKey in boChange.IndexesToDelete)
            {
                DataLayer.DDL.DropIndex(_connection, boChange.OldTable.TableName, indexKey);
            }
            foreach (string indexKey in boChange.IndexesToUpdate)
            {
                DataLayer.DDL.DropIndex(_connection, boChange.OldTable.TableName, indexKey);
            }
        }

        /// <summary>
        /// Creates added and changed indexes. For composite views the CL_ clustered index goes on
        /// the view and the PK_ primary key on the composite base table; any index already present
        /// in the schema is dropped first so it is recreated from the metadata.
        /// </summary>
        private void AddIndexesToDb(BoChange boChange)
        {
            bool isCompositeView = boChange.NewTable.ObjectType == ObjectType.CompositeView;
            string compositeViewtableName = boChange.NewTable.TableName;
            string compositeViewClusteredIndexKey = GetClusteredIndexName(boChange.NewTable);
            string compositeViewPrimaryKeyKey = GetPrimaryKeyName(boChange.NewTable);
            // Views check the view schema, other objects the table schema.
            var sysTableIndices = isCompositeView ? boChange.CurrentViewSchema : boChange.CurrentSchema;

            if (isCompositeView)
            {
                if (boChange.ToDropCompositeView)
                {
                    // After the view was dropped its clustered index is created again even if
                    // unchanged.
                    DataLayer.DbMaintenance.DBMaintainOperations.CreateIndex(compositeViewtableName, boChange.NewTable.Indexes[compositeViewClusteredIndexKey], _connection);
                }
                else if (boChange.IndexesToAdd.Contains(compositeViewClusteredIndexKey))
                {
                    // Otherwise it is created only when newly added and missing from the view
                    // schema.
                    if (sysTableIndices?.indexes==null || !sysTableIndices.indexes.ContainsKey(compositeViewClusteredIndexKey))
                    {
                        DataLayer.DbMaintenance.DBMaintainOperations.CreateIndex(compositeViewtableName, boChange.NewTable.Indexes[compositeViewClusteredIndexKey], _connection);
                    }
                }

                // A view's primary key lives on the composite base table and is added only when
                // the schema does not show it.
                if (boChange.IndexesToAdd.Contains(compositeViewPrimaryKeyKey))
                {
                    // Fix Primary Key after the data type change
                    if (boChange.CurrentSchema == null || (boChange.CurrentSchema != null && boChange.CurrentSchema.GetIndex(compositeViewPrimaryKeyKey) == null))
                    {
                        // An existing copy found in the schema index list is dropped before the
                        // key is added again.
                        if (boChange.CurrentSchema?.indexes != null && boChange.CurrentSchema.indexes.ContainsKey(compositeViewPrimaryKeyKey))
                            DataLayer.DDL.DropIndex(_connection, boChange.NewTable.CompositeBase, compositeViewPrimaryKeyKey);

                        AddPrimaryKeyToDb(boChange.NewTable.Indexes[compositeViewPrimaryKeyKey], boChange.NewTable.CompositeBase);
                    }
                }
            }
            foreach (string indexKey in boChange.IndexesToAdd)
            {
                // The view's clustered index was handled above.
                if (isCompositeView && indexKey == compositeViewClusteredIndexKey)
                {
                    continue;
                }

                MetaDataDef.IndexMetaData idxMetadata = boChange.NewTable.Indexes[indexKey];
                // Primary keys are created here only when the object type is unchanged; after a
                // type conversion this loop adds no primary key.
                if (idxMetadata.IsPrimaryKey)
                {
                    if (boChange.ObjectTypeChangeType == ObjectTypeChangeType.None)
                    {
                        // Fix Primary Key after the data type change
                        if (sysTableIndices?.indexes != null && sysTableIndices.indexes.ContainsKey(indexKey))
                            DataLayer.DDL.DropIndex(_connection, boChange.NewTable.TableName, indexKey);

                        AddPrimaryKeyToDb(idxMetadata, boChange.NewTable.TableName);
                    }
                }
                else
                {
                    // Other indexes are dropped if present and then created; all go on
                    // NewTable.TableName, which for a view is the view itself.
                    if (sysTableIndices?.indexes != null)
                    {
                        if (sysTableIndices.indexes.ContainsKey(indexKey))
                        {
                            DataLayer.DDL.DropIndex(_connection, compositeViewtableName, indexKey);
                        }
                    }

                    DataLayer.DbMaintenance.DBMaintainOperations.CreateIndex(compositeViewtableName, idxMetadata, _connection);
                }
            }

            // Changed indexes were dropped under the old table name by DropIndexesInDb; any copy
            // still in the schema is dropped before the new definition is created.
            foreach (string indexKey in boChange.IndexesToUpdate)
            {
                if (sysTableIndices?.indexes!=null)
                {
                    if (sysTableIndices.indexes.ContainsKey(indexKey))
                    {
                        DataLayer.DDL.DropIndex(_connection, compositeViewtableName, indexKey);
                    }
                }
                DataLayer.DbMaintenance.DBMaintainOperations.CreateIndex(compositeViewtableName, boChange.NewTable.Indexes[indexKey], _connection);
            }
        }

        /// <summary>
        /// Example: table Incident gives CL_Incident.
        /// </summary>
        private static string GetClusteredIndexName(MetaDataDef.TableMetaData table)
        {
            return "CL_" + table.TableName;
        }

        /// <summary>
        /// Example: table Incident gives PK_Incident, the same key PreparePrimaryKey uses.
        /// </summary>
        private static string GetPrimaryKeyName(MetaDataDef.TableMetaData table)
        {
            return "PK_" + table.TableName;
        }

        /// <summary>
        /// Adds a primary key constraint built from the index name, clustered flag and field refs
        /// in their listed order.
        /// </summary>
        private void AddPrimaryKeyToDb(MetaDataDef.IndexMetaData idxMetadata, string tableName)
        {
            // Fix Primary Key after the data type change
            DataLayer.ColumnConstraint primaryKey = new DataLayer.ColumnConstraint
            {
                name = idxMetadata.IndexName,
                clustered = idxMetadata.IsClustered,
                columns = new List<string>(from n in idxMetadata.Fields select n.FieldRef)
            };
            DataLayer.DDL.AddPrimaryKeyConstraint(_connection, tableName, primaryKey);
        }

        /// <summary>
        /// DDL for a composite view: drop view and base table on delete; for a new view create the
        /// base table, then the view and its three INSTEAD OF triggers; for an existing view drop
        /// it first when flagged, apply column changes and recreate it. Indexes are then dropped,
        /// unless the view was dropped, and added.
        /// </summary>
        private void ApplySchemaChangeInDb_CompositeView(BoChange mainBoChange)
        {
            if (mainBoChange.IsDeletingBusinessObject)
            {
                ApplySchemaChangeInDb_DropViewAndTable(mainBoChange);
                return;
            }

            // The view carries the object's table name; its data lives in the composite base
            // table.
            string viewName = mainBoChange.NewTable.TableName;
            if (mainBoChange.IsNewBusinessObject)
            {
                // CreateNewTableInDb creates the base table under its database table name.
                CreateNewTableInDb(mainBoChange);
            }

            bool toDeleteExistingCompositeView = false;
            if (mainBoChange.ToDropCompositeView)
            {
                DataLayer.CompositeObjects.CompositeContractController.DropCompositeView(_connection, viewName);
                toDeleteExistingCompositeView = true;
            }

            // Column changes go to the composite base table.
            if (!mainBoChange.IsNewBusinessObject)
            {
                ApplyColumnChangesInDb(mainBoChange);
            }

            // The view and triggers are built when the view is new or was dropped above; otherwise
            // the existing view stays.
            if (mainBoChange.IsNewBusinessObject || (mainBoChange.ToDropCompositeView && toDeleteExistingCompositeView))
            {
                    // Supported language packs are passed so the view and triggers cover the
                    // localized columns.
                    var supportedLanguages = DataLayer.Localization.LocalizationUtils.GetSupportedLanguagePacks(false, _context, _connection);
                    DataLayer.CompositeObjects.CompositeContractController.CreateCompositeView(_context, _connection, mainBoChange.NewTable, supportedLanguages);

                    // Trigger names are the view name plus a suffix, e.g.
                    // Incident_InsteadOf_Insert.
                    var insertTriggerName = viewName + "_InsteadOf_Insert";
                    var updateTriggerName = viewName + "_InsteadOf_Update";
                    var deleteTriggerName = viewName + "_InsteadOf_Delete";

                    DataLayer.DDL.CreateInsteadOfInsertTrigger(insertTriggerName, mainBoChange.NewTable, _context, _connection, supportedLanguages);
                    DataLayer.DDL.CreateInsteadOfUpdateTrigger(updateTriggerName, mainBoChange.NewTable, _context, _connection, supportedLanguages);
                    DataLayer.DDL.CreateInsteadOfDeleteTrigger(deleteTriggerName, mainBoChange.NewTable, _context, _connection, supportedLanguages);
            }

            // A dropped view has lost its indexes already, so only additions are needed.
            if (!toDeleteExistingCompositeView)
            {
                DropIndexesInDb(mainBoChange);
            }
            AddIndexesToDb(mainBoChange);
        }
        /// <summary>
        /// Deletes a composite view: view first, then its base table under the database table name
        /// of the old definition.
        /// </summary>
        private void ApplySchemaChangeInDb_DropViewAndTable(BoChange mainBoChange)
        {
            string viewName = mainBoChange.NewTable.TableName;
            DataLayer.CompositeObjects.CompositeContractController.DropCompositeView(_connection, viewName);
            string tableName = DataLayer.MetadataUtils.GetDatabaseTableName(mainBoChange.OldTable);
            DataLayer.DDL.DropTable(_connection, tableName);
        }

        /// <summary>
        /// DDL for a contract: drop or create its table, drop implementing composite views flagged
        /// by related changes, apply index and column changes, then rebuild those views with
        /// triggers and indexes. Deferred views are dropped but not rebuilt here.
        /// </summary>
        private void ApplySchemaChangeInDb_CompositeContract(BoChange mainBoChange)
        {
            if (mainBoChange.IsDeletingBusinessObject)
            {
                ApplySchemaChangeInDb_DropTable(mainBoChange);
                return;
            }

            if (mainBoChange.IsNewBusinessObject)
            {
                CreateNewTableInDb(mainBoChange);
            }

            // if any of the related BoChanges has added a column(s), it means composite view(s) in
            // DB has become outdated. ALTER TABLE table ADD column will revalidates downstream
            // views to be out of date. so the views need to be dropped before such change.
            bool toDeleteExistingCompositeView = false;
            // Views must be dropped before the contract table's columns change, so they are
            // collected from the related changes first.
            foreach (string boRef in mainBoChange.RelatedBoChanges.Keys)
            {
                BoChange relatedBoChange = mainBoChange.RelatedBoChanges[boRef];
                if (relatedBoChange.ToDropCompositeView)
                {
                    var viewName = relatedBoChange.NewTable.TableName;
                    DataLayer.CompositeObjects.CompositeContractController.DropCompositeView(_connection, viewName);
                    toDeleteExistingCompositeView = true;
                }
            }

            // Same index and column order as the general path: drop indexes, change columns, add
            // indexes.
            DropIndexesInDb(mainBoChange);
            ApplyColumnChangesInDb(mainBoChange);
            AddIndexesToDb(mainBoChange);

            // recreate composite views where a new field is added to down-stream tables
            if (toDeleteExistingCompositeView)
            {
                var supportedLanguages = DataLayer.Localization.LocalizationUtils.GetSupportedLanguagePacks(false, _context, _connection);
                foreach (string boRef in mainBoChange.RelatedBoChanges.Keys)
                {
                    BoChange relatedBoChange = mainBoChange.RelatedBoChanges[boRef];
                    // Only views that were dropped and are not deferred are rebuilt.
                    if (relatedBoChange.ToDropCompositeView && !relatedBoChange.ToDeferCompositeViewChange)
                    {
                        var viewName = relatedBoChange.NewTable.TableName;
                        DataLayer.CompositeObjects.CompositeContractController.CreateCompositeView(_context, _connection, relatedBoChange.NewTable, supportedLanguages);

                        var insertTriggerName = viewName + "_InsteadOf_Insert";
                        var updateTriggerName = viewName + "_InsteadOf_Update";
                        var deleteTriggerName = viewName + "_InsteadOf_Delete";

                        DataLayer.DDL.CreateInsteadOfInsertTrigger(insertTriggerName, relatedBoChange.NewTable, _context, _connection, supportedLanguages);
                        DataLayer.DDL.CreateInsteadOfUpdateTrigger(updateTriggerName, relatedBoChange.NewTable, _context, _connection, supportedLanguages);
                        DataLayer.DDL.CreateInsteadOfDeleteTrigger(deleteTriggerName, relatedBoChange.NewTable, _context, _connection, supportedLanguages);
                        // Indexes are added again because dropping the view removed them.
                        AddIndexesToDb(relatedBoChange);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a simple table into a composite view: old indexes are dropped, the table is
        /// renamed to the composite base name, its columns are updated, and the view with triggers
        /// and indexes is created over it, so existing rows stay.
        /// </summary>
        private void ApplySchemaChangeInDb_SimpleToCompositeView(BoChange mainBoChange)
        {
            // Indexes are dropped under the old table name before the rename.
            DropIndexesInDb(mainBoChange);
            string tableName = mainBoChange.OldTable.TableName;
            DataLayer.DDL.RenameTable(_connection, tableName, mainBoChange.NewTable.CompositeBase);
            // Column changes now apply to the renamed base table.
            ApplyColumnChangesInDb(mainBoChange);

            // Create the new View
            string viewName = mainBoChange.NewTable.TableName;
            var supportedLanguages = DataLayer.Localization.LocalizationUtils.GetSupportedLanguagePacks(false, _context, _connection);
            DataLayer.CompositeObjects.CompositeContractController.CreateCompositeView(_context, _connection, mainBoChange.NewTable, supportedLanguages);

            var insertTriggerName = viewName + "_InsteadOf_Insert";
            var updateTriggerName = viewName + "_InsteadOf_Update";
            var deleteTriggerName = viewName + "_InsteadOf_Delete";

            DataLayer.DDL.CreateInsteadOfInsertTrigger(insertTriggerName, mainBoChange.NewTable, _context, _connection, supportedLanguages);
            DataLayer.DDL.CreateInsteadOfUpdateTrigger(updateTriggerName, mainBoChange.NewTable, _context, _connection, supportedLanguages);
            DataLayer.DDL.CreateInsteadOfDeleteTrigger(deleteTriggerName, mainBoChange.NewTable, _context, _connection, supportedLanguages);

            AddIndexesToDb(mainBoChange);
        }

        /// <summary>
        /// Reverse conversion: indexes dropped, view dropped, base table renamed back to the
        /// object's table name, then columns and indexes applied.
        /// </summary>
        private void ApplySchemaChangeInDb_CompositeViewToSimple(BoChange mainBoChange)
        {
            DropIndexesInDb(mainBoChange);
            DataLayer.CompositeObjects.CompositeContractController.DropCompositeView(_connection, mainBoChange.OldTable.TableName);
            DataLayer.DDL.RenameTable(_connection, mainBoChange.OldTable.CompositeBase, mainBoChange.NewTable.TableName);
            ApplyColumnChangesInDb(mainBoChange);
            AddIndexesToDb(mainBoChange);
        }

        /// <summary>
        /// Creates the database table for a new object or a type conversion, with a column per
        /// field plus one per affected language for localizable fields, then adds a primary key
        /// constraint only when metadata lists no PK_ index.
        /// </summary>
        private void CreateNewTableInDb(BoChange boChange)
        {
            MetaDataDef.TableMetaData newTable = boChange.NewTable;
            // The database table name comes from MetadataUtils, which for a view is its base
            // table.
            string tableName = DataLayer.MetadataUtils.GetDatabaseTableName(newTable);

            // Create the table with all the added fields
            List<DataLayer.DBColumn> columns = new List<DataLayer.DBColumn>();

            // Normally only FieldsToAdd; on a type conversion every stored field.
            HashSet<string> fieldsToAdd = boChange.FieldsToAdd;

            if(boChange.ObjectTypeChangeType != ObjectTypeChangeType.None)
            {
                // When the object type changes, create the table with all stored fields.
                fieldsToAdd = new HashSet<string>(boChange.NewTable.Fields.Values.Where(r=>r.Stored).Select(r=>r.FieldName));
            }

            foreach (var field in fieldsToAdd)
            {
                var newField = newTable.Fields[field];

                // Each field becomes one column in the CREATE TABLE.
                DataLayer.DBColumn column = DataLayer.DBDataTypeMetaData.FieldMetaDataToDBColumn(newField);
                columns.Add(column);

                if (newField.IsLocalizable)
                {
                    foreach (string lang in boChange.AffectedLanguagePacks)
                    {
                        // Localized copies are cloned from the base column and renamed per
                        // language.
                        DataLayer.DBColumn newLocalizedColumn = column.Clone() as DataLayer.DBColumn;
                        newLocalizedColumn.Name = DataLayer.Localization.LocalizationUtils.GetLocalizedColumnName(newField.FieldName, lang);
                        columns.Add(newLocalizedColumn);
                    }
                }
            }

            DataLayer.DDL.CreateTable(_connection, tableName, columns);
            // it is possible that the indexes copied from others are missing in the pack
            // hence the primary key is needed to enforce uniqueness to make table's data stable.
            if (newTable.PrimaryKeyFieldRef != null)
            {
                var indexName = GetPrimaryKeyName(newTable);
                // When Indexes is null no constraint is added here either.
                if (newTable.Indexes != null)
                {
                    // With PK_ listed in metadata the key is left to the index step; otherwise a
                    // constraint on the primary key field is added directly.
                    if (!newTable.Indexes.ContainsKey(indexName))
                    {
                        // adding pk exclusively
                        var primaryKey = new DataLayer.ColumnConstraint
                        {
                            name = indexName,
                            clustered = newTable.ClusteredPrimaryKey,
                            columns = new List<string> { newTable.PrimaryKeyFieldRef }
                        };
                        DataLayer.DDL.AddPrimaryKeyConstraint(_connection, tableName, primaryKey);
                    }
                }
                // else assume pack content includes primary key index
            }
        }

        /// <summary>
        /// Drops the column and, for fields whose localization is removed, each language column;
        /// every drop is skipped when the current schema lacks that column.
        /// </summary>
        private void DropColumnsInDbForField(string tableName, string columnName, List<string> languagePacks, HashSet<string> deletedLocalizedFields, DataLayer.SchemaTableInfo currSchema)
        {
            if (deletedLocalizedFields.Contains(columnName))
            {
                foreach (string lang in languagePacks)
                {
                    string newLocalizedColumnName = DataLayer.Localization.LocalizationUtils.GetLocalizedColumnName(columnName, lang);
                    if (currSchema.GetColumn(newLocalizedColumnName) != null)
                    {
                        DataLayer.DDL.DropColumn(_connection, tableName, newLocalizedColumnName);
                    }
                }
            }

            if (currSchema.GetColumn(columnName) != null)
            {
                DataLayer.DDL.DropColumn(_connection, tableName, columnName);
            }
        }

        /// <summary>
        /// Adds the column of a stored field and, when the field becomes localized, a column per
        /// language; non-stored fields get nothing.
        /// </summary>
        private void AddColumnsToDbForField(string tableName, MetaDataDef.FieldMetaData field, List<string> languagePacks, HashSet<string> newLocalizedFields, bool existinData)
        {
            if (!field.Stored)
                return;
            DataLayer.DBColumn column = DataLayer.DBDataTypeMetaData.FieldMetaDataToDBColumn(field);
            AddOneColumnToDb(tableName, column, field, existinData);
            if (newLocalizedFields.Contains(field.FieldName))
            {
                foreach (string lang in languagePacks)
                {
                    // The same column object is renamed and reused for each language.
                    column.Name = DataLayer.Localization.LocalizationUtils.GetLocalizedColumnName(field.FieldName, lang);
                    AddOneColumnToDb(tableName, column, field, existinData);
                }
            }
        }

        /// <summary>
        /// Adds one column. A not-null column on a table with rows is added as nullable, filled
        /// with a generated value, then altered to not null; otherwise it is added as defined.
        /// </summary>
        private void AddOneColumnToDb(string tableName, DataLayer.DBColumn column, MetaDataDef.FieldMetaData field, bool existingData)
        {
            string insertValue1 = null;
            string insertValue2 = null;

            if (!column.Nullable && existingData)
            {
                // Adding a not-null column without a default would fail on existing rows, so it
                // starts nullable.
                column.Nullable = true;
                DataLayer.DDL.AddColumn(_connection, tableName, column);
                // Only the first generated value is used to fill the new column.
                DataLayer.DbMaintenance.DBMaintainOperations.GenerateValues(field.DataType, field.Length, field.DataType, out insertValue1, out insertValue2);
                DataLayer.SimpleCommand updateCommand = new DataLayer.SimpleCommand(string.Format("update {0} set {1}={2}", tableName, column.Name, insertValue1));
                updateCommand.Connection = _connection;
                updateCommand.Timeout = DataLayer.DDL.GetQueryTimeout();
                updateCommand.Execute();

                // The column object is set back to not null, so the caller's object ends in its
                // original state.
                column.Nullable = false;
                DataLayer.DDL.AlterColumn(_connection, tableName, column);
            }
            else
            {
                DataLayer.DDL.AddColumn(_connection, tableName, column);
            }
        }

        /// <summary>
        /// Alters the column of a stored field: drops language columns no longer needed, adds new
        /// ones, picks the conversion kind from the type pair, backfills nulls when the field
        /// becomes not null, then alters in place or copies data through a temporary column. Any
        /// failure is rethrown wrapped with the field name.
        /// </summary>
        private void AlterColumnsInDbForField(
            string tableName,
            MetaDataDef.FieldMetaData oldField,
            MetaDataDef.FieldMetaData newField,
            List<string> languagePacks,
            HashSet<string> localizedFieldsToDelete,
            HashSet<string> localizedFieldsToAdd,
            DataLayer.SchemaTableInfo currSchema,
            bool existingData)
        {
            if (!newField.Stored)
                return;

            DataLayer.DBColumn column = DataLayer.DBDataTypeMetaData.FieldMetaDataToDBColumn(newField);

            // Language columns of a field losing localization are dropped when present.
            if (localizedFieldsToDelete.Contains(newField.FieldName))
            {
                foreach (string lang in languagePacks)
                {
                    var newLocalizedColumnName = DataLayer.Localization.LocalizationUtils.GetLocalizedColumnName(newField.FieldName, lang);
                    if (currSchema.GetColumn(newLocalizedColumnName) != null)
                    {
                        DataLayer.DDL.DropColumn(_connection, tableName, newLocalizedColumnName);
                    }
                }
            }

            string insertValue1 = null;
            string insertValue2 = null;

            // New language columns are always nullable.
            if (localizedFieldsToAdd.Contains(newField.FieldName))
            {
                DataLayer.DBColumn newLocalizedColumn = (DataLayer.DBColumn)column.Clone();
                newLocalizedColumn.Nullable = true;
                foreach (string lang in languagePacks)
                {
                    newLocalizedColumn.Name = DataLayer.Localization.LocalizationUtils.GetLocalizedColumnName(newField.FieldName, lang);
                    AddOneColumnToDb(tableName, newLocalizedColumn, newField, existingData);
                }
            }

            // Example: VarChar to Int is Explicit, while a pair not listed, such as Int to BigInt,
            // is Implicit.
            AlterColumnOperations alterColumnOps = GetAlterColumnOperations(oldField, newField);
            try
            {
                // last moment special handling
                // field.Length - we may be able to increase the field length always
                // more complex data type, even length is same, we may be able to create without losing data
                if (alterColumnOps == AlterColumnOperations.FomNtextNotSupported)
                {
                    // Text-like sources are refused only when the current column really is text or
                    // ntext; otherwise they take the in-place path below.
                    var oldColumn = currSchema.GetColumn(newField.FieldName);
                    if (oldColumn != null)
                    {
                        if (oldColumn.sqlType == "text" || oldColumn.sqlType == "ntext")
                        {
                            alterColumnOps = AlterColumnOperations.NotSupported;
                        }
                    }
                }

                // Unsupported conversions throw and are wrapped by the catch below.
                if (alterColumnOps == AlterColumnOperations.NotSupported)
                {
                    throw new Exception(S._S("Changing datatype is not supported"));
                }

                // stage 1: if the current field is nullable and new field not nullable, fill all null fields with defaults
                bool newFieldNullSwitch = false;
                // Nulls are filled with a value generated from the old type before the alteration
                // makes the column not null.
                if (oldField.Nullable & !newField.Nullable & existingData)
                {
                    newFieldNullSwitch = true;
                    DataLayer.DbMaintenance.DBMaintainOperations.GenerateValues(oldField.DataType, oldField.Length, oldField.DataType, out insertValue1, out insertValue2);
                    DataLayer.SimpleCommand updateCommand =
                        new DataLayer.SimpleCommand(string.Format("update {0} set {1}={2} where {3} is null", tableName, column.Name, insertValue1, column.Name));
                    // Same query timeout as the other DDL commands.
                    updateCommand.Connection = _connection;
                    updateCommand.Timeout = DataLayer.DDL.GetQueryTimeout();
                    updateCommand.Execute();
                }

                // stage 2: handle localization
                bool localizedOp = newField.IsLocalizable;
                // Example: Money to Numeric is DecimalToDecimal and alters in place; Date to Int
                // is Explicit and goes through a copy.
                switch (alterColumnOps)
                {
                    // Implicit, decimal-to-decimal and the remaining text cases alter the column
                    // in place, with language columns altered as nullable.
                    case AlterColumnOperations.Implicit:
                    case AlterColumnOperations.DecimalToDecimal:
                    case AlterColumnOperations.FomNtextNotSupported:
                        // metadata type already matches with the database type
                        // Alter column
                        column = DataLayer.DBDataTypeMetaData.FieldMetaDataToDBColumn(newField);
                        DataLayer.DDL.AlterColumn(_connection, tableName, column);
                        if (localizedOp)
                        {
                            DataLayer.DBColumn newLocalizedColumn = (DataLayer.DBColumn)column.Clone();
                            newLocalizedColumn.Nullable = true;
                            foreach (string lang in languagePacks)
                            {
                                newLocalizedColumn.Name = DataLayer.Localization.LocalizationUtils.GetLocalizedColumnName(newField.FieldName, lang);
                                DataLayer.DDL.AlterColumn(_connection, tableName, newLocalizedColumn);
                            }
                        }
                        break;

                    case AlterColumnOperations.Explicit:
                        // metadata data type is different from database data type, and data conversion can be done by SQL explicitly
                        if (!existingData)
                        {
                            // Without rows the column is dropped and re-added with the new type,
                            // with no data to copy.
                            DataLayer.DDL.DropColumn(_connection, tableName, newField.FieldName);
                            AddOneColumnToDb(tableName, column, newField, false);
                            if (localizedOp)
                            {
                                DataLayer.DBColumn newLocalizedColumn = (DataLayer.DBColumn)column.Clone();
                                newLocalizedColumn.Nullable = true;
                                foreach (string lang in languagePacks)
                                {
                                    newLocalizedColumn.Name = DataLayer.Localization.LocalizationUtils.GetLocalizedColumnName(newField.FieldName, lang);
                                    DataLayer.DDL.DropColumn(_connection, tableName, newLocalizedColumn.Name);
                                    AddOneColumnToDb(tableName, newLocalizedColumn, newField, false);
                                }
                            }
                        }
                        else
                        {
                            // Example: Amount is renamed xtAmount, a new Amount column is added,
                            // data is copied with CAST, and xtAmount is dropped.
                            string tempFieldName = "xt" + newField.FieldName;
                            DataLayer.DDL.RenameColumn(_connection, tableName, newField.FieldName, tempFieldName);
                            // A not-null column is added as nullable and made not null after the
                            // copy.
                            if (!column.Nullable)
                            {
                                // don't need to ensure loss of nullable attribute
                                newFieldNullSwitch = true;
                                column.Nullable = true;
                            }

                            AddOneColumnToDb(tableName, column, newField, false);

                            // Target SQL type used in the CAST.
                            string sqlTypeCastTo = column.GetSqlDataType();
                            DataLayer.SimpleCommand updateCommand =
                                new DataLayer.SimpleCommand(string.Format("update {0} set {1}=cast({2} as {3})", tableName, newField.FieldName, tempFieldName, sqlTypeCastTo));
                            updateCommand.Connection = _connection;
                            updateCommand.Timeout = DataLayer.DDL.GetQueryTimeout();
                            updateCommand.Execute();

                            // Restores not null after the copy, covering both the stage 1 backfill
                            // case and a not-null target.
                            if (newFieldNullSwitch)
                            {
                                column.Nullable = false;
                                DataLayer.DDL.AlterColumn(_connection, tableName, column);
                            }

                            DataLayer.DDL.DropColumn(_connection, tableName, tempFieldName);

                            if (localizedOp)
                            {
                                // create new localized fields from existing, and modies existing to nullalbe
                                // Alter column
                                DataLayer.DBColumn newLocalizedColumn = (DataLayer.DBColumn)column.Clone();
                                // Language columns are altered in place to the new type as
                                // nullable; their data is not copied through a temporary column.
                                newLocalizedColumn.Nullable = true;
                                foreach (string lang in languagePacks)
                                {
                                    newLocalizedColumn.Name = DataLayer.Localization.LocalizationUtils.GetLocalizedColumnName(newField.FieldName, lang);
                                    DataLayer.DDL.AlterColumn(_connection, tableName, newLocalizedColumn);
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Wraps any failure with the field name; the outer transaction handler turns it
                // into an error.
                throw new Exception(S._S("Unable to alter column {0} due to {1} ", newField.FieldName, e.Message), e);
            }
        }

        /// <summary>
        /// Splits two lists into items only in the old list (Item1) and only in the new list
        /// (Item2); duplicates collapse and null lists count as empty.
        /// </summary>
        public static Tuple<HashSet<string>, HashSet<string>> FindDeletedAndNewItems(IEnumerable<string> oldList, IEnumerable<string> newList)
        {
            HashSet<string> oldListInHash = new HashSet<string>();
            if(oldList != null)
            {
                oldListInHash = new HashSet<string>(oldList);
            }
            HashSet<string> newListInHash = new HashSet<string>();
            if(newList != null)
            {
                newListInHash = new HashSet<string>(newList);
            }

            // shortcut
            if(oldListInHash.Count==0 || newListInHash.Count==0)
            {
                // If either side is empty the other side is returned whole, e.g. old {} and new
                // {A} gives ({}, {A}).
                return new Tuple<HashSet<string>, HashSet<string>>(oldListInHash, newListInHash);
            }

            HashSet<string> newItem = new HashSet<string>();
            // Common items are removed from the old set, and items not in it are collected as new.
            foreach (string b in newListInHash)
            {
                if (oldListInHash.Contains(b))
                    oldListInHash.Remove(b);
                else
                    newItem.Add(b);
            }
            // Example: old {A, B} and new {B, C} gives ({A}, {C}).
            return new Tuple<HashSet<string>, HashSet<string>>(new HashSet<string>(oldListInHash), new HashSet<string>(newItem));
        }

        /// <summary>
        /// Looks up the old and new data types in the conversion map; a missing pair means a plain
        /// ALTER COLUMN.
        /// </summary>
        public static AlterColumnOperations GetAlterColumnOperations(MetaDataDef.FieldMetaData oldField, MetaDataDef.FieldMetaData newField)
        {
            var key = new KeyValuePair<Datatype, Datatype>(oldField.DataType, newField.DataType);
            if (!NonImplicitColumnConversionMap.ContainsKey(key))
                return AlterColumnOperations.Implicit;
            return NonImplicitColumnConversionMap[key];
        }

        // Column data type conversions that cannot be done by a plain ALTER COLUMN
        private static readonly Dictionary<KeyValuePair<Datatype, Datatype>, AlterColumnOperations> NonImplicitColumnConversionMap = new Dictionary<KeyValuePair<Datatype, Datatype>, AlterColumnOperations>
        {
            { new KeyValuePair<Datatype, Datatype>(Datatype.Guid, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Char, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NChar, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Timestamp, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Double), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Double), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Real, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.SmallMoney, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Boolean, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Double), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Byte, Datatype.Double), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Double), AlterColumnOperations.FomNtextNotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.Guid, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Char, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NChar, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Timestamp, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Long), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Long), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Real, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.SmallMoney, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Boolean, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Long), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Byte, Datatype.Long), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Long), AlterColumnOperations.FomNtextNotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Decimal), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Decimal), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Decimal), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Decimal), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Decimal), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Decimal), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Decimal), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Decimal), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Decimal), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.Decimal), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.Guid, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Double, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Long, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Decimal, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Binary, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Numeric, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Char, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NChar, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Timestamp, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Int, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.BigInt, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Float, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TinyInt, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.SmallInt, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Short, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Money, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Real, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.SmallMoney, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Boolean, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Byte, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Binary), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.Binary), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.VarChar), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.VarChar), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.VarChar), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.VarChar), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.VarChar), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.NVarChar), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.NVarChar), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.NVarChar), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.NVarChar), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.NVarChar), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Numeric), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Numeric), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Numeric, Datatype.Numeric), AlterColumnOperations.DecimalToDecimal },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Numeric), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Numeric), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Money, Datatype.Numeric), AlterColumnOperations.DecimalToDecimal },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Numeric), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Numeric), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Numeric), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Numeric), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Numeric), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.Numeric), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Int), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Int), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Int), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Int), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Int), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Int), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Int), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Int), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Int), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.Int), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.BigInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.BigInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.BigInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.BigInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.BigInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.BigInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.BigInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.BigInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.BigInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.BigInt), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Float), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Float), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Float), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Float), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Float), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Float), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Float), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Float), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Float), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.Float), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.TinyInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.TinyInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.TinyInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.TinyInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.TinyInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.TinyInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.TinyInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.TinyInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.TinyInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.TinyInt), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.SmallInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.SmallInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.SmallInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.SmallInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.SmallInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.SmallInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.SmallInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.SmallInt), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.SmallInt), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.SmallInt), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.Guid, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Char, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NChar, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Timestamp, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Short), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Short), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Real, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.SmallMoney, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Boolean, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Short), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Byte, Datatype.Short), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Short), AlterColumnOperations.FomNtextNotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.Double, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Long, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Decimal, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Binary, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Numeric, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Int, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.BigInt, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Float, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TinyInt, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.SmallInt, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Short, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Money, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.NText), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.NText), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.Double, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Long, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Decimal, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Binary, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Numeric, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Int, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.BigInt, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Float, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TinyInt, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.SmallInt, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Short, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Money, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Text), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.Text), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Money), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Money), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Numeric, Datatype.Money), AlterColumnOperations.DecimalToDecimal },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Money), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Money), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Money, Datatype.Money), AlterColumnOperations.DecimalToDecimal },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Money), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Money), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Money), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Money), AlterColumnOperations.Explicit },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Money), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.Money), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.Date), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.Date), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.Date), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.Date), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.Date), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.DateTime), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.DateTime), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.DateTime), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.DateTime), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.DateTime), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.NText, Datatype.TimeOnlyAsDateTime), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Text, Datatype.TimeOnlyAsDateTime), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Html, Datatype.TimeOnlyAsDateTime), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Xml, Datatype.TimeOnlyAsDateTime), AlterColumnOperations.FomNtextNotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Relationship, Datatype.TimeOnlyAsDateTime), AlterColumnOperations.NotSupported },

            { new KeyValuePair<Datatype, Datatype>(Datatype.Decimal, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Binary, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.VarChar, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.NVarChar, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Numeric, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Int, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.BigInt, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Float, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TinyInt, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.SmallInt, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Money, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.Date, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.DateTime, Datatype.Relationship), AlterColumnOperations.NotSupported },
            { new KeyValuePair<Datatype, Datatype>(Datatype.TimeOnlyAsDateTime, Datatype.Relationship), AlterColumnOperations.NotSupported }
        };

        #region Relationship, Condition, Grid
        /// <summary>
        /// Parses each relationship condition text into an expression and stores it on the
        /// relationship with the same key; stops at the first parse failure, adding an error with
        /// designer name and parser message and returning false.
        /// </summary>
        public static bool PrepareRelationshipConditions(ISessionContext context, MetaDataDef.TableMetaData boTable,
                                                             Dictionary<string, string> newConds, DataLayer.DbMaintenance.DBMaintain.SyncResult result)
        {
            foreach(var pair in newConds)
            {
                // Each key must name an existing relationship of the table.
                var relationship = boTable.Relationships[pair.Key];

                // Parsing runs in relationship evaluation context without detailed validation.
                var nmdStatus = new NMDStatus(context, boTable, pair.Key)
                                    {
                                        functionEvalContext = DataLayer.ExpressionFunction.EvalContext.Relationship,
                                        doDetailedValidation = false
                                    };
                // The text is wrapped by ExpressionController before parsing.
                ExpressionMetaData cond = DataLayer.ExpressionParser2.ParseExpression(ExpressionController.GetWrappedExpression(pair.Value), nmdStatus);
                if (nmdStatus.Ok())
                {
                    relationship.Condition = cond;
                    continue;
                }
                var message = S._S("Relationship {0}: condition '{1}' error: {2}",
                        relationship.DesignerName, pair.Value, nmdStatus.ComposeMessage());
                result.AddError(message);
                // Conditions after the failing one are not parsed.
                return false;
            }

            return true;
        }
        #endregion

        #region Delete BO
        public static bool EnableNewBoHandling = true;
        /// <summary>
        /// Deletes a business object: warns if it no longer exists, checks permissions and
        /// dependent references, builds a deletion BoChange, syncs relationships, drops flagged
        /// full text indexes, runs DDL and metadata deletion in one transaction, and rebuilds
        /// indexes in the finally block.
        /// </summary>
        public void DeleteBo(String tableRef, DataLayer.DbMaintenance.DBMaintain.SyncResult result)
        {
            DateTime start;
            // Profiling start time, used only by the finally block.
            bool profileIsOn = ServiceManager.Logging.Central.Logger.Instance.IsPerformanceLogEnabled(_context.ApplicationID(), out start);

            var table = Meta.Readonly.Get<MetaDataDef.TableMetaData>(tableRef, _context, _connection);

            // A missing object is a warning, not an error, and leaves Ok unchanged.
            if (table == null)
            {
                result.AddWarning(S._S("The business object {0} does not exist anymore.", tableRef));
                return;
            }

            // Permission errors stop the deletion before any reference check.
            MetaDataPermissionsController.ValidatePermissions(table, Op.Delete, result, _context, _connection);
            if (result.Errors.Any())
            {
                result.Ok = false;
                return;
            }

            var sourceInfo = ChangeLogger.GetSourceInfoFromSessionContext(_context);
            // References are skipped only when the source is release upgrade with ReleaseUpgrade
            // false and SourceChangeId 0; every other source checks them.
            bool toCheckReferences = !(sourceInfo.Source == ChangeLogger.ReleaseUpgrade && sourceInfo.ReleaseUpgrade == false
                                       && sourceInfo.SourceChangeId == 0);
            
            // System objects need super admin rights; failure ends the call with its error in
            // result.
            if (toCheckReferences && !OkayToDeleteBoWithPermission(table, result))
            {
                return;
            }

            // Thorough checking for dependent metadata references
            var metadataDependency = new BusObMetaDataReferenceHelper(Meta.Readonly, _context, _connection, result);
            // Any dependent metadata reference found by the helper ends the call.
            if (toCheckReferences && metadataDependency.TargetBusObHasDependentReferences(tableRef))
            {
                return;
            }

            // Group bases and contracts get extra checks before deletion.
            if (toCheckReferences && table.ObjectType == ObjectType.GroupBaseTable && !OkayToDeleteGroupBase(table, result))
            {
                return;
            }

            if (toCheckReferences && table.ObjectType == ObjectType.Contract && !OkayToDeleteContract(table, result))
            {
                return;
            }

            // For non-admin sources the sets come from session additional data, including objects
            // the batch also deletes.
            HashSet<string> updatingBoRefSet = new HashSet<string>();
            HashSet<string> deletingBoRefSet = new HashSet<string>();
            HashSet<string> insertingGridRefSet = new HashSet<string>();
            HashSet<string> insertingRuleRefSet = new HashSet<string>();

            bool isAdminUi = true;
            if (_sourceInfo.Source != ChangeLogger.AdminUi)
            {
                isAdminUi = false;
                updatingBoRefSet = CompositeTable.FindItemSetInAdditionalData(_context, "UpdateBusinessObjects");
                deletingBoRefSet = CompositeTable.FindItemSetInAdditionalData(_context, "DeleteBusinessObjects");
                insertingGridRefSet = CompositeTable.FindItemSetInAdditionalData(_context, "Grids");
                insertingRuleRefSet = CompositeTable.FindItemSetInAdditionalData(_context, "Rules");
            }


            // The writable repository copy serves as the old table and the readonly one as the
            // new, both for the same ref.
            var oldTable = Meta.Writable.Get<MetaDataDef.TableMetaData>(tableRef, _context, _connection);
            var boChange = new BoChange(oldTable, table, result, _sourceInfo) {IsDeletingBusinessObject = true};
            // Works out what deleting the object means for related objects, given the batch's
            // update and delete sets.
            boChange.FindDeletingBoChanges(_context, _connection, updatingBoRefSet, deletingBoRefSet);
            // update some other metadata
            // - deletion of composite views handlded inside boChange.FindDeletingBoChanges
            // - removal of relationships
            if( oldTable.ObjectType == ObjectType.GroupMemberTable )
                boChange.FindFtsFieldsInGroup(boChange.NewTable, new List<MetaDataDef.TableMetaData>());
            // Relationship sync runs only when the deleted object had relationships to remove.
            if (boChange.RelationshipsToDelete.Any())
            {
                boChange.SynchronizeRelationshipOnBoDeletion(_context, _connection, updatingBoRefSet, deletingBoRefSet);
            }

            // Related changes share the main change's language packs.
            foreach (string boRef in boChange.RelatedBoChanges.Keys)
            {
                boChange.RelatedBoChanges[boRef].AffectedLanguagePacks = boChange.AffectedLanguagePacks;
            }

            // Any error so far ends the call before DDL.
            if (result.Errors.Any())
            {
                result.Ok = false;
                return;
            }

            // Protect the SQL Fulltext index
            DropFtsIndexFromDbBeforeTransaction(boChange, isAdminUi);

            //
            // Note: from here, to include commiting into database, persisting metadata, this need to be within a transaction
            //
            // note on inserting/updating database schema, i.e. tables, fields, etc
            //	SQL command like 'drop column' will end transaction
            //	SQL command like 'begin transaction' while one is already running will raise exception
            //
            bool txSucceeded = false;
            // DDL and metadata deletion share this transaction, rolled back if either throws.
            ITransaction tx = _connection.StartTransaction();
            try
            {
                // The deleted table needs to drop its views, but the other views that depend on it are only recreated once.
                ApplySchemaChangeToDb(boChange);

                // Prepare on Metadata Repository
                SaveBusinessObjectDefinition(boChange);

                // commit transaction
                tx.Commit();
                txSucceeded = true;
                return;
            }
            catch (Exception e)
            {
                // A repository validator warning exception is recorded as a warning, other
                // failures as errors.
                tx.Rollback();
                result.Ok = false;
                if (e is DataLayer.Revisions.R1.MetadataRepositoryValidatorWarningException)
                    result.AddWarning(e.Message);
                else
                    result.AddError(e.Message);
                return;
            }
            finally
            {
                // Create the SQL FulltextSearch Index if the FTS Table Fields has the same data
                CreateFtsIndexesInDbAfterTransaction(boChange, txSucceeded, result);

                // Performance entry is written only when profiling was enabled at the start.
                if (profileIsOn)
                {
                    ServiceManager.HttpContextCore.IHttpSessionCore session = SaaS.WebUI.Context.ContextConverter.Convert(_context);
                    ServiceManager.Logging.Central.Logger.Instance.LogPerformance(session, System.Web.HttpContext.Current.Request.UserHostAddress, start, "BoMetadataCntl.DeleteBo", ServiceManager.Logging.SubSystemID.WUI.ToString(), string.Format("Delete BO {0}", tableRef));
                }
            }
        }

        /// <summary>
        /// Refuses to delete a contract that still has implementing views, reporting their count.
        /// </summary>
        private bool OkayToDeleteContract(MetaDataDef.TableMetaData table, DataLayer.DbMaintenance.DBMaintain.SyncResult result)
        {
            var views = DataLayer.CompositeObjects.CompositeContractController.GetContractViews(table.TableRef, _context, _connection);
            if(views.Any())
            {
                result.AddError(S._S("There are {0} implemenation(s) for this contract {1}. Please remove them first.", views.Count(), table.TableRef));
                return false;
            }
            return true;
        }

        /// <summary>
        /// System objects can be deleted only by a session with super admin perks that also passes
        /// AppDesignCtrl.IsSuperAdmin; objects not marked system always pass.
        /// </summary>
        private bool OkayToDeleteBoWithPermission(MetaDataDef.TableMetaData table, DataLayer.DbMaintenance.DBMaintain.SyncResult result)
        {
            if (table.System && _context.SessionPerks() != SessionPerks.SuperAdmin)
            {
                result.AddError(S._S("Cannot delete definition {0} - this definition is critical for the application.", table.DisplayName));
                return false;
            }

            if (table.System && !AppDesignCtrl.IsSuperAdmin(_context)) {
                result.AddError(S._S("You are not allowed to remove system objects {0}.", table.DisplayName));
                return false;
            }
            return true;
        }
        #endregion
    }
}
