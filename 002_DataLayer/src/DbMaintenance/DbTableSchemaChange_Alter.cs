/*
 * Alters an existing table to match new metadata, driven by a TableMetaDiff supplied through
 * SetDiff. The constructor builds the new audit metadata and carries over the current audit
 * table's relationships. SyncWithDb alters the table and then backfills currency columns for
 * numeric fields turned into Currency. Full-text index changes are applied as a delete phase and
 * an add phase, either together or one at a time, with a rollback for both. SetDiff must run
 * before NeedDisconnectAllUsers, SyncWithDb or the full-text methods, which read the diff without
 * a null check.
 */
using System.Linq.Expressions;
using SaaS;
using DataLayer.CompositeObjects;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Utility;
using SaaS.Exceptions;
using SaaS.Shared;
using SqlDb;

namespace DataLayer.DbMaintenance;
internal sealed partial class DbTableSchemaChange_Alter : DbTableSchemaChange {
    private SchemaTableInfo _tableSchema;
    private readonly TableMetaData _currentTable;
    private readonly TableMetaData _newTable;
    private TableMetaDiff _tableMetaDiff;
    private readonly ITableMetaData _currentAuditTable;
    public bool ForceLocalizedFields { get; set; }
    private DBMaintain.SyncIndexMethod _syncIndexMethod;
    /// <summary>
    /// Built on each read. It is null until SetDiff runs and is named after the new table, while
    /// FtsDeleteOp carries the same delta under the current table name.
    /// </summary>
    public FtsDeltaOp FtsAddOp {
        get {
            if (_tableMetaDiff == null) {
                return null;
            }
            return new FtsDeltaOp {
                TableName = _newTable.TableName,
                Kind = FtsOpKind.Add,
                Delta = _tableMetaDiff.FullTextSearchDelta
            };
        }
    }

    public FtsDeltaOp FtsDeleteOp {
        get {
            if (_tableMetaDiff == null) {
                return null;
            }
            return new FtsDeltaOp {
                TableName = _currentTable.TableName,
                Kind = FtsOpKind.Delete,
                Delta = _tableMetaDiff.FullTextSearchDelta
            };
        }
    }

    internal void SetDiff(TableMetaDiff tableDiff) {
        _tableMetaDiff = tableDiff;
    }

    public DbTableSchemaChange_Alter(TableMetaData currentTable, TableMetaData newTable,
        ITableMetaData currentAuditTable, ISessionContext sessionContext) {
        _currentTable = currentTable;
        _newTable = newTable;
        _currentAuditTable = currentAuditTable;
        NewAuditTable = GenAuditHistoryTableMetaData(_newTable, sessionContext);
        // Copies relationships only when both the new audit metadata and a current audit table
        // with relationships exist; each value is cast from the read-only interface to the
        // writable RelationshipMetaData.
        if (NewAuditTable != null && currentAuditTable != null && currentAuditTable.Relationships != null) {
            //Copy the related system auto audit tables settings
            foreach (var key in currentAuditTable.Relationships.Keys) {
                NewAuditTable.Relationships.Add(key, (RelationshipMetaData)currentAuditTable.Relationships[key]);
            }
        }
        // Default index sync mode; SetSyncIndexMethod can replace it later.
        _syncIndexMethod = DBMaintain.SyncIndexMethod.SyncSchemaIndexesWithMetadataIndexes;
        ForceLocalizedFields = false;
    }

    /// <summary>
    /// New fields alone or deleted indexes alone return false; any changed or deleted field, or any
    /// new or changed index, returns true. For example, a diff that only adds two columns needs no
    /// disconnect.
    /// </summary>
    public override bool NeedDisconnectAllUsers() {
        return _tableMetaDiff.ChangedFields.Count != 0 ||
            _tableMetaDiff.DeletedFields.Count != 0 ||
            _tableMetaDiff.NewIndexes.Count != 0 ||
            _tableMetaDiff.ChangedIndexes.Count != 0;
    }

    public override void SyncWithDb(IConnection connection, ISessionContext context) {
        //If table does not have structure changes and does not have composite
        //changes, skip this table
        //If some one explicitly drop a view for this table, it will be recreated
        //for performance reason, skip this table
        if (_tableMetaDiff.NewFields.Count == 0 && _tableMetaDiff.ChangedFields.Count == 0 &&
            _tableMetaDiff.DeletedFields.Count == 0 && _tableMetaDiff.NewIndexes.Count == 0 &&
            _tableMetaDiff.ChangedIndexes.Count == 0 && _tableMetaDiff.DeletedIndexes.Count == 0 &&
            (_currentTable.CompositeContracts == null || _currentTable.CompositeContracts.Count == 0 || SchemaQuery.ViewExists(connection, _currentTable.TableName, null))) {
            return;
        }
        DBMaintainOperations.AlterTable(_tableSchema, _tableMetaDiff, _newTable, context, connection);
        // Runs after AlterTable, on the altered table.
        ConvertTableData(_tableMetaDiff, _currentTable, _newTable, context, connection);
    }

