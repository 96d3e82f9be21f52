/*
 * Replaces a table under a new name by dropping the old table and creating the new one, then moves
 * the audit history table and its metadata to the new name. Init is lenient about what is missing:
 * an absent old table or old audit table only warns, while an existing new table is an error. Init
 * sets the flag that decides whether SyncWithDb drops the old table, so it must run first.
 */
using DataLayer.CompositeObjects;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Utility;
using SaaS.Exceptions;
using SaaS.Shared;
using SqlDb;

namespace DataLayer.DbMaintenance;
internal sealed class DbTableSchemaChange_Rename : DbTableSchemaChange {
    private readonly string _oldTableName;
    private bool _oldTableExists;
    private readonly TableMetaData _newTable;
    private readonly ITableMetaData _oldAuditTable;
    public DbTableSchemaChange_Rename(string sOldTableName, TableMetaData newTable, ITableMetaData oldAuditTable, ISessionContext sessionContext) {
        _oldTableName = sOldTableName;
        _newTable = newTable;
        _oldAuditTable = oldAuditTable;
        NewAuditTable = GenAuditHistoryTableMetaData(_newTable, sessionContext);
    }

    /// <summary>
    /// Unlike Drop, a missing old table is a warning, and SyncWithDb then just creates the new
    /// table.
    /// </summary>
    public override void Init(DBMaintain.SyncResult syncResult, IConnection connection, ISessionContext context) {
        _oldTableExists = SchemaQuery.TableExists(connection, _oldTableName, null);
        if (_oldTableExists == false) {
            syncResult.AddWarning(S._S("Cannot drop table '{0}' because this table not found in the database", _oldTableName));
        }
        // A new name that already exists is the one case treated as an error.
        if (SchemaQuery.TableExists(connection, _newTable.TableName, null)) {
            syncResult.AddError(S._S("Cannot create table '{0}' because this table already exists in the database", _newTable.TableName));
        }
        if (_oldAuditTable != null && SchemaQuery.TableExists(connection, _oldAuditTable.TableName, null) == false) {
            syncResult.AddWarning(S._S("Cannot drop table '{0}' because this table not found in the database", _oldAuditTable.TableName));
        }
        if (NewAuditTable != null && SchemaQuery.TableExists(connection, NewAuditTable.TableName, null)) {
            syncResult.AddWarning(S._S("Cannot create table '{0}' because this table already exists in the database. The table structure will be updated.",
                NewAuditTable.TableName));
        }
    }

    public override bool NeedDisconnectAllUsers() {
        return true;
    }

    /// <summary>
    /// The old table is dropped before the new one is created, and only if Init found it.
    /// </summary>
    public override void SyncWithDb(IConnection connection, ISessionContext context) {
        if (_oldTableExists) {
            DDL.DropTable(connection, _oldTableName);
        }
        DBMaintainOperations.CreateTable(_newTable, connection, context);
    }

    public override void UpdateAuditHistoryDbTable(ISessionContext context, IConnection connection) {
        // An audit table renamed in its own right gets no audit handling of its own.
        if (AuditHistoryTableMetadata.IsAuditTableName(_newTable.TableRef)) {
            return;
        }
        // The old audit table is dropped even when the new table is not audited.
        DDL.QuietDropTable(connection, AuditHistoryTableMetadata.GetAuditTableName(_oldTableName));
        if (NewAuditTable == null) {
            return;
        }
        // Regenerates the audit metadata with the current context, replacing the constructor's
        // instance, so GetAuditTable and the later metadata upsert see this version.
        NewAuditTable = AuditHistoryTableMetadata.GenAuditHistoryTableMetaData(_newTable, context);
        DBMaintainOperations.SyncSystemMetadata(NewAuditTable, false, context, connection);
    }

    public override void UpdateAuditHistoryTableMetadata(ISessionContext context, IConnection connection,
        bool noAuditSchemaChange) {
        // Deletes the old audit metadata without checking that it exists, then upserts the new
        // audit metadata through the base method.
        Meta.Writable.Delete<TableMetaData>(AuditHistoryTableMetadata.GetAuditTableRef(_oldTableName), context, connection);
        base.UpdateAuditHistoryTableMetadata(context, connection, noAuditSchemaChange);
    }
}
