/*
 * Drops a table, its separate composite view and its audit history table, then removes the audit
 * metadata. Init records whether the table exists and SyncWithDb relies on that flag, so Init must
 * run first. No audit metadata is generated here, so NewAuditTable stays null and the inherited
 * upsert does nothing.
 */
using DataLayer.CompositeObjects;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Utility;
using SqlDb;

namespace DataLayer.DbMaintenance;
internal class DbTableSchemaChange_Drop : DbTableSchemaChange {
    private readonly string _tableName;
    private string _viewName;
    private readonly ITableMetaData _oldAuditTable;
    /// <summary>
    /// Set only by Init; until then it is false and SyncWithDb skips the drop.
    /// </summary>
    private bool _tableExists;

    public DbTableSchemaChange_Drop(string tableName, string viewName, ITableMetaData oldAuditTable) {
        _tableName = tableName;
        _viewName = viewName;
        _oldAuditTable = oldAuditTable;
    }

    public override void Init(DBMaintain.SyncResult syncResult, IConnection connection, ISessionContext context) {
        _tableExists = SchemaQuery.TableExists(connection, _tableName, null);
        if (_tableExists == false) {
            // A missing table or a missing old audit table counts as an error, not a warning.
            syncResult.AddError(S._S("Cannot drop table '{0}' because this table not found in the database", _tableName));
        }
        if (_oldAuditTable != null && SchemaQuery.TableExists(connection, _oldAuditTable.TableName, null) == false) {
            syncResult.AddError(S._S("Cannot drop table '{0}' because this table not found in the database", _oldAuditTable.TableName));
        }
    }

    public override bool NeedDisconnectAllUsers() {
        // Always true.
        return true;
    }

    public override void SyncWithDb(IConnection connection, ISessionContext context) {
        // The view is dropped only when a name is given and it differs from the table name.
        if(string.IsNullOrEmpty(_viewName) == false && _viewName != _tableName) {
            CompositeContractController.DropCompositeView(connection, _viewName);
        }
        if (_tableExists) {
            DDL.DropTable(connection, _tableName);
        }
    }

    public override void UpdateAuditHistoryDbTable(ISessionContext context, IConnection connection) {
        // The audit table name is derived from the table name, whether or not an old audit table
        // was passed in.
        DDL.QuietDropTable(connection, AuditHistoryTableMetadata.GetAuditTableName(_tableName));
    }

    public override void UpdateAuditHistoryTableMetadata(ISessionContext context, IConnection connection,
        bool noAuditSchemaChange) {
        // The base call is a no-op here because NewAuditTable is null; the real work is removing
        // the audit metadata if it is stored.
        base.UpdateAuditHistoryTableMetadata(context, connection, noAuditSchemaChange);
        var auditTableRef = AuditHistoryTableMetadata.GetAuditTableRef(_tableName);
        if (Meta.Readonly.Get<TableMetaData>(auditTableRef, context, connection) != null) {
            Meta.Writable.Delete<TableMetaData>(AuditHistoryTableMetadata.GetAuditTableRef(_tableName), context, connection);
        }
    }
}