    /// <summary>
    /// For each changed field found in both versions, a move from a numeric non-Currency type to
    /// Currency triggers a backfill. Other type changes are left as they are, and the default
    /// currency is fetched again for every matching field.
    /// </summary>
    private static void ConvertTableData(TableMetaDiff tableMetaDiff, TableMetaData oldTable, TableMetaData newTable, ISessionContext sessionContext, IConnection connection) {
        foreach (var fieldMetaData in tableMetaDiff.ChangedFields) {
            MetaDataDefinition.Revisions.R1.FieldMetaData oldFiled, newFiled;
            if (oldTable.Fields.TryGetValue(fieldMetaData.FieldName, out oldFiled) && newTable.Fields.TryGetValue(fieldMetaData.FieldName, out newFiled) &&
                DBDataTypeConversion.IsNumberType(oldFiled.DataType) && oldFiled.DataType != DBDataType.Currency &&
                newTable.Fields[fieldMetaData.FieldName].DataType == DBDataType.Currency){
                var defaultCurrency = CurrencyController.GetDefaultCurrencyInfo(sessionContext, connection);
                PopulateDefaultCurrency(MetadataUtils.GetDatabaseTableName(newTable), newFiled, defaultCurrency, connection);
            }
        }
    }

    /// <summary>
    /// Issues a single UPDATE on the physical table name that writes the default currency's RecId
    /// into the valid-field column and its code into the code column.
    /// </summary>
    private static void PopulateDefaultCurrency(string tableName, IFieldMetaData newFieldMeta, CurrencyInfo defaultCurrency, IConnection connection) {
        using (var query = new Update(tableName) { Connection = connection }) {
            var currencyCodeFieldName = CurrencyController.GetCurrencyCodeFieldName(newFieldMeta);
            var currencyCodeValidField = CurrencyController.GetCurrencyCodeValidFieldName(newFieldMeta);
            query.SetValue(currencyCodeValidField, defaultCurrency.RecId);
            query.SetValue(currencyCodeFieldName, defaultCurrency.CurrencyCode);
            // Only rows whose amount is not null and whose valid-field is null or zero length are
            // touched, so rows that already have a currency keep it and null amounts stay without
            // one.
            query.AddWhere(r => r.tf[newFieldMeta.FieldName] != (DataValue)null && ((r.tf[currencyCodeValidField] == null) || (SQLFunctions.Length(r.tf[currencyCodeValidField]) == 0)));
            query.Execute();
        }
    }

    /// <summary>
    /// Does nothing when the delta has no job; otherwise the delete phase runs before the add
    /// phase, both against the new table name.
    /// </summary>
    public void SyncFullTextIndicesWithDb(IConnection connection, ISessionContext context) {
        if (_tableMetaDiff.FullTextSearchDelta.AnyJob() == false) {
            return;
        }
        _tableMetaDiff.FullTextSearchDelta.ApplyDeletePhase(connection, _newTable.TableName);
        _tableMetaDiff.FullTextSearchDelta.ApplyAddPhase(connection, _newTable.TableName);
    }

    /// <summary>
    /// Runs only the delete phase, against the current table name.
    /// </summary>
    public void SyncFullTextIndicesWithDb_DeletePhase(IConnection connection, ISessionContext context) {
        if (_tableMetaDiff.FullTextSearchDelta.AnyJob() == false) {
            return;
        }
        _tableMetaDiff.FullTextSearchDelta.ApplyDeletePhase(connection, _currentTable.TableName);
    }

    /// <summary>
    /// Runs only the add phase, against the new table name.
    /// </summary>
    public void SyncFullTextIndicesWithDb_AddPhase(IConnection connection, ISessionContext context) {
        if (_tableMetaDiff.FullTextSearchDelta.AnyJob() == false) {
            return;
        }
        _tableMetaDiff.FullTextSearchDelta.ApplyAddPhase(connection, _newTable.TableName);
    }

    /// <summary>
    /// Undoes the phases in reverse order of application, add first, then delete, both on the new
    /// table name, and runs even when the delta has no job.
    /// </summary>
    public void RollbackSyncFullTextIndicesWithDb(IConnection connection, ISessionContext context) {
        _tableMetaDiff.FullTextSearchDelta.RollbackAddPhase(connection, _newTable.TableName);
        _tableMetaDiff.FullTextSearchDelta.RollbackDeletePhase(connection, _newTable.TableName);
    }

    /// <summary>
    /// An audited table gets its audit table synced from NewAuditTable; otherwise the audit table
    /// named after the new table is dropped.
    /// </summary>
    public override void UpdateAuditHistoryDbTable(ISessionContext context, IConnection connection) {
        if (NewAuditTable != null) {
            DBMaintainOperations.SyncSystemMetadata(NewAuditTable, false, context, connection);
        } else {
            DDL.QuietDropTable(connection, AuditHistoryTableMetadata.GetAuditTableName(_newTable.TableName));
        }
    }

    /// <summary>
    /// After the base upsert, a table that is no longer audited has any stored audit metadata
    /// deleted. When NewAuditTable exists, only the base step applies, which does nothing if
    /// noAuditSchemaChange is true.
    /// </summary>
    public override void UpdateAuditHistoryTableMetadata(ISessionContext context, IConnection connection,
        bool noAuditSchemaChange) {
        base.UpdateAuditHistoryTableMetadata(context, connection, noAuditSchemaChange);
        if (NewAuditTable != null) {
            return;
        }
        var auditTableRef = AuditHistoryTableMetadata.GetAuditTableRef(_newTable.TableName);
        if (Meta.Readonly.Get<TableMetaData>(auditTableRef, context, connection) != null) {
            Meta.Writable.Delete<TableMetaData>(auditTableRef, context, connection);
        }
    }

    public void SetSyncIndexMethod(DBMaintain.SyncIndexMethod syncIndexMethod) {
        _syncIndexMethod = syncIndexMethod;
    }
}
