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
        if (_tableMetaDiff == null)
        {
            _tableMetaDiff = TableMetaDiff.GetTableMetaDiff(_currentTable, _newTable, connection, context, ForceLocalizedFields);
        }
    }
}
