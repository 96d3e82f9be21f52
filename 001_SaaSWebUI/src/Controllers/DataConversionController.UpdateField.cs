/*
 * Sets one field of one row, found through the table's primary key field, to a string value. The
 * update runs on the caller's connection, which this method does not dispose.
 */
using System;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Controllers
{
    internal partial class DataConversionController
    {
        private static void UpdateFieldDataInternal(ITableMetaData tableMeta, String fieldName, String recId, String fieldValue, IConnection connection)
        {
            string keyField = tableMeta.PrimaryKeyFieldRef;
            using (var update = new Update(tableMeta.TableName) { Connection = connection })
            {
                update.SetValue(fieldName, fieldValue);
                update.AddWhere(r => r.tf[keyField] == recId);
                update.Execute();
            }
        }
    }
}
