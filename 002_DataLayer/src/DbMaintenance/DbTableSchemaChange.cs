/*
 * Base for one table's schema change, run in steps: Init checks the database and records errors or
 * warnings, SyncWithDb applies the DDL, and the two audit methods align the audit history table
 * and its metadata. NewAuditTable holds generated audit metadata, or null when the table is not
 * audited.
 */
using DataLayer.CompositeObjects;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.Utility;
using SaaS.Exceptions;
using SaaS.Shared;
using SqlDb;

namespace DataLayer.DbMaintenance;
internal abstract class DbTableSchemaChange {
    protected TableMetaData NewAuditTable;
    public abstract void Init(DBMaintain.SyncResult syncResult, IConnection connection, ISessionContext context);
    public abstract bool NeedDisconnectAllUsers();
    public abstract void SyncWithDb(IConnection connection, ISessionContext context);
    public abstract void UpdateAuditHistoryDbTable(ISessionContext context, IConnection connection);

    /// <summary>
    /// Upserts by TableRef: inserts the audit metadata when none is stored and updates it
    /// otherwise. Returns early when no audit table was generated or the caller asks to leave audit
    /// schema untouched.
    /// </summary>
    public virtual void UpdateAuditHistoryTableMetadata(ISessionContext context, IConnection connection, bool noAuditSchemaChange) {
        if (NewAuditTable == null || noAuditSchemaChange) { return; }
        var t = Meta.Writable.Get<TableMetaData>(NewAuditTable.TableRef, context, connection);
        if (t == null) {
            Meta.Writable.Insert(NewAuditTable, context, connection);
        } else {
            Meta.Writable.Update(NewAuditTable, context, connection);
        }
    }

    protected TableMetaData GenAuditHistoryTableMetaData(TableMetaData table, ISessionContext sessionContext) {
        // Audit metadata is built only for a table with at least one audited field or
        // relationship, and never for an audit table itself; null means no audit table.
        if (table.AuditedFieldsAndRelationships != null && table.AuditedFieldsAndRelationships.Count > 0 && !AuditHistoryTableMetadata.IsAuditTableName(table.TableRef)) {
            return AuditHistoryTableMetadata.GenAuditHistoryTableMetaData(table, sessionContext);
        }
        return null;
    }

    public TableMetaData GetAuditTable() {
        return NewAuditTable;
    }
}
