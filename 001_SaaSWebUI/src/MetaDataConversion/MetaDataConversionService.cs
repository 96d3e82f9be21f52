using System;
using DataLayer;
using DataLayer.DbMaintenance;
using MetaDataDefinition.Revisions.R1.DTO;

namespace SaaS.WebUI.MetaDataConversion
{
    public class MetaDataConversionService
    {
        public TableMetaData ConvertDef(ISessionContext context, string type, string boName, string itsmConnectionString)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (string.IsNullOrEmpty(boName))
            {
                throw new ArgumentNullException("boName");
            }

            // the ITSM database named by the connection string, through the tenant's provider; no file names an ITSM definition
            // format, so the business object's definition is its table's columns, indexes and key (type selects nothing)
            using (var connection = new Connection(new ConnectionParams(ODB.GetConnectionParams(context).Provider, itsmConnectionString, false, null)))
            {
                SchemaTableInfo schema = SchemaQuery.GetTableSchema(connection, boName) ?? throw new ArgumentException("The ITSM database has no table " + boName + ".", "boName");
                if (schema.primaryKeyConstraint != null && schema.primaryKeyConstraint.columns.Count > 1)
                {
                    schema.primaryKeyConstraint = null; // the builder would drop a key of several columns from the ITSM table
                }

                var table = DBMaintainOperations.CreateTableMetaDataFromSchema(schema.name, schema, connection);
                table.DesignerName = table.DisplayName = schema.name;
                return TableMetaData.ToDTO(table);
            }
        }
    }
}
