/*
 * Computes how a business-object table definition changes between an old and a new TableMetaData,
 * validates that change, and spreads it to dependent objects. A caller first runs one of the Find*
 * entry points: FindNewBoChanges, FindUpdatedBoChanges, FindAuditBoChanges or
 * FindDeletingBoChanges. That step fills the add/delete/update name sets for fields, contracts,
 * indexes, relationships, audit entries and localization, and decides the full-text index drop and
 * recreate flags, reading record counts and live schema from the connection where needed.
 * ValidateChanges then checks those sets and writes errors and warnings into the shared
 * SyncResult. The Synchronize* methods create child BoChange objects for audit tables, contract
 * views and the other ends of relationships, and collect them in RelatedBoChanges. Each child
 * shares the same SyncResult and source info.
 */
#region using
using System;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;
using System.Text;

using DataLayer;
using DataLayer.DbMaintenance;
using DataLayer.CompositeObjects;
using DataLayer.Localization;
using DataLayer.MetaData.ReverseIndex;
using DataLayer.Security.SaaS;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using SaaS.Shared.Collections.Extensions;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.RelationDesigner.src;
using DBMaintain = DataLayer.DbMaintenance.DBMaintain;
#endregion

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class BoChange
    {
        #region Properties
        /// <summary>
        /// Source of the change request. Here it is read only by
        /// IsColumnSchemaChangedForCompositeView, where an OpsConsole source forces a view rebuild,
        /// and it is handed on to every child BoChange this instance creates.
        /// </summary>
        private readonly SourceInfo _sourceInfo;
        /// <summary>
        /// Null when the object is new (the three-argument constructor). Every diff method checks
        /// for that case and treats all of NewTable's content as added.
        /// </summary>
        public TableMetaData OldTable { get; set; }
        /// <summary>
        /// Edited in place by several methods: the index synchronizers adopt or remove indexes,
        /// FindChangedAuditFields prunes audited entries, FixIndexKeyOrdinal renumbers key
        /// ordinals, and member validation may widen a field length.
        /// </summary>
        public TableMetaData NewTable { get; set; }
        /// <summary>
        /// Set only by FindUpdatedBoChanges, before FindChangedIndexes and FindFtsIndexChange run,
        /// because both read it to choose a full rebuild over a name-by-name diff.
        /// </summary>
        public ObjectTypeChangeType ObjectTypeChangeType { get; set; }
        /// <summary>
        /// Tells the executor to drop the current full-text index before the schema transaction.
        /// Several methods set it, and the value from the last one to run is what counts.
        /// </summary>
        public bool ToDropFtsIndexBeforeTransaction { get; set; }
        /// <summary>
        /// Tells the executor to build the full-text index after the schema transaction. It is
        /// paired with the drop flag, and can be set without it when no index exists yet.
        /// </summary>
        public bool ToCreateFtsIndexAfterTransaction { get; set; }
        /// <summary>
        /// Set when the full-text definition itself (field set, language term, type column or
        /// localization) differs, or when a new index must be created. ValidateChangesInFtsIndex
        /// checks the new index only when this is true.
        /// </summary>
        public bool IsFtsIndexChanged { get; set; }
        /// <summary>
        /// True only when change tracking is disabled on the connection and the counted rows are
        /// above zero, so it stays false whenever the count was not fetched.
        /// </summary>
        public bool TableHasRecords { get; set; }
        /// <summary>
        /// Filled only when a field or index change needs schema work. Otherwise it stays 0, which
        /// also makes the row-limit checks in ValidateChangesForAdminUi pass.
        /// </summary>
        public long ExistingRecordCountOnDemand { get; set; }
        /// <summary>
        /// Read by the validation and sync methods to skip checks that need existing data. This
        /// class itself sets it to true only on the audit-table changes it creates.
        /// </summary>
        public bool IsNewBusinessObject { get; set; }
        public bool IsDeletingBusinessObject { get; set; }
        public bool IsDeletingGroupMember { get; set; }
        /// <summary>
        /// Contract names use the default case-sensitive comparer, unlike the field and index sets,
        /// which ignore case.
        /// </summary>
        public HashSet<string> ContractsToAdd { get; set; }
        public HashSet<string> ContractsToDelete { get; set; }
        /// <summary>
        /// Field-name sets compare without regard to case, so "Name" and "name" count as one entry
        /// when fields are added, removed or tested for membership.
        /// </summary>
        public HashSet<string> FieldsToAdd { get; set; }
        public HashSet<string> FieldsToDelete { get; set; }
        public HashSet<string> FieldsToUpdate { get; set; }
        /// <summary>
        /// Filled by FindChangedFieldsToApplyMember: every entry of FieldsToUpdate, plus stored
        /// fields whose non-column properties differ.
        /// </summary>
        public HashSet<string> FieldsToUpdateMember { get; set; } //used to change the contracts in the composite views
        // Used to update fields without business logic in member objects (compo view based on this member)
        public HashSet<string> ValidatedFieldsToAddToMember { get; set; }
        public HashSet<string> ValidatedFieldsToDeleteFromMember { get; set; }
        public HashSet<string> ValidatedFieldsToUpdateMember { get; set; }
        //FR47_3 New-encryption fields
        public List<string> EncryptionFieldsNew { get; set; }
        /// <summary>
        /// Encrypted fields present in both versions. For these, ValidateChangesInEncryptedFields
        /// also compares the old and new key settings when the column already holds values.
        /// </summary>
        public List<string> EncryptionFieldsExisted { get; set; }
        //Validated fields 
        public List<string> NonCurrencyNonIdValidatedFields { get; set; }
        //Unique fields
        public List<string> UniqueFields { get; set; }


        /// <summary>
        /// Fields that become localizable, either as new localizable fields or as existing fields
        /// switched on. Any entry makes the Find* methods load the supported language packs.
        /// </summary>
        public HashSet<string> LocalizedFieldsToAdd { get; set; }
        public HashSet<string> LocalizedFieldsToDelete { get; set; }
        public HashSet<string> LocalizedFieldsToUpdate { get; set; }

        /// <summary>
        /// Entries may be field names or relationship keys, so the audit sync code decides per
        /// entry which kind of audit columns to add or remove.
        /// </summary>
        public HashSet<string> AuditFieldsToAdd { get; set; }
        public HashSet<string> AuditFieldsToDelete { get; set; }
        public HashSet<string> AuditFieldsToUpdate { get; set; }

        /// <summary>
        /// Filled by FindFtsFieldsInGroup. Each key is a full-text field name, mapped to the first
        /// definition found in this table, then in the member tables, then in the group base.
        /// </summary>
        public Dictionary<string, FieldMetaData> OldFtsFieldsInGroup { get; set; }
        public Dictionary<string, FieldMetaData> NewFtsFieldsInGroup { get; set; }

        public HashSet<string> IndexesToAdd { get; set; }
        public HashSet<string> IndexesToDelete { get; set; }
        public HashSet<string> IndexesToUpdate { get; set; }
        /// <summary>
        /// Indexes the sync step wants removed beyond the metadata diff: live indexes unknown to
        /// metadata under SyncWithMetaData, or metadata indexes missing from the database under
        /// SyncWithExisting.
        /// </summary>
        public List<string> AdditionalIndexesToDeleteFromIndexSync { get; set; }

        /// <summary>
        /// Keys are relationship keys. RelationDesignerHelper.GetTableFromKey extracts the other
        /// table from them when the change is mirrored onto that table.
        /// </summary>
        public HashSet<string> RelationshipsToAdd { get; set; }
        public HashSet<string> RelationshipsToDelete { get; set; }
        public HashSet<string> RelationshipsToUpdate { get; set; }
        public List<string> AffectedLanguagePacks { get; set; }

        /// <summary>
        /// Child changes keyed by table ref: audit tables, contract views and the other sides of
        /// relationships. GetExistingOrNewRelatedBoChange reuses an existing entry so one table
        /// gets a single child.
        /// </summary>
        public Dictionary<string, BoChange> RelatedBoChanges { get; set; }

        /// <summary>
        /// Live schema read from the database. For a composite view this holds the composite base
        /// table, and the view's own schema goes to CurrentViewSchema.
        /// </summary>
        public SchemaTableInfo CurrentSchema { get; set; }
        public SchemaTableInfo CurrentViewSchema { get; set; }

        public bool ToDropCompositeView { get; set; }
        public bool ToDeferCompositeViewChange { get; set; }
        public bool ToAddDefaultRule { get; set; }
        public RuleMetaData NewDefaultRule { get; set; }
        public bool ToAddAuditGrid { get; set; }
        public GridMetaData NewAuditGrid { get; set; }

        public List<string> GridsToDelete { get; set; }
        public List<string> FormsToDelete { get; set; }
        public List<string> LayoutsToDelete { get; set; }

        /// <summary>
        /// Full-text field names that ValidateChangesInFtsIndex skips entirely. This set compares
        /// with case.
        /// </summary>
        public HashSet<string> FtsFieldsToExcludeFromValidation { get; set; }
        /// <summary>
        /// Outer key is a field name, ignoring case. The inner dictionary maps each other member
        /// table ref to that member's definition of the field. GetCommonFieldInOtherMembers fills
        /// it, and ValidateChangesInAddedFieldsInMember reads it.
        /// </summary>
        public Dictionary<string, Dictionary<string, FieldMetaData>> ExistingCommomMemberFields { get; set; }

        /// <summary>
        /// Shared message sink. Child BoChanges receive this same instance, so their errors and
        /// warnings end up in the caller's result.
        /// </summary>
        private DBMaintain.SyncResult Result { get; set; }
        #endregion

        /// <summary>
        /// Constructor for a brand-new object: OldTable is null, so every later diff treats the
        /// whole of NewTable as added.
        /// </summary>
        public BoChange(TableMetaData newTable, DBMaintain.SyncResult result, SourceInfo sourceInfo) : this(null, newTable, result, sourceInfo) { }
        public BoChange(TableMetaData oldTable, TableMetaData newTable, DBMaintain.SyncResult result, SourceInfo sourceInfo)
        {
            // Falls back to a fresh result, so the validation and sync methods can add messages
            // without null checks.
            Result = result ?? new DBMaintain.SyncResult();
            OldTable = oldTable;
            NewTable = newTable;

            ObjectTypeChangeType = ObjectTypeChangeType.None;
            ToDropFtsIndexBeforeTransaction = false;
            ToCreateFtsIndexAfterTransaction = false;
            IsFtsIndexChanged = false;
            TableHasRecords = false;
            ExistingRecordCountOnDemand = 0;

            IsNewBusinessObject = false;
            IsDeletingBusinessObject = false;
            IsDeletingGroupMember = false;
            ContractsToAdd = new HashSet<string>();
            ContractsToDelete = new HashSet<string>();
            // Field and index sets ignore case, while the contract and relationship sets created
            // around them compare with case.
            FieldsToAdd = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            FieldsToDelete = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            FieldsToUpdate = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            FieldsToUpdateMember = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            ValidatedFieldsToAddToMember = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            ValidatedFieldsToDeleteFromMember = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			ValidatedFieldsToUpdateMember = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            EncryptionFieldsNew = new List<string>();
            EncryptionFieldsExisted = new List<string>();
            NonCurrencyNonIdValidatedFields = new List<string>();
            UniqueFields = new List<string>();
            LocalizedFieldsToAdd = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            LocalizedFieldsToDelete = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            LocalizedFieldsToUpdate = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            AuditFieldsToAdd = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            AuditFieldsToDelete = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            AuditFieldsToUpdate = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            OldFtsFieldsInGroup = new Dictionary<string, FieldMetaData>();
            NewFtsFieldsInGroup = new Dictionary<string, FieldMetaData>();
            IndexesToAdd = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            IndexesToDelete = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            IndexesToUpdate = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            AdditionalIndexesToDeleteFromIndexSync = new List<string>();
            RelationshipsToAdd = new HashSet<string>();
            RelationshipsToDelete = new HashSet<string>();
            RelationshipsToUpdate = new HashSet<string>();
            AffectedLanguagePacks = new List<string>();

            RelatedBoChanges = new Dictionary<string, BoChange>();

            CurrentSchema = null;
            CurrentViewSchema = null;

            ToDropCompositeView = false;
            ToDeferCompositeViewChange = false;
            ToAddDefaultRule = false;
            NewDefaultRule = null;
            ToAddAuditGrid = false;
            NewAuditGrid = null;

            GridsToDelete = new List<string>();
            FormsToDelete = new List<string>();
            LayoutsToDelete = new List<string>();

            FtsFieldsToExcludeFromValidation = new HashSet<string>();

            // Ignores case so a member field spelled differently in another member table is still
            // found under one key.
            ExistingCommomMemberFields = new Dictionary<string, Dictionary<string, FieldMetaData>>(StringComparer.InvariantCultureIgnoreCase);
            _sourceInfo = sourceInfo;
        }

        /// <summary>
        /// the difference between this method and IsColumnSchemaChanged is to include the new columns
        /// added to composite base for members and detect changes in foreign keys
        /// </summary>
        private bool IsColumnSchemaChangedForCompositeView()
        {
            // Any added, deleted or updated field or contract counts as a column change for the
            // view. A change coming from the OpsConsole source always counts as one, even when the
            // diff is empty, so the view is rebuilt. FindUpdatedBoChanges, FindChangedIndexes and
            // SynchronizeChangesInContractToView all use this test.
            return FieldsToAdd.Any() || FieldsToDelete.Any() || FieldsToUpdate.Any()
                || ContractsToAdd.Any() || ContractsToDelete.Any()
                || _sourceInfo.Source == ChangeLogger.OpsConsole;
        }

        /// <summary>
        /// Entry point for a new object. With no OldTable, each diff helper reports the full
        /// content of NewTable as added. It then decides the record count, live schema and
        /// full-text flags, which matter only for member objects that sit on an existing table, and
        /// builds the default rule if one was requested.
        /// </summary>
        public void FindNewBoChanges(ISessionContext context, IConnection connection, bool isAdminUi = false)
        {
            // Changes are for fields
            if (NewTable.CompositeContracts != null)
            {
                // A new composite object starts with all of its contracts marked as added.
                ContractsToAdd.AddRange(NewTable.CompositeContracts);
            }
            // Must run before the localization check below, because it is what fills
            // LocalizedFieldsToAdd.
            FindChangedFields(context, connection, isAdminUi);

            if (LocalizedFieldsToAdd.Any())
            {
                AffectedLanguagePacks = LocalizationUtils.GetSupportedLanguagePacks(false, context, connection);
            }

            // With OldTable null, every relationship in NewTable lands in RelationshipsToAdd.
            FindChangedRelationships();

            if (!AuditHistoryTableMetadata.IsAuditTableRef(NewTable.TableRef))
            {
                // Audit tables do not audit themselves, so only ordinary tables get all their
                // audited entries marked as added.
                AuditFieldsToAdd.AddRange(NewTable.AuditedFieldsAndRelationships);
            }

            // Changes are for indexes
            if (NewTable.Indexes != null)
            {
                // Every defined index is new. FixIndexKeyOrdinal then numbers the key columns of
                // these indexes, so it must run after IndexesToAdd is filled.
                IndexesToAdd.AddRange(NewTable.Indexes.Keys);
                FixIndexKeyOrdinal();
            }

            // A new member object is stored in a table that already exists, so its row count and
            // live schema decide how its full-text index is handled.
            if (NewTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.MemberObject)
            {
                bool hasFieldUpdate = false;
                if (FieldsToAdd.Any() || FieldsToUpdate.Any() || IndexesToAdd.Any())
                {
                    hasFieldUpdate = true;
                    // Rows are counted only when columns or indexes will change, because that is
                    // when the row count can block the change or make it riskier.
                    ExistingRecordCountOnDemand = CommandUtility.GetRecordCount(connection, NewTable.TableName);
                }
                TableHasRecords = !DdlController.IsTrackingEnabled(connection) && ExistingRecordCountOnDemand > 0;

                // Read for the member's table so the existing full-text index can be detected
                // below.
                CurrentSchema = SchemaQuery.GetTableSchema(connection, NewTable.TableName, null, true);

                if (NewTable.FullTextSearchIndex != null)
                {
                    IsFtsIndexChanged = true;
                }

                // Example: a member adds a field while the table already has a full-text index, so
                // the index is dropped before the transaction and rebuilt after it. With no
                // existing index it is only created afterwards. With no field or index change
                // neither flag is set, even when a full-text index is defined.
                if (hasFieldUpdate && CurrentSchema.fullTextIndex != null)
                {
                    ToDropFtsIndexBeforeTransaction = true;
                    ToCreateFtsIndexAfterTransaction = true;
                }
                else if (hasFieldUpdate && CurrentSchema.fullTextIndex == null)
                {
                    ToDropFtsIndexBeforeTransaction = false;
                    ToCreateFtsIndexAfterTransaction = true;
                }
                else
                {// No change on base table;
                    ToDropFtsIndexBeforeTransaction = false;
                    ToCreateFtsIndexAfterTransaction = false;
                }
            }
            else if (NewTable.FullTextSearchIndex != null)
            {
                IsFtsIndexChanged = true;
                ToCreateFtsIndexAfterTransaction = true;
            }

            // ToAddDefaultRule is set from outside before this call. The rule is built from the
            // finished NewTable.
            if (ToAddDefaultRule)
            {
                NewDefaultRule = CompositeTable.MakeDefaultRuleMetaData(NewTable, context);
            }
        }

        /// <summary>
        /// Entry point for an existing object. The order matters: the object type change is found
        /// first because FindChangedIndexes and FindFtsIndexChange read it. Fields are diffed
        /// before audit, index and full-text work, since those read FieldsToUpdate, FieldsToDelete
        /// and the localized sets. The live schema is loaded before the non-group index sync, which
        /// reads it.
        /// </summary>
        public void FindUpdatedBoChanges(ISessionContext context, IConnection connection, DBMaintain.SyncIndexMethod syncIndexMethod, bool isAdminUi = false)
        {
            // Only these two transitions are recognized. Any other pair of object types leaves the
            // change type at None.
            if (OldTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.StandardBO
                    && NewTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeView)
            {
                ObjectTypeChangeType = ObjectTypeChangeType.SimpleToCompositeView;

            }
            else if (OldTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeView
                    && NewTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.StandardBO)
            {
                ObjectTypeChangeType = ObjectTypeChangeType.CompositeViewToSimple;
            }

            if (OldTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeView
                || NewTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeView)
            {
                // Item1 holds the contracts that disappeared and Item2 the new ones. Both replace
                // the sets built by the constructor.
                var tupContract = BoMetadataController.FindDeletedAndNewItems(OldTable.CompositeContracts, NewTable.CompositeContracts);
                ContractsToDelete = tupContract.Item1;
                ContractsToAdd = tupContract.Item2;
            }
            // Runs before FindChangedAuditFields, which removes deleted relationships from the
            // audited list.
            FindChangedRelationships();
            FindChangedFields(context, connection, isAdminUi);

            // A change of object type reloads the language packs even when no localized field
            // changed.
            if (LocalizedFieldsToAdd.Any() || LocalizedFieldsToDelete.Any() || LocalizedFieldsToUpdate.Any() || ObjectTypeChangeType != ObjectTypeChangeType.None)
            {
                AffectedLanguagePacks = LocalizationUtils.GetSupportedLanguagePacks(false, context, connection);
            }

            // check composite view regenerate by column changes and generate intention
            if (OldTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeView && IsColumnSchemaChangedForCompositeView())
            {
                ToDropCompositeView = true;
                ToCreateFtsIndexAfterTransaction = true;
            }

            if (!AuditHistoryTableMetadata.IsAuditTableRef(NewTable.TableRef))
            {
                FindChangedAuditFields();
            }

            // Needs FieldsToUpdate from the field diff, because an index over an updated column
            // counts as updated.
            FindChangedIndexes();
            if (FieldsToAdd.Any() || FieldsToUpdate.Any() || IndexesToAdd.Any() || IndexesToUpdate.Any() || ObjectTypeChangeType != ObjectTypeChangeType.None)
            {
                // Counts rows in the existing table name, since the new name may not exist yet.
                ExistingRecordCountOnDemand = CommandUtility.GetRecordCount(connection, OldTable.TableName);
                TableHasRecords = !DdlController.IsTrackingEnabled(connection) && ExistingRecordCountOnDemand > 0;

            }

            FindFtsIndexChange();

            // A type change rebuilds the object, so an old full-text index is always dropped and a
            // new one always created, on top of whatever FindFtsIndexChange decided.
            if (ObjectTypeChangeType != ObjectTypeChangeType.None)
            {
                if (OldTable.FullTextSearchIndex != null)
                {
                    ToDropFtsIndexBeforeTransaction = true;
                }
                if (NewTable.FullTextSearchIndex != null)
                {
                    ToCreateFtsIndexAfterTransaction = true;
                }
            }

            // The live schema is loaded whenever later steps may read it: index sync, admin
            // checks, type changes, column or index deletion and update, or a full-text drop. For
            // a composite view the view's schema goes into CurrentViewSchema, and CurrentSchema is
            // read from the composite base table instead.
            if (syncIndexMethod != DBMaintain.SyncIndexMethod.DoNotSync || isAdminUi || ObjectTypeChangeType != ObjectTypeChangeType.None
                || IndexesToDelete.Any() || IndexesToUpdate.Any() || FieldsToDelete.Any() || FieldsToUpdate.Any() || ToDropFtsIndexBeforeTransaction)
            {
                var schemaTableName = OldTable.TableName;
                if (OldTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeView)
                {
                    CurrentViewSchema = SchemaQuery.GetTableSchema(connection, schemaTableName, null, true);
                    schemaTableName = OldTable.CompositeBase;
                }
                CurrentSchema = SchemaQuery.GetTableSchema(connection, schemaTableName, null, true);
            }

            // The condition here implies the block above ran, so CurrentSchema is loaded before
            // the sync reads it. Group and member objects are excluded from this sync.
            if (syncIndexMethod != DBMaintain.SyncIndexMethod.DoNotSync
              && OldTable.ObjectType != MetaDataDefinition.Revisions.R1.ObjectType.GroupObject
              && OldTable.ObjectType != MetaDataDefinition.Revisions.R1.ObjectType.MemberObject)
            {
                SynchronizeIndexForNonGroup(syncIndexMethod);
            }

            if (ToAddDefaultRule)
            {
                NewDefaultRule = CompositeTable.MakeDefaultRuleMetaData(NewTable, context);
            }
        }

        /// <summary>
        /// Fields that are not stored have no column, so they are taken out of the add set. The set
        /// ignores case, so each name is removed whatever its spelling.
        /// </summary>
        public void RemoveNonStoredFields()
        {
            foreach (var f in NewTable.Fields.Values.Where(r => !r.Stored).Select(r => r.FieldName).ToList())
            {
                FieldsToAdd.Remove(f);
            }
        }

        /// <summary>
        /// Reconciles the live indexes of a group or member table with metadata. allGroupIndexSet
        /// holds index names known anywhere in the group, and only live indexes outside it are
        /// treated as unknown. CurrentSchema must already be loaded.
        /// </summary>
        private void SynchronizeIndexForGroup(DBMaintain.SyncIndexMethod syncIndexMethod, HashSet<string> allGroupIndexSet)
        {
            if (OldTable.ObjectType != ObjectType.GroupObject && OldTable.ObjectType != ObjectType.MemberObject)
            {
                return;
            }
            // Live indexes are turned into IndexMetaData so they can be compared with the metadata
            // through Equals.
            var actualMemberIndexes = CurrentSchema.indexes.ToDictionary(i => i.Key, i => DBMaintainOperations.CreateIndexMetaDataFromSchema(i.Value));
            if (!actualMemberIndexes.Any())
            {
                return;
            }



            // Lower-cased so the superset test against index column names ignores case.
            HashSet<string> oldTableFieldSet = new HashSet<string>();
            oldTableFieldSet.AddRange(OldTable.Fields.Keys.Select(r => r.ToLowerInvariant()));

            if (NewTable.Indexes == null)
            {
                NewTable.Indexes = new Dictionary<string, IndexMetaData>();
            }

            foreach (var indexName in actualMemberIndexes.Keys)
            {
                if (!allGroupIndexSet.Contains(indexName))
                {
                    HashSet<string> addedIndexFieldSet = new HashSet<string>();
                    addedIndexFieldSet.AddRange(actualMemberIndexes[indexName].Fields.Select(r => r.FieldRef.ToLowerInvariant()));

                    // An unknown live index is considered only if every one of its columns belongs
                    // to the old table. Indexes over columns this table never had are left alone.
                    if (oldTableFieldSet.IsSupersetOf(addedIndexFieldSet))
                    {
                        // Deleted fields are removed from the set, and the removal carries over to
                        // later loop turns. Example: old fields {a, b, c} with b being deleted,
                        // and a live index on (a, b). The first test passes, the set becomes {a,
                        // c}, and SyncWithExisting no longer adopts the index. SyncWithMetaData
                        // still queues it for removal.
                        foreach (var f in FieldsToDelete)
                        {
                            oldTableFieldSet.Remove(f.ToLowerInvariant());
                        }

                        if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithExisting && oldTableFieldSet.IsSupersetOf(addedIndexFieldSet) && !IndexesToDelete.Contains(indexName))
                        {
                            NewTable.Indexes[indexName] = actualMemberIndexes[indexName];
                        }
                        else if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithMetaData && !IndexesToAdd.Contains(indexName))
                        {
                            AdditionalIndexesToDeleteFromIndexSync.Add(indexName);
                        }
                    }
                }
                else if (NewTable.Indexes.ContainsKey(indexName))
                {
                    // A known index that differs from the live one is marked for update.
                    // SyncWithExisting copies the live definition into metadata. Otherwise the
                    // metadata columns are renumbered 1, 2, 3 in list order, included columns too.
                    if (!NewTable.Indexes[indexName].Equals(actualMemberIndexes[indexName]))
                    {
                        IndexesToUpdate.Add(indexName);
                        if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithExisting)
                        {
                            NewTable.Indexes[indexName] = actualMemberIndexes[indexName];
                        }
                        else
                        {
                            var ordinal = 1;
                            foreach (var f in NewTable.Indexes[indexName].Fields)
                            {
                                f.KeyOrdinal = ordinal++;
                            }
                        }
                    }
                }
            }

            // Second pass: metadata indexes that are missing from the database. Removals are
            // collected first because removing keys from a Dictionary while enumerating its Keys
            // throws InvalidOperationException.
            var deleteIndexList = new List<string>();
            foreach (var index in NewTable.Indexes.Keys)
            {
                if (!actualMemberIndexes.ContainsKey(index) && !IndexesToAdd.Contains(index))
                {
                    // SyncWithExisting drops such an index from metadata and from the sync.
                    // SyncWithMetaData creates it, unless it is already being deleted.
                    if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithExisting)
                    {
                        AdditionalIndexesToDeleteFromIndexSync.Add(index);
                        deleteIndexList.Add(index);
                    }
                    else if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithMetaData && !IndexesToDelete.Contains(index))
                    {
                        IndexesToAdd.Add(index);
                    }
                }
            }

            foreach (var index in deleteIndexList)
            {
                NewTable.Indexes.Remove(index);
            }
        }

        /// <summary>
        /// Same reconciliation for ordinary objects, but a live index counts as unknown when
        /// OldTable.Indexes does not contain it. OldTable.Indexes is read directly, so it must be
        /// non-null whenever live indexes exist.
        /// </summary>
        private void SynchronizeIndexForNonGroup(DBMaintain.SyncIndexMethod syncIndexMethod)
        {
            if (OldTable.ObjectType == ObjectType.GroupObject || OldTable.ObjectType == ObjectType.MemberObject)
            {
                return;
            }
            var actualIndexSchema = CurrentSchema;
            // An unchanged composite view keeps its indexes on the view, so the view schema is
            // compared. After a type change the base table's schema is used.
            if (OldTable.ObjectType == ObjectType.CompositeView && ObjectTypeChangeType == ObjectTypeChangeType.None && CurrentViewSchema != null)
            {
                actualIndexSchema = CurrentViewSchema;
            }
            var actualTableIndexes = actualIndexSchema.indexes.ToDictionary(i => i.Key, i => DBMaintainOperations.CreateIndexMetaDataFromSchema(i.Value));
            if (!actualTableIndexes.Any())
            {
                return;
            }
            if (NewTable.Indexes == null)
            {
                NewTable.Indexes = new Dictionary<string, IndexMetaData>();
            }

            foreach (var indexName in actualTableIndexes.Keys)
            {
                if (!OldTable.Indexes.ContainsKey(indexName))
                {
                    if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithExisting && !IndexesToDelete.Contains(indexName))
                    {
                        NewTable.Indexes[indexName] = actualTableIndexes[indexName];
                        // When a live view index named "PK_" plus the table name is adopted into
                        // composite view metadata, it is marked as not a primary key. Example: a
                        // view table named X adopts "PK_X" with IsPrimaryKey false.
                        if (NewTable.ObjectType == ObjectType.CompositeView && indexName == "PK_" + NewTable.TableName)
                        {
                            NewTable.Indexes[indexName].IsPrimaryKey = false;
                        }
                    }
                    else if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithMetaData && !IndexesToAdd.Contains(indexName))
                    {
                        AdditionalIndexesToDeleteFromIndexSync.Add(indexName);
                    }
                }
                else if (NewTable.Indexes.ContainsKey(indexName))
                {
                    if (!NewTable.Indexes[indexName].Equals(actualTableIndexes[indexName]))
                    {
                        IndexesToUpdate.Add(indexName);
                        if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithExisting)
                        {
                            NewTable.Indexes[indexName] = actualTableIndexes[indexName];
                        }
                        else
                        {
                            var ordinal = 1;
                            foreach (var f in NewTable.Indexes[indexName].Fields)
                            {
                                f.KeyOrdinal = ordinal++;
                            }
                        }
                    }
                }
            }

            var deleteIndexList = new List<string>();
            foreach (var index in NewTable.Indexes.Keys)
            {
                if (!actualTableIndexes.ContainsKey(index) && !IndexesToAdd.Contains(index))
                {
                    if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithExisting)
                    {
                        AdditionalIndexesToDeleteFromIndexSync.Add(index);
                        deleteIndexList.Add(index);
                    }
                    else if (syncIndexMethod == DBMaintain.SyncIndexMethod.SyncWithMetaData && !IndexesToDelete.Contains(index))
                    {
                        IndexesToAdd.Add(index);
                    }
                }
            }

            foreach (var index in deleteIndexList)
            {
                NewTable.Indexes.Remove(index);
            }
        }

        /// <summary>
        /// Diff for an audit table. isAdminUi is passed as true, so FindChangedFields neither
        /// writes nor reads the session's saved group field sets. A new audit table skips the row
        /// count and schema reads because it has no table yet.
        /// </summary>
        public void FindAuditBoChanges(ISessionContext context, IConnection connection)
        {
            FindChangedFields(context, connection, true);
            FindChangedIndexes();

            if (!IsNewBusinessObject)
            {
                if (FieldsToAdd.Any() || FieldsToUpdate.Any() || IndexesToAdd.Any() || IndexesToUpdate.Any())
                {

                    ExistingRecordCountOnDemand = CommandUtility.GetRecordCount(connection, NewTable.TableName);
                }
                // Computed even when no count was fetched. The count is then 0, so this stays
                // false.
                TableHasRecords = !DdlController.IsTrackingEnabled(connection) && ExistingRecordCountOnDemand > 0;
            }
            FindFtsIndexChange();
            if (!IsNewBusinessObject)
            {
                if (IndexesToDelete.Any() || IndexesToUpdate.Any() || FieldsToDelete.Any() || FieldsToUpdate.Any() || ToDropFtsIndexBeforeTransaction)
                {
                    CurrentSchema = SchemaQuery.GetTableSchema(connection, NewTable.TableName, null, true);
                }
            }
        }

        /// <summary>
        /// Core field diff. It first builds old and new name sets with contract fields, non-stored
        /// non-link fields and fields inherited from a group base taken out. Names in both sets are
        /// compared property by property; names only in the new set are additions; names only in
        /// the old set are deletions. Along the way it fills the localization, encryption,
        /// validated and unique lists.
        /// </summary>
        private void FindChangedFields(ISessionContext context, IConnection connection, bool isAdminUi)
        {
            Dictionary<string, FieldMetaData> oldFields = new Dictionary<string, FieldMetaData>();
            Dictionary<string, FieldMetaData> newFields = new Dictionary<string, FieldMetaData>();
            Dictionary<string, ValidatedFieldMetaData> oldValidatedFields = new Dictionary<string, ValidatedFieldMetaData>();
            Dictionary<string, ValidatedFieldMetaData> newValidatedFields = new Dictionary<string, ValidatedFieldMetaData>();
            // The table dictionaries are used directly when present, while the name sets below are
            // separate HashSet copies that can be trimmed freely.
            if (OldTable != null)
            {
                if (OldTable.Fields != null && OldTable.Fields.Any())
                {
                    oldFields = OldTable.Fields;
                }
                if (OldTable.ValidatedFields != null && OldTable.ValidatedFields.Any())
                {
                    oldValidatedFields = OldTable.ValidatedFields;
                }
            }
            if (NewTable != null)
            {
                if (NewTable.Fields != null && NewTable.Fields.Any())
                {
                    newFields = NewTable.Fields;
                }
                if (NewTable.ValidatedFields != null && NewTable.ValidatedFields.Any())
                {
                    newValidatedFields = NewTable.ValidatedFields;
                }
            }

            // A group base stores its previous field names in session data under its TableRef plus
            // "OldFieldSet". Member objects processed later in the same session pass the matching
            // key to CompositeTable.FindItemSetInAdditionalData.
            if (NewTable.ObjectType == ObjectType.GroupObject)
            {
                var allPrevTableFields = new HashSet<string>(oldFields.Keys);
                if (context is SessionContext && !isAdminUi)
                {
                    ((ISessionContextEx)context).SetAdditionalData(NewTable.TableRef + "OldFieldSet", allPrevTableFields, true);
                }
            }

            //get fields that are not in the current scope of contract fields
            HashSet<string> existingNonContractFields = new HashSet<string>();
            HashSet<string> existingBaseObjFields = new HashSet<string>();
            // Fields of the group's root table are not diffed as member fields. When nothing was
            // found in session data, the root table's current fields stand in as the set to
            // exclude from the old side.
            if (NewTable.ObjectType == ObjectType.MemberObject)
            {
                string baseRef = NewTable.GetRootTableRef();
                var oldBaseTable = Meta.Readonly.Get<TableMetaData>(baseRef, context, connection);
                existingBaseObjFields.AddRange(oldBaseTable.Fields.Keys);
                if (!isAdminUi)
                {
                    existingNonContractFields = CompositeTable.FindItemSetInAdditionalData(context, baseRef + "OldFieldSet");
                }

                if (!existingNonContractFields.Any())
                {
                    existingNonContractFields = existingBaseObjFields;
                }
            }

            // Audit tables keep their contract fields in the diff, because their columns must
            // mirror the audited table.
            bool isNewCoreAuditTable = AuditHistoryTableMetadata.IsAuditTableRef(NewTable.TableRef);

            HashSet<string> oldFieldSet = new HashSet<string>(oldFields.Keys);
            HashSet<string> newFieldSet = new HashSet<string>(newFields.Keys);

            // Exclude soft stored fields from schema change procedure, including soft stored related contract fields
            foreach (var fn in oldFields.Keys)
            {
                var of = oldFields[fn];
                // && binds tighter than ||, so a field is excluded when it is non-stored and not a
                // link field, or when it is a contract field outside an audit table, or when it
                // belongs to the base. Example: a non-stored link field stays in the set.
                if (!of.Stored && !of.IsLinkField() || of.IsContractField && !isNewCoreAuditTable || existingNonContractFields.Contains(fn))
                {
                    oldFieldSet.Remove(fn);
                }
            }
            foreach (var fn in newFields.Keys)
            {
                var nf = newFields[fn];
                if (!nf.Stored && !nf.IsLinkField() || nf.IsContractField && !isNewCoreAuditTable || existingBaseObjFields.Contains(fn))
                {
                    newFieldSet.Remove(fn);
                }
            }

            foreach (var fn in newFieldSet)
            {
                var nf = newFields[fn];
                // May switch the field and its ID field to free text before the validated-field
                // test below, which then sees the new FieldType.
                ConvertValidatedToSimpleFields(nf, newFields, oldFields, newValidatedFields, oldValidatedFields);

                // check what fields are changed to validated field after save to meta, in case a validator field is added.
                // 1) set number fields to non-number fields, 2) set original existing fields to version column to NULL
                // 3) add constraints on validated id fields 
                if (nf.IsValidatedField() && !nf.IsValidatedIdField() && !nf.IsCurrencyField() && !isNewCoreAuditTable)
                {
                    NonCurrencyNonIdValidatedFields.Add(fn);
                }

                if(nf.Unique)
                {
                    UniqueFields.Add(fn);
                }
                // Present on both sides, so it is removed from the old set and only a property
                // change makes it an update.
                if (oldFieldSet.Contains(fn))
                {
                    var of = oldFields[fn];
                    oldFieldSet.Remove(fn);
                    if (nf.DataType == DBDataType.Encrypted)
                    {
                        EncryptionFieldsExisted.Add(fn);
                    }
                    else if (nf.DataType == DBDataType.Encrypted_DefaultPK)
                    {
                        EncryptionFieldsExisted.Add(fn);
                    }

                    var isLocChanged = !(of.IsLocalizable == nf.IsLocalizable);
                    // Only properties that affect the column count as an update. A change in
                    // localizability also counts, and a field that stays localizable is also
                    // recorded as a localized update.
                    if (of.DataType != nf.DataType || of.Length != nf.Length || of.Scale != nf.Scale || of.Nullable != nf.Nullable || isLocChanged || of.Link != nf.Link)
                    {
                        FieldsToUpdate.Add(fn);
                        if (nf.IsLocalizable && !isLocChanged)
                        {
                            LocalizedFieldsToUpdate.Add(fn);
                        }
                    }

                    // A field that switches localization is recorded as a localized add or delete
                    // rather than a localized update.
                    if (isLocChanged)
                    {
                        if (of.IsLocalizable)
                        {
                            LocalizedFieldsToDelete.Add(fn);
                        }
                        else
                        {
                            LocalizedFieldsToAdd.Add(fn);
                        }
                    }
                }
                else
                {
                    // Only in the new set, so it becomes a new column. Encrypted types are tracked
                    // so a key is required for them.
                    if (nf.DataType == DBDataType.Encrypted)
                    {
                        EncryptionFieldsNew.Add(fn);
                    }
                    else if (nf.DataType == DBDataType.Encrypted_DefaultPK)
                    {
                        EncryptionFieldsNew.Add(fn);
                    }
                    FieldsToAdd.Add(fn);
                    if (nf.IsLocalizable)
                    {
                        LocalizedFieldsToAdd.Add(fn);
                    }
                }
            }

            // Old names left after the loop above have no match in the new set and become
            // deletions, together with their localization data.
            foreach (var fn in oldFieldSet)
            {
                var of = oldFields[fn];
                FieldsToDelete.Add(fn);

                if (of.IsLocalizable)
                {
                    LocalizedFieldsToDelete.Add(fn);
                }
            }
        }

        /// <summary>
        /// Builds the field list copied onto contract views: all of FieldsToUpdate, plus fields
        /// present in both versions whose descriptive properties differ while both stay stored.
        /// Description, display name, FRS ownership and annotations are ignored for this test.
        /// </summary>
        private void FindChangedFieldsToApplyMember()
        {
            FieldsToUpdateMember.AddRange(FieldsToUpdate);

            Dictionary<string, FieldMetaData> oldFields = new Dictionary<string, FieldMetaData>();
            Dictionary<string, FieldMetaData> newFields = new Dictionary<string, FieldMetaData>();
            if (OldTable != null && OldTable.Fields != null && OldTable.Fields.Any())
            {
                oldFields = OldTable.Fields;
            }
            if (NewTable != null && NewTable.Fields != null && NewTable.Fields.Any())
            {
                newFields = NewTable.Fields;
            }

            // Do not check those mandatory consolidated fields that are excluded from UI.
            // They will be updated on contract view processing automatically on save base .
            foreach (var key in newFields.Keys)
            {
                if (oldFields.Keys.Contains(key) && !FieldsToUpdate.Contains(key))
                {
                    var oldField = oldFields[key];
                    var newField = newFields[key];
                    if (!IsSameFieldExcludeDataType(oldField, newField, false, true)
                        && oldField.Stored && newField.Stored)
                    {
                        FieldsToUpdateMember.Add(key);
                    }
                }
            }
        }

        /// <summary>
        /// Full field equality: column properties (optionally without length), localization, and
        /// the descriptive checks of IsSameFieldExcludeDataType.
        /// ValidateChangesInAddedFieldsInMember passes includeFieldLength false to spot a match
        /// that differs only in length.
        /// </summary>
        private static bool IsSameFieldProperty(FieldMetaData fieldOne, FieldMetaData fieldTwo, bool excludeUnique = false, bool excludeForMember = false, bool includeFieldLength = true)
        {
            return fieldOne.DataType == fieldTwo.DataType
                && (!includeFieldLength || fieldOne.Length == fieldTwo.Length)
                && fieldOne.Scale == fieldTwo.Scale
                && fieldOne.Nullable == fieldTwo.Nullable
                && fieldOne.IsLocalizable == fieldTwo.IsLocalizable
                && IsSameFieldExcludeDataType(fieldOne, fieldTwo, excludeUnique, excludeForMember);
        }

        /// <summary>
        /// Compares descriptive properties. Format and Link are compared only when both sides are
        /// non-null, so a value on one side and null on the other counts as equal. excludeForMember
        /// skips description, display name, FRS ownership and annotations.
        /// </summary>
        private static bool IsSameFieldExcludeDataType(FieldMetaData fieldOne, FieldMetaData fieldTwo, bool excludeUnique = false, bool excludeForMember = false)
        {
            return (excludeForMember || fieldOne.Description == fieldTwo.Description)
                && fieldOne.DesignerName == fieldTwo.DesignerName
                && (excludeForMember || fieldOne.DisplayName == fieldTwo.DisplayName)
                && fieldOne.FieldType == fieldTwo.FieldType
                && fieldOne.HideFromUI == fieldTwo.HideFromUI
                && fieldOne.IsCommonlyUsed == fieldTwo.IsCommonlyUsed
                && (excludeForMember || fieldOne.IsFrsOwned == fieldTwo.IsFrsOwned)
                && fieldOne.IsInternal == fieldTwo.IsInternal
                && fieldOne.SourceFieldName == fieldTwo.SourceFieldName
                && fieldOne.SourceTableRef == fieldTwo.SourceTableRef
                && fieldOne.Stored == fieldTwo.Stored
                && fieldOne.System == fieldTwo.System
                && (excludeUnique || fieldOne.Unique == fieldTwo.Unique)
                && fieldOne.CommonlySearched == fieldTwo.CommonlySearched
                && fieldOne.ComputeHash == fieldTwo.ComputeHash
                && (fieldOne.Format == null || fieldTwo.Format == null || fieldOne.Format.Equals(fieldTwo.Format)) //used to differentiate DateTime type
                && (fieldOne.Link == null || fieldTwo.Link == null || fieldOne.Link.Equals(fieldTwo.Link))
                && (excludeForMember || !IsFieldAnnotationChanged(fieldOne, fieldTwo));
        }

        /// <summary>
        /// Null and empty annotation dictionaries are treated alike. Otherwise the counts, then
        /// every key, then each value through Equals must match.
        /// </summary>
        private static bool IsFieldAnnotationChanged(FieldMetaData fieldOne, FieldMetaData fieldTwo)
        {
            var fieldOneAnnotationExist = fieldOne.Annotations != null && fieldOne.Annotations.Any();
            var fieldTwoAnnotationExist = fieldTwo.Annotations != null && fieldTwo.Annotations.Any();

            if (!fieldOneAnnotationExist && !fieldTwoAnnotationExist) return false;//if both null
            if (!fieldOneAnnotationExist || !fieldTwoAnnotationExist) return true;//if one null

            if (fieldOne.Annotations.Count != fieldTwo.Annotations.Count) return true;//if lengths are different
            foreach (var key in fieldOne.Annotations.Keys)
            {
                if (!fieldTwo.Annotations.Keys.Contains(key)) return true;
                if (!fieldOne.Annotations[key].Equals(fieldTwo.Annotations[key])) return true;
            }
            return false;
        }

        /// <summary>
        /// Diffs validated-field entries for the contract views. When both sides have entries it
        /// uses the name diff plus IsValidatedFieldChanged. When one side is empty every entry on
        /// the other side is an add or a delete.
        /// </summary>
        private void FindChangedValidatedFieldsToApplyMember()
        {
            Dictionary<string, ValidatedFieldMetaData> oldFields = new Dictionary<string, ValidatedFieldMetaData>();
            Dictionary<string, ValidatedFieldMetaData> newFields = new Dictionary<string, ValidatedFieldMetaData>();
            if (OldTable != null && OldTable.ValidatedFields != null && OldTable.ValidatedFields.Any())
            {
                oldFields = OldTable.ValidatedFields;
            }
            if (NewTable != null && NewTable.ValidatedFields != null && NewTable.ValidatedFields.Any())
            {
                newFields = NewTable.ValidatedFields;
            }

            if (!oldFields.Any() && !newFields.Any()) { return; } // Nothing to do since both lists are empty

            if (oldFields.Any() && newFields.Any())
            {
                var tup = BoMetadataController.FindDeletedAndNewItems(oldFields.Keys, newFields.Keys);
                // Replaces the constructor's sets with the diff result: Item1 holds deleted names
                // and Item2 new ones.
                ValidatedFieldsToDeleteFromMember = tup.Item1;
                ValidatedFieldsToAddToMember = tup.Item2;

                // Do not check those mandatory fields that are excluded from UI.
                // They will be updated on contract view processing automatically on save base .
                foreach (var key in oldFields.Keys)
                {
                    if (!ValidatedFieldsToDeleteFromMember.Contains(key))
                    {
                        var oldField = oldFields[key];
                        // A key that was not deleted is present in the new dictionary, so this
                        // lookup finds it.
                        var newField = newFields[key];
                        if (IsValidatedFieldChanged(oldField, newField))
                        {
                            ValidatedFieldsToUpdateMember.Add(key);
                        }
                    }
                }
            }
            else if (oldFields.Any()) // Means newFields is empty and no need to find difference
            {
                ValidatedFieldsToDeleteFromMember.AddRange(oldFields.Keys);
            }
            else // Means oldFields is empty and no need to find difference
            {
                ValidatedFieldsToAddToMember.AddRange(newFields.Keys);
            }

        }

        /// <summary>
        /// Changed when the validator, the ID field or the state-transition flag differs, or when
        /// the conditions differ. Two conditions are compared with ExpressionEquals, two nulls are
        /// equal, and a single null counts as changed.
        /// </summary>
        private bool IsValidatedFieldChanged(ValidatedFieldMetaData oldField, ValidatedFieldMetaData newField)
        {
            if (oldField.ValidatorRef != newField.ValidatorRef
                || oldField.ValidatedIdFieldRef != newField.ValidatedIdFieldRef
                || oldField.IsStateTransition != newField.IsStateTransition)
            {
                return true;
            }

            if (oldField.Condition != null && newField.Condition != null) { return !oldField.Condition.ExpressionEquals(newField.Condition); }
            else if (oldField.Condition == null && newField.Condition == null) { return false; } //equals when both are null
            return true; // If the another condition is null and other condition is not null
        }


        /// <summary>
        /// Index diff. A type change or a rebuilt composite view replaces the sets wholesale,
        /// discarding anything added earlier. SimpleToCompositeView adds all new indexes and
        /// deletes old non-primary ones. CompositeViewToSimple only adds. A view column change adds
        /// every new index and deletes every old one, since the view is rebuilt. Otherwise indexes
        /// are matched by name.
        /// </summary>
        private void FindChangedIndexes()
        {
            Dictionary<string, IndexMetaData> oldIndexes = new Dictionary<string, IndexMetaData>();
            Dictionary<string, IndexMetaData> newIndexes = new Dictionary<string, IndexMetaData>();
            if (OldTable != null && OldTable.Indexes != null && OldTable.Indexes.Any())
            {
                oldIndexes = OldTable.Indexes;
            }
            if (NewTable != null && NewTable.Indexes != null && NewTable.Indexes.Any())
            {
                newIndexes = NewTable.Indexes;
            }

            var schemaChanged = false;
            if (ObjectTypeChangeType == ObjectTypeChangeType.SimpleToCompositeView)
            {
                schemaChanged = true;
                IndexesToAdd = new HashSet<string>(newIndexes.Keys);
                IndexesToDelete = new HashSet<string>(oldIndexes.Values.Where(i => !i.IsPrimaryKey).Select(i => i.IndexName));
            }
            else if (ObjectTypeChangeType == ObjectTypeChangeType.CompositeViewToSimple)
            {
                schemaChanged = true;
                IndexesToAdd = new HashSet<string>(newIndexes.Keys);
            }
            else if (NewTable.ObjectType == ObjectType.CompositeView && IsColumnSchemaChangedForCompositeView())
            {
                schemaChanged = true;
                IndexesToAdd = new HashSet<string>(newIndexes.Keys);
                IndexesToDelete = new HashSet<string>(oldIndexes.Keys);
            }

            // Match by name: differing definitions, or an index over a column in FieldsToUpdate,
            // become updates. Example: an unchanged index on Name is still updated when Name's
            // length grows from 50 to 100. This requires the field diff to run first.
            if (!schemaChanged)
            {
                // old indexes are initially assumed to be all deleted unless matching by name is found in the new indexes
                var oldIndexSet = new HashSet<string>(oldIndexes.Keys);
                foreach (var indexName in newIndexes.Keys)
                {
                    if (oldIndexes.ContainsKey(indexName))
                    {
                        var of = oldIndexes[indexName];
                        var nf = newIndexes[indexName];

                        oldIndexSet.Remove(indexName);
                        if (!of.Equals(nf) || IsColumnAlteredInIndex(nf))
                        {
                            IndexesToUpdate.Add(indexName);
                        }
                    }
                    else
                    {
                        IndexesToAdd.Add(indexName);
                    }
                }

                IndexesToDelete.AddRange(oldIndexSet);
            }

            // Key ordinals are renumbered whenever an index will be created or rebuilt.
            if (IndexesToAdd.Any() || IndexesToUpdate.Any())
            {
                FixIndexKeyOrdinal();
            }
        }

        /// <summary>
        /// FieldsToUpdate ignores case, so the index's FieldRef spelling does not matter.
        /// </summary>
        private bool IsColumnAlteredInIndex(IndexMetaData newIndex)
        {
            foreach (var newField in newIndex.Fields)
            {
                if (FieldsToUpdate.Contains(newField.FieldRef))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Numbers the key columns 1..n in list order for every index to add or update, and leaves
        /// included columns alone. Example: [A key, B included, C key] gives A=1 and C=2. Each name
        /// must exist in NewTable.Indexes, because a missing key throws KeyNotFoundException.
        /// </summary>
        private void FixIndexKeyOrdinal()
        {
            foreach (var indexRef in IndexesToAdd)
            {
                var index = NewTable.Indexes[indexRef];
                var ordinal = 1;
                foreach (var f in index.Fields)
                {
                    if (!f.Included)
                    {
                        f.KeyOrdinal = ordinal++;
                    }
                }
            }

            foreach (var indexRef in IndexesToUpdate)
            {
                var index = NewTable.Indexes[indexRef];
                var ordinal = 1;
                foreach (var f in index.Fields)
                {
                    if (!f.Included)
                    {
                        f.KeyOrdinal = ordinal++;
                    }
                }
            }
        }

        /// <summary>
        /// First prunes deleted fields and relationships from NewTable's audited list, editing
        /// NewTable itself, so the diff below sees them as removed. It then compares old and new
        /// audited entries by name.
        /// </summary>
        private void FindChangedAuditFields()
        {
            if (!AuditHistoryTableMetadata.IsAuditTableRef(NewTable.TableRef))
            {
                if(NewTable.AuditedFieldsAndRelationships != null)
                {
                    foreach (var f in FieldsToDelete)
                    {
                        if (NewTable.AuditedFieldsAndRelationships.Contains(f))
                        {
                            NewTable.AuditedFieldsAndRelationships.Remove(f);
                        }
                    }

                    foreach (var r in RelationshipsToDelete)
                    {
                        if (NewTable.AuditedFieldsAndRelationships.Contains(r))
                        {
                            NewTable.AuditedFieldsAndRelationships.Remove(r);
                        }
                    }
                }
            }

            HashSet<string> oldAudits = new HashSet<string>();
            if (OldTable != null && OldTable.AuditedFieldsAndRelationships != null && OldTable.AuditedFieldsAndRelationships.Any())
            {
                oldAudits = new HashSet<string>(OldTable.AuditedFieldsAndRelationships);
            }

            HashSet<string> newAudits = new HashSet<string>();
            if (NewTable != null && NewTable.AuditedFieldsAndRelationships != null && NewTable.AuditedFieldsAndRelationships.Any())
            {
                newAudits = new HashSet<string>(NewTable.AuditedFieldsAndRelationships);
            }

            foreach (string newAudit in newAudits)
            {
                if (oldAudits.Contains(newAudit))
                {
                    oldAudits.Remove(newAudit);
                    // Only plain field names are checked for an update; names containing "." are
                    // skipped. An entry is updated when it became localizable or its column
                    // changed.
                    if (!newAudit.Contains(".") && (LocalizedFieldsToAdd.Contains(newAudit) || LocalizedFieldsToAdd.Contains(newAudit) || FieldsToUpdate.Contains(newAudit)))
                    {
                        AuditFieldsToUpdate.Add(newAudit);
                    }

                }
                else
                {
                    AuditFieldsToAdd.Add(newAudit);
                }
            }

            // Old entries that were not matched above are no longer audited.
            AuditFieldsToDelete.AddRange(oldAudits);
        }

        /// <summary>
        /// Decides the full-text drop, create and changed flags. An index counts as present only
        /// when it is non-null with at least one field. Absent before and present now means create;
        /// present before and absent now means drop. Present on both sides means rebuild after a
        /// type change or an updated column; otherwise a field-by-field comparison sets the changed
        /// flag, which also forces a rebuild.
        /// </summary>
        private void FindFtsIndexChange()
        {
            FullTextSearchIndexMetaData newFtsIndex = NewTable.FullTextSearchIndex;
            var oldHasFts = OldTable != null && OldTable.FullTextSearchIndex != null
                && OldTable.FullTextSearchIndex.Fields != null && OldTable.FullTextSearchIndex.Fields.Any();

            var newHasFts = newFtsIndex != null && newFtsIndex.Fields != null && newFtsIndex.Fields.Any();
            if (!oldHasFts && !newHasFts)
            {
                return;
            }

            // A type change with a new index sets create here. The checks below still run and can
            // also set the drop flag.
            if (ObjectTypeChangeType != ObjectTypeChangeType.None)
            {
                // Simple to Composite View. Full recreation. Base table will be handled via operations for base composite view table
                if (newHasFts)
                {
                    ToDropFtsIndexBeforeTransaction = false;
                    ToCreateFtsIndexAfterTransaction = true;
                    IsFtsIndexChanged = true;
                }
            }

            if (!oldHasFts)// Create new
            {
                ToDropFtsIndexBeforeTransaction = false;
                ToCreateFtsIndexAfterTransaction = true;
                IsFtsIndexChanged = true;
            }
            else if (!newHasFts) // Drop
            {
                ToDropFtsIndexBeforeTransaction = true;
                ToCreateFtsIndexAfterTransaction = false;
                IsFtsIndexChanged = true;
            }
            else
            {

                if (ObjectTypeChangeType != ObjectTypeChangeType.None)
                {
                    ToDropFtsIndexBeforeTransaction = true;
                }
                else
                {
                    foreach (var f in OldTable.FullTextSearchIndex.Fields) // field update may shrink the length that cannot be done in alter
                    {
                        if (FieldsToUpdate.Contains(f.Key))
                        {
                            ToDropFtsIndexBeforeTransaction = true;
                            break;
                        }
                    }
                }
                // Any field is updated. Recreate to be safe
                if (ToDropFtsIndexBeforeTransaction) // Full recreation. Member fts changes may be handled via operations for contracts within base composite view table
                {
                    ToCreateFtsIndexAfterTransaction = true;
                }
                else
                {
                    // Compares the field lists. Example: the same two fields, but one now has a
                    // different LanguageTerm, counts as changed and leads to drop plus create.
                    if (OldTable.FullTextSearchIndex.Fields.Count != newFtsIndex.Fields.Count)
                    {
                        IsFtsIndexChanged = true;
                    }
                    else
                    {
                        foreach (var keyF in OldTable.FullTextSearchIndex.Fields.Keys)
                        {
                            if (!newFtsIndex.Fields.ContainsKey(keyF))
                            {
                                IsFtsIndexChanged = true;
                                break;
                            }
                            else
                            {
                                var oldF = OldTable.FullTextSearchIndex.Fields[keyF];
                                var newF = newFtsIndex.Fields[keyF];
                                if (oldF.LanguageTerm != newF.LanguageTerm || oldF.TypeColumn != newF.TypeColumn)
                                {
                                    IsFtsIndexChanged = true;
                                    break;
                                }
                                // A field that switched localization has a different column set
                                // behind it, so the full-text index is treated as changed.
                                if (LocalizedFieldsToAdd.Contains(keyF) || LocalizedFieldsToDelete.Contains(keyF))
                                {
                                    IsFtsIndexChanged = true;
                                    break;
                                }
                            }
                        }
                    }


                    if (IsFtsIndexChanged) // Drop Old and create new ones. Member fts changes will be handled via operations for contracts within base composite view table
                    {
                        ToDropFtsIndexBeforeTransaction = true;
                        ToCreateFtsIndexAfterTransaction = true;
                    }
                }
            }
        }
        /// <summary>
        /// Matches relationships by key and uses BusinessObjectCtrl.IsEqual to find updates. The
        /// unmatched old keys replace RelationshipsToDelete. When both sides are empty, the
        /// constructor's empty sets stay in place.
        /// </summary>
        private void FindChangedRelationships()
        {
            Dictionary<string, RelationshipMetaData> oldRelationship = new Dictionary<string, RelationshipMetaData>();
            Dictionary<string, RelationshipMetaData> newRelationship = new Dictionary<string, RelationshipMetaData>();
            if (OldTable != null && OldTable.Relationships != null && OldTable.Relationships.Any())
            {
                oldRelationship = OldTable.Relationships;
            }
            if (NewTable != null && NewTable.Relationships != null && NewTable.Relationships.Any())
            {
                newRelationship = NewTable.Relationships;
            }

            if (!oldRelationship.Any() && !newRelationship.Any())
            {
                return;
            }

            var oldRelSet = new HashSet<string>(oldRelationship.Keys);
            foreach (var key in newRelationship.Keys)
            {
                if (oldRelationship.Keys.Contains(key))
                {
                    oldRelSet.Remove(key);
                    var orshj = oldRelationship[key];
                    var onshj = newRelationship[key];
                    if (!BusinessObjectCtrl.IsEqual(orshj, onshj))
                    {
                        RelationshipsToUpdate.Add(key);
                    }
                }
                else
                {
                    RelationshipsToAdd.Add(key);
                }
            }
            RelationshipsToDelete = oldRelSet;
        }
        #region ValidateChanges
        /// <summary>
        /// Main Path!
        /// </summary>
        public bool ValidateChanges(ISessionContext context, IConnection connection, DataLayer.SourceInfo source
            , Dictionary<string, string> convFields, bool isAdminUi, bool preValidate)
        {

            // Main validation. The checks before the shared result variable return at the first
            // failure. After that every validator runs, because &= on bool does not short-circuit,
            // so all their errors are collected in one pass. Group bases and member objects need a
            // type selector field.
            if (NewTable.ObjectType == ObjectType.GroupObject || NewTable.ObjectType == ObjectType.MemberObject)
            {
                if (string.IsNullOrEmpty(NewTable.TypeSelectorFieldRef))
                {
                    Result.AddError(S._S("Type Selector field can not be blank for group base object or subtypes."));
                    return false;
                }
            }

            if (isAdminUi)
            {
                if (!ValidateChangesForAdminUi())
                {
                    return false;
                }
            }

            // Deleting application-critical fields is checked only for existing objects that are
            // not being removed, outside release upgrades, and when the session lacks the
            // ExtendedSchemaAccess bit. The bitwise AND isolates that bit from the other perks.
            if (!IsNewBusinessObject && !IsDeletingBusinessObject && FieldsToDelete.Any() && !source.ReleaseUpgrade
                && ((int)context.SessionPerks() & (int)SessionPerks.ExtendedSchemaAccess) != (int)SessionPerks.ExtendedSchemaAccess)
            {
                if (!ValidateChangesInDeletedField(source))
                {
                    return false;
                }
            }

            try
            {
                // Any exception from the general validator becomes an error message and stops
                // validation.
                BusinessObjectValidator.Validate(NewTable, context, connection);
            }
            catch (Exception ex)
            {
                Result.AddError(ex.Message);
                return false;
            }

            bool result = true;

            #region PreValidation
            if (preValidate)
            {
                // The HTML conversion check only adds warnings, so it never makes the result
                // false.
                result = ValidateChangesInFieldConversionToHtml(convFields);
            }
            #endregion PreValidation
            result &= ValidateChangesForFieldNumber(context, connection, source);
            result &= ValidateChangesInAddedFieldsInMember(isAdminUi);
            result &= ValidateChangesInIndex();
            result &= ValidateChangesInFtsIndex();
            result &= ValidateChangesInAuditField();
            result &= ValidateChangesInAddedAndUpdatedField(context);
            result &= ValidateChangesInRelationship(context, connection);
            result &= ValidateChangesInEncryptedFields(connection);
            result &= ValidateChangesInValidatedField(context, connection);
            result &= ValidateChangesInExternalBo();

            // Deleted fields and relationships are checked for references from other tables for
            // admin changes, and for release upgrades only when the reverse index has been
            // populated. OpsConsole changes are never checked.
            if (source.Source != ChangeLogger.OpsConsole)
            {
                if (source.Source == ChangeLogger.AdminUi
                    || (source.Source == ChangeLogger.ReleaseUpgrade && MetaDataReverseIndex.IsPopulated(context, connection)))
                {
                    result &= ValidatedChangesInReferenceDeletion(context, connection);
                }
            }
            return result;
        }

        /// <summary>
        /// Admin-only rules: pure validation objects must be standard objects, and a member's type
        /// selector cannot change. Schema work on a table above the configured row limit is
        /// refused, for the table itself and for its audit table.
        /// </summary>
        private bool ValidateChangesForAdminUi()
        {
            if (NewTable.ObjectType != ObjectType.StandardBO && NewTable.PureValidationObject)
            {
                Result.AddError(S._S("This type of business object {0} cannot be flagged as Pure Validation Object.", NewTable.ObjectType));
                return false;
            }

            if (NewTable.ObjectType == ObjectType.MemberObject && OldTable != null && OldTable.TypeSelectorFieldRef != NewTable.TypeSelectorFieldRef)
            {
                Result.AddError(S._S("Cannot change Type Selector from {0} to {1} in member object.", OldTable.TypeSelectorFieldRef, NewTable.TypeSelectorFieldRef));
                return false;
            }

            if (!FieldsToAdd.Any() && !FieldsToUpdate.Any() && !IndexesToAdd.Any() && !IndexesToUpdate.Any()
             && !AuditFieldsToAdd.Any() && !AuditFieldsToUpdate.Any())
            {
                return true;
            }
            else
            {
                long schemaMaxRecordCount = 0;
                if ((FieldsToAdd.Any() || FieldsToUpdate.Any() || IndexesToAdd.Any() || IndexesToUpdate.Any()))
                {
                    if (ExistingRecordCountOnDemand > 0)
                    {
                        // If the setting is missing or not a number, TryParse leaves 0, so any
                        // table with rows is refused. Example: limit 1000000 and 1500000 rows
                        // gives an error.
                        long.TryParse(ConfigurationManager.AppSettings.Get("LimitSchemaChangesForAboveNRows"), out schemaMaxRecordCount);
                        if (ExistingRecordCountOnDemand > schemaMaxRecordCount)
                        {
                            Result.AddError(S._S("Table '{0}' record count {1:N0} exceeds the maximum allowed ({2:N0}) " +
                                "for operations requiring changes in table schema. Please contact support to assist on schema changes for this object.",
                                NewTable.TableName, ExistingRecordCountOnDemand, schemaMaxRecordCount));
                            return false;
                        }
                    }
                }

                // The audit table's change is checked only when RelatedBoChanges already holds it,
                // so its result depends on the audit sync running before validation.
                if (!AuditHistoryTableMetadata.IsAuditTableRef(NewTable.TableRef))
                {
                    var auditRef = AuditHistoryTableMetadata.GetAuditTableRef(NewTable.TableName);
                    if (RelatedBoChanges.ContainsKey(auditRef))
                    {
                        var auditBoChange = RelatedBoChanges[auditRef];
                        if (auditBoChange.ExistingRecordCountOnDemand > 0)
                        {
                            if (auditBoChange.FieldsToAdd.Any() || auditBoChange.FieldsToUpdate.Any() ||
                             auditBoChange.IndexesToAdd.Any() || auditBoChange.IndexesToUpdate.Any())
                            {
                                // The limit is read here only if the table's own check did not
                                // already read it.
                                if (schemaMaxRecordCount == 0)
                                {
                                    long.TryParse(ConfigurationManager.AppSettings.Get("LimitSchemaChangesForAboveNRows"), out schemaMaxRecordCount);
                                }

                                if (auditBoChange.ExistingRecordCountOnDemand > schemaMaxRecordCount)
                                {
                                    Result.AddError(S._S("Table '{0}' record count {1:N0} exceeds the maximum allowed ({2:N0}) "
                                        + "for operations requiring changes in table schema. Please contact support to assist on schema changes for this object.",
                                        auditRef, auditBoChange.ExistingRecordCountOnDemand, schemaMaxRecordCount));
                                    return false;
                                }
                            }
                        }
                    }
                }

                return true;
            }
        }


        /// <summary>
        /// Only check if all fields in meta table are far related tables. 
        /// It is expectd that query tool and tracking system will verify if the fields in the meta are actual ones or not.
        /// </summary>
        private bool ValidatedChangesInReferenceDeletion(ISessionContext context, IConnection connection)
        {
            // Runs the reference check against a separate result so its own errors can be
            // detected. All of its messages are then merged into the shared result. Designer names
            // for deleted relationships come from OldTable.
            bool result = true;
            if (FieldsToDelete.Any() || RelationshipsToDelete.Any())
            {
                DBMaintain.SyncResult innerResult = new DBMaintain.SyncResult();
                ValidateOnSave2 validator = new ValidateOnSave2(context, connection, innerResult);
                Dictionary<string, string> deletingRelationship = new Dictionary<string, string>();
                if (RelationshipsToDelete.Any() && OldTable != null && OldTable.Relationships != null)
                {
                    foreach (var rel in RelationshipsToDelete)
                    {
                        deletingRelationship.Add(rel, OldTable.Relationships[rel].DesignerName);
                    }

                }

                validator.CheckReferencesInRelatedTables(NewTable, FieldsToDelete, deletingRelationship);
                if (innerResult.Errors.Any())
                {
                    result = false;
                }
                Result.AddErrors(innerResult.Errors);
                Result.AddWarnings(innerResult.Warnings);
                Result.AddDebugInformation(innerResult.DebugInformation);
            }
            return result;
        }

        private bool ValidateChangesForFieldNumber(ISessionContext context, IConnection connection, DataLayer.SourceInfo sourceInfo)
        {
            // Checked only when fields are being added overall. All non-contract fields of
            // NewTable are counted, stored or not. Example: with a limit of 500, 501 non-contract
            // fields is an error.
            if (!sourceInfo.ReleaseUpgrade && FieldsToAdd.Count > FieldsToDelete.Count)
            {
                var fieldNumberLimit = BusinessObjectCtrl.GetMaxFieldsNumber(context);
                if (NewTable.Fields.Values.Count(f => !f.IsContractField) > fieldNumberLimit)
                {
                    Result.AddError(S._S("You have reached the maximum number of fields ({0}) supported by the product. You cannot add more fields. You can use additional 1:1 related tables for extensions.", fieldNumberLimit));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// FRS-owned or system fields cannot be deleted, except component fields and names ending
        /// in "_Valid". While a patch is being applied or validated, such a field only raises a
        /// warning and is taken out of FieldsToDelete, so it survives. Otherwise it is an error.
        /// </summary>
        private bool ValidateChangesInDeletedField(DataLayer.SourceInfo source)
        {
            bool result = true;
            var fieldsNotToDelete = new HashSet<string>();

            foreach (var fieldRef in FieldsToDelete)
            {
                var field = OldTable.Fields[fieldRef];
                if (field.IsFrsOwned || field.System)
                {
                    if (!field.IsComponentField() && !fieldRef.EndsWith("_Valid", StringComparison.OrdinalIgnoreCase))
                    {
                        if (source.PatchContext == ChangeLogger.PatchContextApply || source.PatchContext == ChangeLogger.PatchContextValidate)
                        {
                            fieldsNotToDelete.Add(fieldRef);
                            Result.AddWarning(S._S("Field \"{0}\" in business object \"{1}\" cannot be deleted as it is application critical field.", fieldRef, OldTable.TableRef), TransactionalCode.OperationNotPermitted);
                        }
                        else
                        {
                            Result.AddError(S._S("Field \"{0}\" in business object \"{1}\" cannot be deleted as it is application critical field.", fieldRef, OldTable.TableRef), TransactionalCode.OperationNotPermitted);
                            result = false;
                        }
                    }
                }
            }

            if (fieldsNotToDelete.Any())
            {
                // The set is trimmed after the loop, because removing entries while enumerating
                // the HashSet would throw.
                FieldsToDelete.RemoveWhere(f => fieldsNotToDelete.Contains(f));
            }

            return result;
        }

        /// <summary>
        /// New indexes may use only existing, stored fields of indexable types. Updated indexes
        /// also accept NText and LongText as included columns. Primary keys, names of the form
        /// "PK_" plus the table name, and a composite view's "CL_" index cannot be deleted unless
        /// the whole view is being dropped. Unique fields need a unique index.
        /// </summary>
        private bool ValidateChangesInIndex()
        {
            bool result = true;
            foreach (var indexName in IndexesToAdd)
            {
                foreach (var f in NewTable.Indexes[indexName].Fields)
                {
                    if (!NewTable.Fields.ContainsKey(f.FieldRef))
                    {
                        Result.AddError(S._S("Index \"{0}\" uses non-existing field \"{1}\" in \"{2}\" business object",
                        indexName, f.FieldRef, NewTable.TableRef), TransactionalCode.BusinessObjectDoesNotExist);
                        result = false;
                    }
                    else
                    {
                        var field = NewTable.Fields[f.FieldRef];
                        if (!field.Stored)
                        {
                            Result.AddError(S._S("Index \"{0}\" uses non-stored field \"{1}\" in \"{2}\" business object",
                            indexName, f.FieldRef, NewTable.TableRef), TransactionalCode.BusinessObjectDoesNotExist);
                            result = false;
                        }
                        else if (field.DataType == DBDataType.NText || field.DataType == DBDataType.LongText
                            || field.DataType == DBDataType.Binary || field.DataType == DBDataType.Image
                            || field.DataType == DBDataType.Encrypted_DefaultPK || field.DataType == DBDataType.VarBinary
                            || field.DataType == DBDataType.Json)
                        {
                            //Non-includable types
                            Result.AddError(S._S("Field {0} is not allowed in index {1} because of its type - {2}", f.FieldRef, indexName, field.DataType));
                            result = false;
                        }
                    }
                }
            }

            foreach (var indexName in IndexesToUpdate)
            {
                foreach (var f in NewTable.Indexes[indexName].Fields)
                {
                    if (!NewTable.Fields.ContainsKey(f.FieldRef))
                    {
                        Result.AddError(S._S("Index \"{0}\" uses non-existing field \"{1}\" in \"{2}\" business object",
                            indexName, f.FieldRef, NewTable.TableRef), TransactionalCode.BusinessObjectDoesNotExist);
                        result = false;
                    }
                    else
                    {
                        var field = NewTable.Fields[f.FieldRef];
                        if (!field.Stored)
                        {
                            Result.AddError(S._S("Index \"{0}\" uses non-stored field \"{1}\" in \"{2}\" business object",
                                indexName, f.FieldRef, NewTable.TableRef), TransactionalCode.BusinessObjectDoesNotExist);
                            result = false;
                        }
                        else if (((field.DataType == DBDataType.NText || field.DataType == DBDataType.LongText) && !f.Included)
                            || field.DataType == DBDataType.Binary || field.DataType == DBDataType.Image || field.DataType == DBDataType.Encrypted_DefaultPK
                            || field.DataType == DBDataType.VarBinary || field.DataType == DBDataType.Json)
                        {
                            //Non-includable types
                            Result.AddError(S._S("Field {0} is not allowed in index {1} because of its type - {2}", f.FieldRef, indexName, field.DataType));
                            result = false;
                        }
                    }
                }
            }

            if (OldTable != null && OldTable.Indexes != null && !ToDropCompositeView)
            {
                foreach (var indexName in IndexesToDelete)
                {
                    if (OldTable.Indexes.ContainsKey(indexName))
                    {
                        if (OldTable.Indexes[indexName].IsPrimaryKey || indexName == "PK_" + NewTable.TableName)
                        {
                            Result.AddError("Cannot delete the primary key " + indexName);
                            result = false;
                        }
                        if (NewTable.ObjectType == ObjectType.CompositeView && indexName == "CL_" + NewTable.TableName)
                        {
                            Result.AddError("Cannot delete the Composite View's cluster index " + indexName);
                            result = false;
                        }
                    }
                }
            }

            // Mandatory and unique index changes may appear during validation in FieldMetaData section checking above, thus
            // quick check before proceeding to unique index validation
            if (!UniqueFields.Any())
            {
                return result;
            }

            if (NewTable.Indexes == null)
            {
                Result.AddError(S._S("Missing unique index for unique field(s)"));
                return false;
            }

            // Unique filed might be in both indexs or just one index. Combine it
            HashSet<string> uniqueSet = new HashSet<string>();
            // Only unique indexes with a single column count as coverage for a unique field.
            // Example: a unique index on [Code] covers Code, while a unique index on (Code, Type)
            // does not.
            foreach (var indexName in NewTable.Indexes.Keys)
            {
                var index = NewTable.Indexes[indexName];
                if (index.Unique && index.Fields.Count <= 1)
                {
                    uniqueSet.Add(index.Fields[0].FieldRef);
                }
            }

            //Verify if any unique field exists it has to have corresponding unique index
            foreach (var uF in UniqueFields)
            {
                // Fields that are unique but unchanged are not checked, so existing definitions
                // are never rejected here.
                if (FieldsToAdd.Contains(uF) || FieldsToUpdate.Contains(uF))
                {
                    if (!uniqueSet.Contains(uF))
                    {
                        Result.AddError(S._S("Missing unique index for unique field {0} "), uF);
                        result = false;
                    }
                }
            }

            return result;
        }

        private bool ValidateChangesInFtsIndex()
        {
            bool result = true;
            // Runs only when the full-text definition changed. A field that is missing from a
            // group base or member raises only a warning, since the field may exist elsewhere in
            // the group. Otherwise the field must exist, be stored and have a data type that can
            // be full-text indexed.
            if (IsFtsIndexChanged && NewTable.FullTextSearchIndex != null)
            {
                foreach (var ff in NewTable.FullTextSearchIndex.Fields)
                {
                    if (!FtsFieldsToExcludeFromValidation.Contains(ff.Key))
                    {
                        if (!NewTable.Fields.ContainsKey(ff.Key))
                        {
                            if (NewTable.IsGroupBase() || NewTable.IsGroupMember())
                            {
                                Result.AddWarning(S._S("Group Object {0} has Full Text Index with possible non-existing field {1}",
                                    NewTable.TableRef, ff.Key));
                                continue;
                            }
                            Result.AddError(S._S("Business Object \"{0}\" Full Text Index uses non-existing field \"{1}\"",
                            NewTable.TableRef, ff.Key), TransactionalCode.BusinessObjectDoesNotExist);
                            result = false;

                        }
                        else
                        {
                            FieldMetaData f = NewTable.Fields[ff.Key];
                            if (!f.Stored)
                            {
                                Result.AddError(S._S("Business Object \"{0}\" Full Text Index uses non-stored field \"{1}\"",
                                            NewTable.TableRef, ff.Key), TransactionalCode.BusinessObjectDoesNotExist);
                                result = false;
                            }
                            else if (!f.DataType.IsFTSIndexType())
                            {
                                Result.AddError(S._S("Object {0} Full Text Index cannot have field {1} of data type - {2}",
                                  NewTable.TableRef, ff.Key, f.DataType));
                                result = false;
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Each audited entry must be a field or a relationship. Fields must be stored and must not
        /// be link fields. Blank entries only raise a warning and are skipped later by the audit
        /// sync.
        /// </summary>
        private bool ValidateChangesInAuditField()
        {
            bool result = true;
            foreach (var f in AuditFieldsToAdd)
            {
                if (f == "")
                {
                    Result.AddWarning(S._S("Cannot add blank field in the AuditFieldsAndRelationships"));
                }
                else
                {
                    bool isField = NewTable.Fields.ContainsKey(f);
                    bool isRelationship = NewTable.Relationships != null && NewTable.Relationships.ContainsKey(f);
                    if (!isField && !isRelationship)
                    {
                        Result.AddError(S._S("Non-existing field or relationship \"{0}\" in business object \"{1}\" cannot be audited", f, NewTable.TableRef), TransactionalCode.BusinessObjectDoesNotExist);
                        result = false;
                    }
                    if (isField)
                    {
                        if (!NewTable.Fields[f].Stored)
                        {
                            Result.AddError(S._S("Non-stored field \"{0}\" in business object \"{1}\" cannot be audited", f, NewTable.TableRef), TransactionalCode.BusinessObjectDoesNotExist);
                            result = false;
                        }
                        if (NewTable.Fields[f].FieldType == FieldType.LinkField)
                        {
                            Result.AddError(S._S("Link field {0} cannot be audited", f));
                            result = false;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Checks every updated field. A LoginID field gets the user-object rules, and a failure
        /// skips the remaining checks for it. Making a unique field required on a table with rows
        /// raises a warning. The column conversion must be supported, and converting from the text
        /// types fails only if the live column really is text or ntext.
        /// </summary>
        private bool ValidateChangesInAddedAndUpdatedField(ISessionContext context)
        {
            bool result = true;
            foreach (var fieldName in FieldsToUpdate)
            {
                // The name comparison ignores case. The continue means a failed LoginID is not
                // checked again below.
                if (fieldName.Equals("LoginID", StringComparison.OrdinalIgnoreCase) && !ValidateChangesInLoginId(context, NewTable.Fields[fieldName]))
                {
                    result = false;
                    continue;
                }

                var oldField = OldTable.Fields[fieldName];
                var newField = NewTable.Fields[fieldName];

                if (newField.Unique && !newField.Nullable
                    && oldField.Nullable && TableHasRecords)
                {
                    Result.AddWarning(S._S("Table {0} has data. If you continue you may obtain a unique constraint violation.", NewTable.TableName));
                }

                var alterColOp = BoMetadataController.GetAlterColumnOperations(oldField, newField);
                if (alterColOp == AlterColumnOperations.Explicit)
                { }
                else if (alterColOp == AlterColumnOperations.DecimalToDecimal) { }
                else if (alterColOp == AlterColumnOperations.NotSupported)
                {
                    Result.AddError(S._S("The data type {0} for field {1} cannot be changed to {2}", oldField.DataType, fieldName, newField.DataType));
                    result = false;
                }
                else if (alterColOp == AlterColumnOperations.FomNtextNotSupported)
                {
                    // Relies on CurrentSchema, which FindUpdatedBoChanges loads whenever
                    // FieldsToUpdate is not empty.
                    var currentColumn = CurrentSchema.GetColumn(fieldName);
                    if (currentColumn != null)
                    {
                        if (currentColumn.sqlType == "text" || currentColumn.sqlType == "ntext")
                        {
                            Result.AddError(S._S("The data type {0} (1) for field {2} cannot be changed to {3}", oldField.DataType, "text or ntext", fieldName, newField.DataType));
                            result = false;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Applies only to the business object that holds the current user type. LoginID must have
        /// a length of at least 100 and stay a text-like type. Example: length 50 fails, while 100
        /// or more passes the length test.
        /// </summary>
        private bool ValidateChangesInLoginId(ISessionContext context, FieldMetaData loginIdField)
        {
            var userTable = AuthorizationSaaS.CachedUserInfo.GetCurrentUserBusinessObjectType(context);
            if (NewTable.TableRef == userTable)
            {
                if (loginIdField.Length < 100)
                {
                    Result.AddError(S._S("{0} field length must not be more than {1}. Otherwise, all referring fields in other tables must be updated.", userTable + ".LoginID", 100));
                    return false;
                }
                if (loginIdField.DataType != DBDataType.Text
                    && loginIdField.DataType != DBDataType.HTML
                    && loginIdField.DataType != DBDataType.XmlBllValidation
                    && loginIdField.DataType != DBDataType.Xml)
                {
                    Result.AddError(S._S("{0} field type cannot be changed to non-text.", userTable + ".LoginID"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every encrypted field needs a key entry: FieldsEncryption for Encrypted and
        /// FieldsPublicEncryption for Encrypted_DefaultPK. For existing fields that already hold
        /// values, a changed symmetric key only warns that values will be re-encrypted, while a
        /// changed public-key rule is an error.
        /// </summary>
        private bool ValidateChangesInEncryptedFields(IConnection connection)
        {
            bool result = true;

            foreach (var fn in EncryptionFieldsNew)
            {
                var nf = NewTable.Fields[fn];
                if (nf.DataType == DBDataType.Encrypted)
                {
                    if (NewTable.FieldsEncryption == null || !NewTable.FieldsEncryption.ContainsKey(fn))
                    {
                        Result.AddError(S._S("Encryption key for field {0} is missing.", fn));
                        result = false;
                    }
                }
                else if (nf.DataType == DBDataType.Encrypted_DefaultPK)
                {
                    if (NewTable.FieldsPublicEncryption == null || !NewTable.FieldsPublicEncryption.ContainsKey(fn))
                    {
                        Result.AddError(S._S("Encryption key for field {0} is missing.", fn));
                        result = false;
                    }
                }
            }

            foreach (var fn in EncryptionFieldsExisted)
            {
                var nf = NewTable.Fields[fn];
                if (nf.DataType == DBDataType.Encrypted)
                {
                    if (NewTable.FieldsEncryption == null || !NewTable.FieldsEncryption.ContainsKey(fn))
                    {
                        Result.AddError(S._S("Encryption key for field {0} is missing.", fn));
                        result = false;
                    }
                    else if (!BusinessObjectCtrl.IsEqual(NewTable.FieldsEncryption[fn], OldTable.FieldsEncryption[fn]) && HasNonNullRecordsInTable(connection, fn))
                    {
                        Result.AddWarning(S._S("Encryption key for field {0} in table {1} has been changed. If you continue all values will be re-encrypted.", fn, NewTable.DisplayName));
                    }
                }
                else if (nf.DataType == DBDataType.Encrypted_DefaultPK)
                {
                    if (NewTable.FieldsPublicEncryption == null || !NewTable.FieldsPublicEncryption.ContainsKey(fn))
                    {
                        Result.AddError(S._S("Encryption key for field {0} is missing.", fn));
                        result = false;
                    }
                    else if (NewTable.FieldsPublicEncryption[fn].EncryptionPublicKeyRule != OldTable.FieldsPublicEncryption[fn].EncryptionPublicKeyRule
                        && HasNonNullRecordsInTable(connection, fn))
                    {
                        Result.AddError(S._S("Encryption key for field {0} in table {1} cannot be changed until the table stores encrypted values.", fn, NewTable.DisplayName));
                        result = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Selects that single column from NewTable's table with a not-null filter and reports
        /// whether any row matches.
        /// </summary>
        bool HasNonNullRecordsInTable(IConnection connection, string fn)
        {
            var query = new Query { Connection = connection };
            query.AddTable(new Query.Table(NewTable.TableName));
            query.AddField(fn);
            query.AddWhere(r => r[fn] != (DataValue)null);
            return query.Any();
        }

        /// <summary>
        /// Ignore the possibility that in rare case, the existing html values with script can be clean by white-list algorithm
        /// because the injection does not always cause a security issue
        /// </summary>
        /// <param name="convFields">transposed dictionary:value-key</param>
        private bool ValidateChangesInFieldConversionToHtml(Dictionary<string, string> convFields)
        {
            // convFields maps a field name to a conversion method name. Only updated fields whose
            // data type actually changed and that use Conversion get a warning. The method always
            // returns true.
            var result = true;

            foreach (var key in convFields.Keys)
            {
                var value = Enum<DBDataTypeConversionMethod>.Parse(convFields[key], true);
                if ((value == DBDataTypeConversionMethod.Conversion)
                    && FieldsToUpdate.Contains(key) && NewTable.Fields[key].DataType != OldTable.Fields[key].DataType)
                {
                    Result.AddWarning(S._S("Field type has been changed from Text to HTML: {0} in table {1}: {2}",
                        key, NewTable.DisplayName,
                        "You are changing a text field with existing text data that may contain HTML and script. If you change the type to HTML, that text will remain and unwanted HTML and scripts may be executed. Please make sure your content is safe or sanitize the data after changing the field type."));
                }
            }
            return result;
        }

        /// <summary>
        /// Without ExtendedSchemaAccess, an existing object may not change a relationship's Tag.
        /// Then 1:1 relationships with key fields go through the cardinality and unique check, and
        /// each added or updated relationship has its foreign key fields checked.
        /// </summary>
        private bool ValidateChangesInRelationship(ISessionContext context, IConnection connection)
        {
            bool result = true;

            // block the relationship tag change when operated by non-admin user
            if (((int)context.SessionPerks() & (int)SessionPerks.ExtendedSchemaAccess) != (int)SessionPerks.ExtendedSchemaAccess && !IsNewBusinessObject)
            {
                foreach (var relName in RelationshipsToUpdate)
                {
                    var oldRelationshipMetaData = OldTable.Relationships[relName];
                    var newRelationshipMetaData = NewTable.Relationships[relName];
                    if (oldRelationshipMetaData.Tag != newRelationshipMetaData.Tag)
                    {
                        Result.AddError(S._S("The relationship {0} has changed internal reference name.", relName));
                        result = false;
                    }
                }
            }

            List<string> relationship1CardinalityAndUniqueFields = GetToCheckRelationships1CardinalityAndUniqueFields();
            if (relationship1CardinalityAndUniqueFields.Any())
            {
                result &= ValidateRelationships1CardinalityAndUniqueFields(context, connection, relationship1CardinalityAndUniqueFields);
            }

            foreach (var relName in RelationshipsToAdd)
            {
                result &= ValidateForeignKeyAndImplInOneRelationship(relName);
            }

            foreach (var relName in RelationshipsToUpdate)
            {
                result &= ValidateForeignKeyAndImplInOneRelationship(relName);
            }
            return result;
        }

        /// <summary>
        /// Collects added and updated relationships where this side is exactly one with a PK field,
        /// or the other side is exactly one with an FK field.
        /// </summary>
        private List<string> GetToCheckRelationships1CardinalityAndUniqueFields()
        {
            List<string> relationship1CardinalityAndUniqueFields = new List<string>();
            foreach (var name in RelationshipsToAdd)
            {
                var r = NewTable.Relationships[name];
                if (r.HereCardinality == RelationshipCardinality.ExactlyOne
                    && r.ForeignKey != null && !string.IsNullOrEmpty(r.ForeignKey.PKField))
                {
                    relationship1CardinalityAndUniqueFields.Add(name);
                }
                else if (r.ThereCardinality == RelationshipCardinality.ExactlyOne
                    && r.ForeignKey != null && !string.IsNullOrEmpty(r.ForeignKey.FKField))
                {
                    relationship1CardinalityAndUniqueFields.Add(name);
                }
            }
            foreach (var name in RelationshipsToUpdate)
            {
                var r = NewTable.Relationships[name];
                if (r.HereCardinality == RelationshipCardinality.ExactlyOne
                    && r.ForeignKey != null && !string.IsNullOrEmpty(r.ForeignKey.PKField))
                {
                    relationship1CardinalityAndUniqueFields.Add(name);
                }
                else if (r.ThereCardinality == RelationshipCardinality.ExactlyOne
                    && r.ForeignKey != null && !string.IsNullOrEmpty(r.ForeignKey.FKField))
                {
                    relationship1CardinalityAndUniqueFields.Add(name);
                }
            }
            return relationship1CardinalityAndUniqueFields;
        }



        /// <summary>
        /// For relationships that do not use a link table, each named key field must exist in
        /// NewTable, except values starting with "(other)". The FK field is checked only if the
        /// category field check did not fail. A link table with no "many" side sets the result to
        /// false, even though it is reported as a warning.
        /// </summary>
        private bool ValidateForeignKeyAndImplInOneRelationship(string relName)
        {
            bool result = true;
            var r = NewTable.Relationships[relName];
            var fk = r.ForeignKey;
            var fieldNames = NewTable.Fields.Keys;
            //check if fkpk fields exist in the table fields defined in revision1
            if (fk != null && r.Implementation != RelationshipImplementation.LinkTable)
            {
                string pkField = fk.PKField;
                string fkField = fk.FKField;
                string fkcField = fk.FKCategoryField;
                if (!string.IsNullOrEmpty(pkField) && !pkField.StartsWith("(other)") && !fieldNames.Contains(pkField))
                {
                    Result.AddError(S._S("Property reference {0} in relationship {1} doesn't exists in table {2}.", pkField, r.DesignerName, NewTable.DisplayName));
                    result = false;
                }
                if (!string.IsNullOrEmpty(fkcField) && !fkcField.StartsWith("(other)") && !fieldNames.Contains(fkcField))
                {
                    if (fkcField.EndsWith("_Category"))
                    {
                        // The message shows the base name. Example: "Owner_Category" is reported
                        // as "Owner", and likewise "Owner_RecID" below.
                        fkcField = fkcField.Substring(0, fkcField.IndexOf("_Category", StringComparison.InvariantCulture));
                    }
                    Result.AddError(S._S("Property reference {0} in relationship {1} doesn't exists in table {2}.", fkcField, r.DesignerName, NewTable.DisplayName));
                    result = false;
                }
                else if (!string.IsNullOrEmpty(fkField) && !fkField.StartsWith("(other)") && !fieldNames.Contains(fkField))
                {
                    if (fkField.EndsWith("_RecID"))
                    {
                        fkField = fkField.Substring(0, fkField.IndexOf("_RecID", StringComparison.InvariantCulture));
                    }
                    Result.AddError(S._S("Property reference {0} in relationship {1} doesn't exists in table {2}.", fkField, r.DesignerName, NewTable.DisplayName));
                    result = false;
                }
            }
            // if code is linktable for sync, but no more than one FKPK pair are observed. Should not be allowed to save. Even if one pair (any one) is added, it will change the
            // implementation type from LinkTable to non-LinkTable. Because we should prevent LinkTable getting through.
            if (r.Implementation == RelationshipImplementation.LinkTable
                && r.ThereCardinality != RelationshipCardinality.Many && r.HereCardinality != RelationshipCardinality.Many)
            {
                Result.AddWarning(S._S("Error in relationship {0}: Link Table may be used only in many-to-many relationships. Please change cardinality or don't use Link Table.",
                    r.DesignerName));
                result = false;
            }

            return result;
        }

        /// <summary>
        /// For a member object, a new field that already exists in another member of the group is
        /// compared with that member's definition. Unique flags and member-excluded properties are
        /// ignored in the comparison. A match is not added as a column. Outside the admin UI, a
        /// shorter length is widened to the existing one. Any other difference is an error.
        /// </summary>
        private bool ValidateChangesInAddedFieldsInMember(bool isAdminUi)
        {
            if (NewTable.ObjectType != ObjectType.MemberObject || !FieldsToAdd.Any() || !ExistingCommomMemberFields.Any())
            {
                return true;
            }

            bool result = true;
            // Iterates over a copy because matching fields are removed from FieldsToAdd inside the
            // loop.
            foreach (var fieldRef in FieldsToAdd.ToArray())
            {
                var newField = NewTable.Fields[fieldRef];
                if (ExistingCommomMemberFields.ContainsKey(fieldRef))
                {
                    // Only the first other member's definition is compared.
                    var oldField = ExistingCommomMemberFields[fieldRef].Values.First();
                    if (IsSameFieldProperty(newField, oldField, true, true))
                    {
                        FieldsToAdd.Remove(fieldRef);
                        Result.AddWarning(S._S("Field {0} will be added to match existing field in other object: {1} of this group."), fieldRef,
                            GetListString(ExistingCommomMemberFields[fieldRef].Keys));
                    }
                    else if (!isAdminUi && IsSameFieldProperty(newField, oldField, true, true, false) && newField.Length < oldField.Length)
                    {
                        // Increase Length for decimal point field Field is for 1254 upgrade transaction only.
                        newField.Length = oldField.Length;
                        FieldsToAdd.Remove(fieldRef);
                        Result.AddWarning(S._S("Field {0} will be added to match existing field in other object: {1} of this group."), fieldRef,
                            GetListString(ExistingCommomMemberFields[fieldRef].Keys));
                    }
                    else
                    {
                        Result.AddError(S._S("Field {0} does not match the same field {1} in other object: {2} of this group."),
                            fieldRef, oldField.FieldName, GetListString(ExistingCommomMemberFields[fieldRef].Keys));
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Every validated field in NonCurrencyNonIdValidatedFields needs a pick list. When the
        /// field is new, its validator changed or it is localizable, the validator must resolve
        /// from metadata or session data, and localizable validated fields are rejected.
        /// </summary>
        private bool ValidateChangesInValidatedField(ISessionContext context, IConnection connection)
        {
            bool result = true;

            Dictionary<string, ValidatedFieldMetaData> oldFields = OldTable == null || OldTable.ValidatedFields == null ? new Dictionary<string, ValidatedFieldMetaData>() : OldTable.ValidatedFields;
            Dictionary<string, ValidatedFieldMetaData> newFields = NewTable.ValidatedFields ?? new Dictionary<string, ValidatedFieldMetaData>();

            foreach (var vFieldName in NonCurrencyNonIdValidatedFields)
            {
                if (!newFields.ContainsKey(vFieldName) || string.IsNullOrEmpty(newFields[vFieldName].ValidatorRef))
                {
                    Result.AddError(S._S("Field \"{0}\" in business object \"{1}\" is flagged as validated but a pick list is not defined for it."
                    , vFieldName, NewTable.TableRef));
                    result = false;
                }
                else
                {
                    FieldMetaData newField = NewTable.Fields[vFieldName];
                    if (!oldFields.ContainsKey(vFieldName) // Newly added
                        || newFields[vFieldName].ValidatorRef != oldFields[vFieldName].ValidatorRef // Validator Changed
                        || newField.IsLocalizable //Require #1261850 - Some "connections" changed to valid state caused for 1261862
                        )
                    {
                        var assignedValidator = newFields[vFieldName].ValidatorRef;
                        var validatorDef = Meta.Readonly.Get<IValidationListDefinition>(assignedValidator, context, connection);
                        if (validatorDef == null)
                        {
                            validatorDef = CompositeTable.FindValidationListDefinitionFromAdditionalData(context, assignedValidator);
                            if (validatorDef == null)
                            {
                                Result.AddError(S._S("Validator(Pick List) \"{0}\" for validated field \"{1}\" in business object \"{2}\" does not exist."
                                , assignedValidator, vFieldName, NewTable.TableRef), TransactionalCode.BusinessObjectDoesNotExist);
                                result = false;
                            }
                        }

                        if (newField.IsLocalizable)
                        {
                            Result.AddError(S._S("Validated field \"{0}\" in business object \"{1}\" cannot be marked as Localizable, it should use translations from the associated pick list \"{2}\".",
                                vFieldName, NewTable.TableRef,
                                validatorDef == null || string.IsNullOrEmpty(validatorDef.Name) ? assignedValidator : validatorDef.Name));
                            result = false;
                        }

                    }
                }

            }

            return result;
        }

        private bool ValidateChangesInExternalBo()
        {
            // Objects without an external primary key name pass. Otherwise the named index must
            // exist, be unique and not be the primary key.
            if (NewTable.ExternalData == null || string.IsNullOrEmpty(NewTable.ExternalData.ExternalPrimaryKeyIndexName))
            {
                return true;
            }

            var unique3 = NewTable.ExternalData.ExternalPrimaryKeyIndexName;

            if (NewTable.Indexes == null || !NewTable.Indexes.Any())
            {
                Result.AddError(S._S("There is no unique index defined for External Primary Key {0}.", unique3));
                return false;
            }

            foreach (var uKey in NewTable.Indexes.Keys)
            {
                if (uKey == unique3)
                {
                    var uIndex = NewTable.Indexes[unique3];
                    if (uIndex.Unique && !uIndex.IsPrimaryKey)
                    {
                        return true;
                    }
                    break;
                }
            }

            Result.AddError(S._S("There is no unique index defined for External Primary Key {0}.", unique3));
            return false;
        }
        #endregion ValidateChanges


        #region SynchronizeChanges
        /// <summary>
        /// Main Path!
        /// </summary>
        public void SynchronizeChangesToAudit(ISessionContext context, IConnection connection,
            HashSet<string> newTableRefSet, HashSet<string> updateTableRefSet, HashSet<string> gridSet)
        {
            // Main audit sync. It maps each affected audit table ref to the table it audits,
            // skipping refs already in this batch's new or update sets. A missing audit table gets
            // freshly generated metadata and a new child change. An existing one is copied
            // writable, its columns and description-rule field refs are edited, and the child
            // diffs old against edited metadata.
            if (AuditHistoryTableMetadata.IsAuditTableRef(NewTable.TableRef))
            {
                return;
            }
            if (!AuditFieldsToAdd.Any() && !AuditFieldsToDelete.Any() && !AuditFieldsToUpdate.Any())
            {
                return;
            }
            Dictionary<string, TableMetaData> auditRefMap = new Dictionary<string, TableMetaData>();
            switch (NewTable.ObjectType)
            {
                case ObjectType.StandardBO:
                case ObjectType.GroupObject:
                case ObjectType.MemberObject:
                case ObjectType.CompositeView:
                case ObjectType.FarRelated:
                    {
                        var auditRef = AuditHistoryTableMetadata.GetAuditTableRef(NewTable.TableName);
                        if (!ContainedInEither(auditRef, newTableRefSet, updateTableRefSet))
                        {
                            auditRefMap.Add(auditRef, NewTable);
                        }
                    }
                    break;
                // A composite base audits its own table and also one audit table per contract
                // view.
                case ObjectType.CompositeBase:
                    {
                        var auditRefOfIdentity = AuditHistoryTableMetadata.GetAuditTableRef(NewTable.TableName);
                        if (!ContainedInEither(auditRefOfIdentity, newTableRefSet, updateTableRefSet))
                        {
                            auditRefMap.Add(auditRefOfIdentity, NewTable);
                        }

                        foreach (var tableRef in CompositeContractController.GetContractViews(NewTable.TableRef, context, connection))
                        {
                            var auditRef = AuditHistoryTableMetadata.GetAuditTableName(tableRef);
                            if (!ContainedInEither(auditRef, newTableRefSet, updateTableRefSet))
                            {
                                var viewTable = Meta.Readonly.Get<TableMetaData>(tableRef, context, connection);
                                auditRefMap.Add(auditRef, viewTable);
                            }
                        }
                    }
                    break;
                default:
                    break;
            }

            // Because composite view can link with two audit table(identity table and view audit table), need to fetch from meta and avoid the press from queueBO trans.
            foreach (KeyValuePair<string, TableMetaData> kvp in auditRefMap)
            {
                // A new non-member object cannot have an audit table yet, so the lookup is
                // skipped. A new member object still looks it up.
                TableMetaData existingAudit = (IsNewBusinessObject && kvp.Value.ObjectType != ObjectType.MemberObject) ? null :
                    Meta.Readonly.Get<TableMetaData>(kvp.Key, context, connection);
                if (existingAudit == null)
                {
                    var newAuditMainTableMetaData = AuditHistoryTableMetadata.GenAuditHistoryTableMetaData(kvp.Value, context);
                    BoMetadataController.PreparePrimaryKey(newAuditMainTableMetaData, null);
                    // Example: TableRef "Incident#" becomes "Incident_" after the replace, then
                    // "Incident" after the trim, so the grid is named "AuditHistory_Incident". An
                    // existing grid of that name suppresses the new one.
                    var gridName = "AuditHistory_" + kvp.Value.TableRef.Replace('#', '_').TrimEnd('_');
                    BoChange andBoChange = new BoChange(null, newAuditMainTableMetaData, Result, _sourceInfo)
                    {
                        IsNewBusinessObject = true,
                        ToAddAuditGrid = gridSet.Contains(gridName) ? false : true,
                    };
                    // RelatedBoChanges.Add throws ArgumentException if this audit ref is already
                    // registered.
                    RelatedBoChanges.Add(kvp.Key, andBoChange);
                    andBoChange.FindNewBoChanges(context, connection);
                    if (andBoChange.ToAddAuditGrid)
                    {
                        andBoChange.NewAuditGrid = AuditHistoryMetadata.GenGridMetaData(kvp.Value, context);
                    }
                }
                else
                {
                    var and = Meta.Writable.Get<TableMetaData>(kvp.Key, context, connection);
                    // The field refs of the "AuditHistoryDescription" calculated rule are edited
                    // in step with the audit columns. Deletions run before additions.
                    var relatedAuditRefs = and.CalculatedRules["AuditHistoryDescription"].CalculatedExpression.FieldRefs;

                    foreach (var f in AuditFieldsToDelete)
                    {
                        if (f == "")
                        {
                            continue;
                        }
                        RemoveFieldFromAuditTable(f, and, OldTable, relatedAuditRefs);
                    }

                    foreach (var f in AuditFieldsToAdd)
                    {
                        if (f == "")
                        {
                            continue;
                        }
                        AddFieldToAuditTable(f, and, NewTable, relatedAuditRefs, context);
                    }

                    foreach (var f in AuditFieldsToUpdate)
                    {
                        if (NewTable.Fields.Keys.Contains(f))
                        {
                            AuditHistoryTableMetadata.UpdateAuditFieldsForField(and, NewTable.Fields[f]);
                        }
                    }

                    // The stored audit table is the old side and the edited copy the new side, so
                    // FindAuditBoChanges turns the edits into column and index work.
                    var auditedChange = new BoChange(existingAudit, and, Result, _sourceInfo);
                    RelatedBoChanges.Add(kvp.Key, auditedChange);
                    auditedChange.FindAuditBoChanges(context, connection);


                    if (IsNewBusinessObject && NewTable.ObjectType == ObjectType.MemberObject)
                    {
                        var gridName = "AuditHistory_" + NewTable.TableRef.Replace('#', '_').TrimEnd('_');
                        auditedChange.ToAddAuditGrid = gridSet.Contains(gridName) ? false : true;
                        if (auditedChange.ToAddAuditGrid)
                        {
                            auditedChange.NewAuditGrid = AuditHistoryMetadata.GenGridMetaData(NewTable, context);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A name the old object knows as a field loses its value, change and old-value audit
        /// columns. Any other name is treated as a relationship and loses its link and display
        /// columns. The rule's field refs are trimmed the same way.
        /// </summary>
        private void RemoveFieldFromAuditTable(string f, TableMetaData newAuditTable, TableMetaData oldBoTable, List<string> fieldRefs)
        {
            if (oldBoTable != null && oldBoTable.Fields.ContainsKey(f))
            {
                newAuditTable.Fields.Remove(f);
                fieldRefs.Remove(f);
                var changeFN = AuditHistoryTableMetadata.GetChangeFieldName(f);
                newAuditTable.Fields.Remove(changeFN);
                fieldRefs.Remove(changeFN);
                var oldFN = AuditHistoryTableMetadata.GetOldFieldName(f);
                newAuditTable.Fields.Remove(oldFN);
                fieldRefs.Remove(oldFN);
            }
            else
            {
                var linkFN = AuditHistoryTableMetadata.GetRelationshipLinkFieldName(f);
                newAuditTable.Fields.Remove(linkFN);
                fieldRefs.Remove(linkFN);
                var displayFN = AuditHistoryTableMetadata.GetRelationshipDisplayFieldName(f);
                newAuditTable.Fields.Remove(displayFN);
                fieldRefs.Remove(displayFN);
            }
        }

        /// <summary>
        /// Mirror of the removal: fields get value, change and old-value audit columns, and
        /// relationships get link and display columns, all recorded in the rule's field refs.
        /// </summary>
        private void AddFieldToAuditTable(string f, TableMetaData newAuditTable, TableMetaData newBoTable, List<string> fieldRefs, ISessionContext context)
        {
            if (newBoTable.Fields.ContainsKey(f))
            {
                AuditHistoryTableMetadata.AddAuditFieldsForField(newAuditTable, NewTable.Fields[f]);
                fieldRefs.Add(f);
                var changeFN = AuditHistoryTableMetadata.GetChangeFieldName(f);
                fieldRefs.Add(changeFN);
                var oldFN = AuditHistoryTableMetadata.GetOldFieldName(f);
                fieldRefs.Add(oldFN);
            }
            else
            {
                AuditHistoryTableMetadata.AddAuditFieldsForRelationship(newAuditTable, f, context);
                var linkFN = AuditHistoryTableMetadata.GetRelationshipLinkFieldName(f);
                fieldRefs.Add(linkFN);
                var displayFN = AuditHistoryTableMetadata.GetRelationshipDisplayFieldName(f);
                fieldRefs.Add(displayFN);
            }
        }

        /// <summary>
        /// Resolves each full-text field name to a definition, looking in the table itself, then in
        /// the first member that has it, then in the group base. Names found nowhere are left out.
        /// </summary>
        public void FindFtsFieldsInGroup(TableMetaData groupBase, IEnumerable<TableMetaData> members)
        {
            if (OldTable != null && OldTable.FullTextSearchIndex != null && OldTable.FullTextSearchIndex.Fields != null)
            {
                foreach (var ofKey in OldTable.FullTextSearchIndex.Fields.Keys)
                {
                    if (OldTable.Fields.ContainsKey(ofKey))
                    {
                        OldFtsFieldsInGroup.Add(ofKey, OldTable.Fields[ofKey]);
                    }
                    else
                    {
                        bool found = false;
                        foreach (var memberTable in members)
                        {
                            if (memberTable.Fields.ContainsKey(ofKey))
                            {
                                OldFtsFieldsInGroup.Add(ofKey, memberTable.Fields[ofKey]);
                                found = true;
                                break;
                            }
                        }
                        if (!found && groupBase.Fields.ContainsKey(ofKey))
                        {
                            OldFtsFieldsInGroup.Add(ofKey, groupBase.Fields[ofKey]);
                        }
                    }
                }
            }

            if (NewTable.FullTextSearchIndex != null && NewTable.FullTextSearchIndex.Fields != null)
            {
                foreach (var ofKey in NewTable.FullTextSearchIndex.Fields.Keys)
                {
                    if (NewTable.Fields.ContainsKey(ofKey))
                    {
                        NewFtsFieldsInGroup.Add(ofKey, NewTable.Fields[ofKey]);
                    }
                    else
                    {
                        bool found = false;
                        foreach (var memberTable in members)
                        {
                            if (memberTable.Fields.ContainsKey(ofKey))
                            {
                                NewFtsFieldsInGroup.Add(ofKey, memberTable.Fields[ofKey]);
                                found = true;
                                break;
                            }
                        }
                        if (!found && groupBase.Fields.ContainsKey(ofKey))
                        {
                            NewFtsFieldsInGroup.Add(ofKey, groupBase.Fields[ofKey]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns each index that contains the field once, matching without regard to case. A
        /// table with no indexes gives an empty list.
        /// </summary>
        private List<string> FindIndexesReferringField(string fn, TableMetaData table)
        {
            List<string> indexRefs = new List<string>();

            if (table.Indexes == null)
            {
                return indexRefs;
            }
            foreach (var index in table.Indexes.Values)
            {
                foreach (var f in index.Fields)
                {
                    if (f.FieldRef.Equals(fn, StringComparison.InvariantCultureIgnoreCase))
                    {
                        indexRefs.Add(index.IndexName);
                        break;
                    }
                }
            }
            return indexRefs;
        }

        /// <summary>
        /// Every ref in commonMemberRefs must be a key of memberTableMap, or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private bool IsFieldAuditedInOtherMembers(string f, IEnumerable<string> commonMemberRefs, Dictionary<string, TableMetaData> memberTableMap)
        {
            foreach (var memberRef in commonMemberRefs)
            {
                var table = memberTableMap[memberRef];
                if (table.AuditedFieldsAndRelationships != null && table.AuditedFieldsAndRelationships.Contains(f))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Formats names as "{a, b, c}"; null or empty input gives an empty string.
        /// </summary>
        private static string GetListString(IEnumerable<string> list)
        {
            if (list == null || !list.Any()) { return ""; }
            StringBuilder sb = new StringBuilder("{" + list.ElementAt(0));
            for (int i = 1; i < list.Count(); i++)
            {
                sb.Append(", ");
                sb.Append(list.ElementAt(i));
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// For each field name, scans every other member table for a name match that ignores case.
        /// It records the member's own spelling and definition in ExistingCommomMemberFields under
        /// that member's table ref.
        /// </summary>
        private void GetCommonFieldInOtherMembers(HashSet<string> fieldNames, IEnumerable<TableMetaData> allMemberTables)
        {
            if (!fieldNames.Any() && (allMemberTables == null || !allMemberTables.Any()))
            {
                return;
            }

            var newTableRef = NewTable.TableRef;
            foreach (var oldFieldName in fieldNames)
            {
                foreach (var memberTable in allMemberTables)
                {
                    if (memberTable.TableRef == newTableRef)
                    { continue; }
                    FieldMetaData existingField = null;
                    bool foundMatch = false;
                    string memberFieldName = oldFieldName;
                    foreach (var memberFieldName1 in memberTable.Fields.Keys)
                    {
                        if (memberFieldName1.Equals(oldFieldName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            existingField = memberTable.Fields[memberFieldName1];
                            memberFieldName = memberFieldName1;
                            foundMatch = true;
                            break;
                        }
                    }
                    if (foundMatch)
                    {
                        Dictionary<string, FieldMetaData> fieldSearchInSameGroup;
                        if (!ExistingCommomMemberFields.TryGetValue(memberFieldName, out fieldSearchInSameGroup))
                        {
                            fieldSearchInSameGroup = new Dictionary<string, FieldMetaData>();
                            ExistingCommomMemberFields.Add(memberFieldName, fieldSearchInSameGroup);
                        }
                        fieldSearchInSameGroup.Add(memberTable.TableRef, existingField);
                    }
                }
            }
        }

        public void SynchronizeChangesInContractToView(ISessionContext context, IConnection connection,
            HashSet<string> newTableRefSet, HashSet<string> updateTableRefSet)
        {
            // Only a composite base with at least one contract view has anything to sync. The
            // member field and validated-field diffs are computed first because the per-view edits
            // read them.
            if (NewTable.ObjectType != ObjectType.CompositeBase)
            {
                return;
            }

            var viewNames = CompositeContractController.GetContractViews(NewTable.TableRef, context, connection);
            if (!viewNames.Any())
            {
                return;
            }

            FindChangedFieldsToApplyMember();
            FindChangedValidatedFieldsToApplyMember();

            // Each view is edited as a writable copy, with fields, full-text fields, validated
            // fields and audited entries updated. A child change is then registered with both
            // schemas loaded and full-text rebuild flags set, and a column change also drops the
            // view and re-adds its indexes.
            foreach (var viewRef in viewNames)
            {
                var originView = Meta.Readonly.Get<TableMetaData>(viewRef, context, connection);
                var newViewTable = Meta.Writable.Get<TableMetaData>(originView.TableRef, context, connection);

                //If view has been changed, all subsequent operations does not make update. Only marking view to be changed.
                foreach (var f in FieldsToDelete)
                {
                    // Fields also in FieldsToUpdateMember are not removed. If the key is absent
                    // because the view renamed the field, the view field whose source is this base
                    // field is removed instead.
                    if (!FieldsToUpdateMember.Contains(f) && !newViewTable.Fields.Remove(f))//If remove is failed due to renamed fields, try removing by source field
                    {
                        newViewTable.Fields.Remove(GetViewFieldBySourceTableField(newViewTable, f, NewTable.TableRef).FieldName);
                    }
                }

                foreach (var f in FieldsToAdd)
                {
                    if (!FieldsToUpdateMember.Contains(f))
                    {
                        // The view gets a clone rather than NewTable's own field object, with its
                        // source pointing back to the base field.
                        var newField = (FieldMetaData)NewTable.Fields[f].Clone();
                        //Following two lines are for P1253 conversion. They should not destort P1254 conversion
                        newField.SourceFieldName = f;
                        newField.SourceTableRef = NewTable.TableRef;

                        SynchronizeSymmetricallyEncryptedData(newField, newViewTable, f, NewTable);
                        newViewTable.Fields.Add(f, newField);
                    }
                }

                foreach (var f in FieldsToUpdateMember)
                {
                    var newField = (FieldMetaData)NewTable.Fields[f].Clone();
                    //Following two lines are for P1253 conversion. They should not destort P1254 conversion
                    newField.SourceFieldName = f;
                    newField.SourceTableRef = NewTable.TableRef;

                    // The view may store the base field under another name, so the update is
                    // written under the view's name.
                    var mappedViewFieldName = GetViewFieldBySourceTableField(originView, f, NewTable.TableRef).FieldName;
                    SynchronizeLinkField(newField, originView.Fields[mappedViewFieldName]);
                    newField.FieldName = mappedViewFieldName;
                    SynchronizeSymmetricallyEncryptedData(newField, newViewTable, f, NewTable);
                    newViewTable.Fields[newField.FieldName] = newField;
                }

                //if fk and link field are both updated. Can not handled here
                if (IsFtsIndexChanged)
                {
                    if (newViewTable.FullTextSearchIndex == null || newViewTable.FullTextSearchIndex.Fields == null)
                    {
                        newViewTable.FullTextSearchIndex = NewTable.FullTextSearchIndex;
                    }
                    else
                    {
                        // Applies only the full-text difference. Item1 lists removed fields and
                        // Item2 added ones, and added entries reuse NewTable's field objects.
                        var tupFts = FindChangeInFtsFields(OldTable.FullTextSearchIndex, NewTable.FullTextSearchIndex);
                        foreach (var f in tupFts.Item1)
                        {
                            newViewTable.FullTextSearchIndex.Fields.Remove(f);
                        }
                        foreach (var f in tupFts.Item2)
                        {
                            newViewTable.FullTextSearchIndex.Fields.Add(f, NewTable.FullTextSearchIndex.Fields[f]);
                        }
                    }
                }

                foreach (var f in ValidatedFieldsToDeleteFromMember)
                {
                    newViewTable.ValidatedFields.Remove(f);
                }

                foreach (var f in ValidatedFieldsToAddToMember)
                {
                    newViewTable.ValidatedFields.Add(f, NewTable.ValidatedFields[f]);
                }

                foreach (var f in ValidatedFieldsToUpdateMember)
                {
                    newViewTable.ValidatedFields[f] = NewTable.ValidatedFields[f];
                }

                foreach (var f in AuditFieldsToAdd)
                {
                    if (!newViewTable.AuditedFieldsAndRelationships.Contains(f))
                    {
                        newViewTable.AuditedFieldsAndRelationships.Add(f);
                    }
                }

                foreach (var f in AuditFieldsToDelete)
                {
                    if (newViewTable.AuditedFieldsAndRelationships.Contains(f))
                    {
                        newViewTable.AuditedFieldsAndRelationships.Remove(f);
                    }
                }

                BoChange viewChange = new BoChange(originView, newViewTable, Result, _sourceInfo);
                // The constructor leaves CurrentSchema null, so both schemas are loaded here: the
                // composite base into CurrentSchema and the view into CurrentViewSchema.
                if (viewChange.CurrentSchema == null)
                {
                    viewChange.CurrentSchema = SchemaQuery.GetTableSchema(connection, viewChange.NewTable.CompositeBase, null, true);
                    viewChange.CurrentViewSchema = SchemaQuery.GetTableSchema(connection, viewChange.NewTable.TableName, null, true);
                }

                if (IsFtsIndexChanged) //For All
                {
                    viewChange.IsFtsIndexChanged = true;
                    // fts update for ConsolidatedView is rebuilt regardless.
                    viewChange.ToDropFtsIndexBeforeTransaction = true;
                    viewChange.ToCreateFtsIndexAfterTransaction = true;
                }

                // Keyed by the view's TableRef; adding the same view twice throws.
                RelatedBoChanges.Add(originView.TableRef, viewChange);
                if (IsColumnSchemaChangedForCompositeView())
                {// viewChanged together with Fts related to ContractsToAdd
                    viewChange.ToDropCompositeView = true;
                    viewChange.ToCreateFtsIndexAfterTransaction = true;
                    if (newViewTable.Indexes != null)
                    {
                        viewChange.IndexesToAdd.AddRange(newViewTable.Indexes.Keys);
                    }
                }
            }
        }
        private FieldMetaData GetViewFieldBySourceTableField(TableMetaData viewTable, string sourceFieldName, string sourceTableRef)
        {
            FieldMetaData field;
            // Tries the key first, then scans for a view field whose source table and field match,
            // which covers renamed view fields. Returns null when neither matches.
            if (viewTable.Fields.TryGetValue(sourceFieldName, out field))
            {
                return field;
            }

            foreach (var kvp in viewTable.Fields) // Case for field renaming in NCMS Fields, the key might be new non-conflicting view field name
            {
                field = kvp.Value;
                if (field.SourceFieldName == sourceFieldName && field.SourceTableRef == sourceTableRef)
                {
                    return field;
                }
            }
            return null;
        }

        private void SynchronizeLinkField(FieldMetaData field, FieldMetaData oldMemberField)
        {
            // If the base field's link is unchanged between old and new base, the view keeps its
            // own existing link. Otherwise the new base link, already on the clone, is kept. Two
            // nulls count as unchanged.
            var oldField = OldTable.Fields[field.FieldName];
            if ((field.Link == null && oldField.Link == null)
                || (field.Link != null && field.Link.Equals(oldField.Link))
                || (oldField.Link != null && oldField.Link.Equals(field.Link))) //If only one of the values is not null a call to Equals(null) will return false anyway
            {
                field.Link = oldMemberField.Link;
            }
        }
        //FR47_3 New-encryption fields.
        private void SynchronizeSymmetricallyEncryptedData(IFieldMetaData field, TableMetaData view, string tableFieldName, ITableMetaData table)
        {
            // Only Encrypted fields are handled. A missing key entry is added under the view's
            // field name, copying the key name and type from the base field's entry. An existing
            // entry is left unchanged.
            if (field.DataType == DBDataType.Encrypted)
            {
                if (!view.FieldsEncryption.ContainsKey(field.FieldName))
                {
                    view.FieldsEncryption.Add(field.FieldName, new FieldEncryptionMetaData()
                    {
                        EncryptionKeyName = NewTable.FieldsEncryption[tableFieldName].EncryptionKeyName,
                        EncryptionType = NewTable.FieldsEncryption[tableFieldName].EncryptionType
                    });
                }
            }
        }

       

        private static bool ContainedInEither(string item, HashSet<string> firstSet, HashSet<string> secondSet)
        {
            return firstSet.Contains(item) || secondSet.Contains(item);
        }


        private Tuple<HashSet<string>, HashSet<string>> FindChangeInFtsFields(FullTextSearchIndexMetaData oldFts, FullTextSearchIndexMetaData newFts)
        {
            // Returns removed field names in Item1 and added ones in Item2. When one side has no
            // index, every field of the other side ends up in the matching set.
            var oldHasFts = oldFts != null && oldFts.Fields != null && oldFts.Fields.Any();
            var newHasFts = newFts != null && newFts.Fields != null && newFts.Fields.Any();
            if (!oldHasFts && !newHasFts)
            {
                return new Tuple<HashSet<string>, HashSet<string>>(new HashSet<string>(), new HashSet<string>());
            }

            if (oldHasFts && !newHasFts)
            {
                return new Tuple<HashSet<string>, HashSet<string>>(new HashSet<string>(oldFts.Fields.Keys), new HashSet<string>());
            }

            if (!oldHasFts)
            {
                return new Tuple<HashSet<string>, HashSet<string>>(new HashSet<string>(), new HashSet<string>(newFts.Fields.Keys));
            }

            return BoMetadataController.FindDeletedAndNewItems(oldFts.Fields.Keys, newFts.Fields.Keys);
        }

        public void SynchronizeRelationship(ISessionContext context, IConnection connection,
            HashSet<string> newTableRefSet, HashSet<string> updateTableRefSet)
        {

            // Mirrors relationship changes onto the other table of each relationship, through that
            // table's child change. Self-relations and tables already in this batch are skipped.
            // Failures are rethrown with the relationship key and a BusinessObjectDoesNotExist
            // code.
            foreach (var relString in RelationshipsToDelete)
            {
                string otherTableRef = RelationDesignerHelper.GetTableFromKey(relString);
                if (otherTableRef == OldTable.TableRef || ContainedInEither(otherTableRef, newTableRefSet, updateTableRefSet))
                {
                    continue;
                }
                try
                {
                    var otherBo = GetExistingOrNewRelatedBoChange(context, connection, otherTableRef);
                    // The other side stores the relationship under a second key composed from this
                    // table's ref and the relationship key.
                    var key = RelationDesignerHelper.ComposeSecondKey(OldTable.TableRef, relString);
                    otherBo.NewTable.Relationships.Remove(key);
                }
                catch (Exception e)
                {
                    var ex = new Exception($"Failed to sync deleted relationship {relString}: {e.Message}");
                    ex.SetTransactionalCode(TransactionalCode.BusinessObjectDoesNotExist);
                    throw ex;
                }
            }

            foreach (var relString in RelationshipsToAdd)
            {
                string otherTableRef = RelationDesignerHelper.GetTableFromKey(relString);
                if (otherTableRef == NewTable.TableRef || ContainedInEither(otherTableRef, newTableRefSet, updateTableRefSet))
                {
                    continue;
                }
                try
                {
                    var otherBo = GetExistingOrNewRelatedBoChange(context, connection, otherTableRef);
                    string key = RelationDesignerHelper.ComposeSecondKey(NewTable.TableRef, relString);
                    // MirrorRelation builds the other side's view of the relationship. The indexer
                    // replaces any entry already stored under that key.
                    var mirrorRelation = NewTable.Relationships[relString].MirrorRelation(otherBo.NewTable);
                    otherBo.NewTable.Relationships[key] = mirrorRelation;
                }
                catch (Exception e)
                {
                    var ex = new Exception($"Failed to sync added relationship {relString}: {e.Message}");
                    ex.SetTransactionalCode(TransactionalCode.BusinessObjectDoesNotExist);
                    throw ex;
                }
            }

            foreach (var relString in RelationshipsToUpdate)
            {
                string otherTableRef = RelationDesignerHelper.GetTableFromKey(relString);
                if (otherTableRef == NewTable.TableRef || ContainedInEither(otherTableRef, newTableRefSet, updateTableRefSet))
                {
                    //If the other table is subject of patch or has deleted this is not needed!
                    continue;
                }

                try
                {
                    var otherBo = GetExistingOrNewRelatedBoChange(context, connection, otherTableRef);
                    // Updates compose the other side's key from OldTable.TableRef, while additions
                    // use NewTable.TableRef.
                    string key = RelationDesignerHelper.ComposeSecondKey(OldTable.TableRef, relString);
                    var mirrorRelation = NewTable.Relationships[relString].MirrorRelation(otherBo.NewTable);
                    otherBo.NewTable.Relationships[key] = mirrorRelation;
                }
                catch (Exception e)
                {
                    var ex = new Exception($"Failed to sync modified relationship {relString}: {e.Message}");
                    ex.SetTransactionalCode(TransactionalCode.BusinessObjectDoesNotExist);
                    throw ex;
                }
            }
        }

        BoChange GetExistingOrNewRelatedBoChange(ISessionContext context, IConnection connection, string tableRef, TableMetaData oldTable = null)
        {
            BoChange existingOrNewChange;
            // Reuses a registered change so all edits to one table go to the same writable copy.
            // Otherwise it loads a writable copy, with the stored metadata or the given oldTable
            // as the old side, registers it, and throws if the table does not exist.
            if (RelatedBoChanges.ContainsKey(tableRef))
            {
                existingOrNewChange = RelatedBoChanges[tableRef];
            }
            else
            {
                var otherBoTable = Meta.Writable.Get<TableMetaData>(tableRef, context, connection);
                if (otherBoTable == null)
                {
                    throw new Exception($"Business object {tableRef} does not exist");
                }

                if (oldTable == null)
                {
                    existingOrNewChange = new BoChange(Meta.Readonly.Get<TableMetaData>(tableRef, context, connection), otherBoTable, Result, _sourceInfo);
                }
                else
                {
                    existingOrNewChange = new BoChange(oldTable, otherBoTable, Result, _sourceInfo);
                }
                RelatedBoChanges.Add(tableRef, existingOrNewChange);
            }

            return existingOrNewChange;
        }
        #endregion SynchronizeChanges

        #region Deleting BO
        public void FindDeletingBoChanges(ISessionContext context, IConnection connection,
            HashSet<string> updateTableRefSet, HashSet<string> deleteTableRefSet)
        {
            // Deleting an object deletes all of its relationships, and for composite views all old
            // contracts. The rest of the work is split by whether the object is a group member.
            if (NewTable.Relationships != null)
            {
                RelationshipsToDelete.AddRange(NewTable.Relationships.Keys);
            }

            if (NewTable.ObjectType == ObjectType.CompositeView || OldTable.ObjectType == ObjectType.CompositeView)
            {
                ContractsToDelete.AddRange(OldTable.CompositeContracts);
            }

            if (NewTable.ObjectType != ObjectType.MemberObject)
            {
                FindChangesOnDeletingNonGroupMemberBo(context, connection, updateTableRefSet, deleteTableRefSet);
            }
            else
            {
                FindChangesOnDeletingGroupMemberBo(context, connection, updateTableRefSet, deleteTableRefSet);
            }
        }

        /// <summary>
        /// Delete old relationship from related BOs which are neither to be deleted nor updated
        /// </summary>
        public void SynchronizeRelationshipOnBoDeletion(ISessionContext context, IConnection connection,
            HashSet<string> updateTableRefSet, HashSet<string> deleteTableRefSet)
        {
            // Only whether this set ends up empty is used afterwards.
            HashSet<string> proceededRelTagSet = new HashSet<string>();

            foreach (var relString in RelationshipsToDelete)
            {
                string otherTableRef = RelationDesignerHelper.GetTableFromKey(relString);
                // Self-relations and tables that are deleted or updated in this batch are skipped,
                // as are other tables whose change is itself a deletion.
                if (otherTableRef == OldTable.TableRef || ContainedInEither(otherTableRef, deleteTableRefSet, updateTableRefSet))
                {
                    continue;
                }

                BoChange otherBo = GetExistingOrNewRelatedBoChange(context, connection, otherTableRef);
                if (otherBo.IsDeletingBusinessObject)
                {
                    continue;
                }

                var key = RelationDesignerHelper.ComposeSecondKey(OldTable.TableRef, relString);//revert key build
                otherBo.NewTable.Relationships.Remove(key); //mirrorRel Does not relating to other Field or Link attribute
                RelationshipMetaData relationship = OldTable.Relationships[relString];

                proceededRelTagSet.Add(relationship.Tag); //tag is enough for distinguishing the same object
            }

            if (!proceededRelTagSet.Any())
            {
                return;
            }

            // Runs over every related change, including audit or view changes registered earlier,
            // not only the ones touched above.
            foreach (var otherBo in RelatedBoChanges.Values)
            {
                if (otherBo.IsDeletingBusinessObject)
                {
                    // No new meta saving and tracking system will delete field when BusinessObject is deleted
                    continue;
                }
                else
                {
                    foreach (FieldMetaData field in otherBo.NewTable.Fields.Values)
                    {
                        // Link fields that point at the deleted table lose their link.
                        if (field.IsLinkField()
                            && field.Link != null && field.Link.LinkTableRef == NewTable.TableRef)
                        {
                            field.Link = null;
                        }
                    }
                }
            }
        }
        #endregion

        private void ConvertValidatedToSimpleFields(FieldMetaData fieldMetaData, Dictionary<string, FieldMetaData> newFields
            , Dictionary<string, FieldMetaData> oldFields, Dictionary<string, ValidatedFieldMetaData> newValidatedFields,
            Dictionary<string, ValidatedFieldMetaData> oldValidatedFields)
        {
            // Only validated fields that are neither ID nor currency fields are considered. If
            // such a field and its ID field exist on both sides but neither side has a
            // validated-field entry, both are switched to free-text fields.
            if (!fieldMetaData.IsValidatedField() || fieldMetaData.IsValidatedIdField() || fieldMetaData.IsCurrencyField())
            {
                return;
            }
            var validatedIdFieldName = fieldMetaData.ValidatedIdFieldName();

            if (newFields.ContainsKey(fieldMetaData.FieldName) && newFields.ContainsKey(validatedIdFieldName)
                && oldFields.ContainsKey(fieldMetaData.FieldName) && oldFields.ContainsKey(validatedIdFieldName)
                && !newValidatedFields.ContainsKey(fieldMetaData.FieldName) && !oldValidatedFields.ContainsKey(fieldMetaData.FieldName))
            {
                fieldMetaData.FieldType = FieldType.FreeTextField;
                if (newFields.ContainsKey(validatedIdFieldName))
                {
                    newFields[validatedIdFieldName].FieldType = FieldType.FreeTextField;
                }
            }
        }
    }
}
