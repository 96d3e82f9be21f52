/*
 * Prepares an ALTER TABLE schema change. If the table is missing from the database, it records an
 * error and stops. Otherwise it loads the live schema and computes the metadata diff between the
 * current and new table definitions.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.DbMaintenance;

internal sealed partial class DbTableSchemaChange_Alter
{
    public override void Init(DBMaintain.SyncResult syncResult, IConnection connection, ISessionContext context)
    {
        if (SchemaQuery.TableExists(connection, _currentTable.TableName, null) == false)
        {
            syncResult.AddError(S._S("Cannot alter table '{0}' because this table not found in the database", _currentTable.TableName));
            return;
        }

        _tableSchema = SchemaQuery.GetTableSchema(connection, _currentTable.TableName);
        // The diff is built only while none exists yet, so calling Init again keeps the first diff
        // and only reloads the schema.
        if (_tableMetaDiff == null)
        {
            // column names compare without case, as on SQL Server: the schema answers them in PostgreSQL's lower case (SyncSystemMetadata's audit tables)
            _currentTable.Fields = new Dictionary<string, FieldMetaData>(_currentTable.Fields, StringComparer.OrdinalIgnoreCase);
            // The copies replace both tables' Fields. Building them throws ArgumentException if
            // two field names differ only by case.
            _newTable.Fields = new Dictionary<string, FieldMetaData>(_newTable.Fields, StringComparer.OrdinalIgnoreCase);
            _tableMetaDiff = TableMetaDiff.GetTableMetaDiff(_currentTable, _newTable, connection, context, ForceLocalizedFields);
        }
    }
}
