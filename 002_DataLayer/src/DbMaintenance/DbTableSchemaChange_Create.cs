/*
 * Creates a new table from metadata, plus its composite view and, for audited tables, its audit
 * history table. Init reports an error when the table already exists and only a warning when the
 * audit table does, since that table is synced. The audit metadata itself is written by the
 * inherited upsert.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.Utility;
using SaaS.Exceptions;
using SaaS.Shared;
using SqlDb;

namespace DataLayer.DbMaintenance;
internal sealed class DbTableSchemaChange_Create : DbTableSchemaChange {
    private readonly TableMetaData _table;
    public DbTableSchemaChange_Create(TableMetaData table, ISessionContext sessionContext) {
        _table = table;
        NewAuditTable = GenAuditHistoryTableMetaData(_table, sessionContext);
    }

    /// <summary>
    /// Only records problems in syncResult; nothing here stops SyncWithDb from running.
    /// </summary>
    public override void Init(DBMaintain.SyncResult syncResult, IConnection connection, ISessionContext context) {
        if (SchemaQuery.TableExists(connection, _table.TableName, null)) {
            syncResult.AddError(S._S("Cannot create table '{0}' because this table already exists in the database", _table.TableName));
        }
        if (NewAuditTable != null && SchemaQuery.TableExists(connection, NewAuditTable.TableName, null)) {
            syncResult.AddWarning(S._S("Cannot create table '{0}' because this table already exists in the database. The table structure will be updated.", NewAuditTable.TableName));
        }
    }

    /// <summary>
    /// Always false.
    /// </summary>
    public override bool NeedDisconnectAllUsers() {
        return false;
    }

    public override void SyncWithDb(IConnection connection, ISessionContext context) {
        DBMaintainOperations.CreateTable(_table, connection, context);
        // The composite view is built only after the table exists, and only when the table defines
        // at least one composite contract.
        if (_table.CompositeContracts != null && _table.CompositeContracts.Count > 0) {
            DBMaintainOperations.RecreateCompositeView(_table, context, connection, null);
        }
    }

    public override void UpdateAuditHistoryDbTable(ISessionContext context, IConnection connection) {
        if (NewAuditTable != null) {
            // SyncSystemMetadata also updates an audit table that Init found already existing.
            DBMaintainOperations.SyncSystemMetadata(NewAuditTable, false, context, connection);
        }
    }
}
