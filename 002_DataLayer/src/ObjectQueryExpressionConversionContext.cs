/*
 * Looks up field metadata by table key and field reference in a fixed collection of object tables.
 * When no table key is given, the first table is used.
 */
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class ObjectQueryExpressionConversionContext : IExpressionConversionContext
    {
        private IEnumerable<ObjectTable> queryTables;

        public ObjectQueryExpressionConversionContext(IEnumerable<ObjectTable> queryTables)
        {
            this.queryTables = queryTables;
        }

        public virtual IFieldMetaData GetFieldMeta(string tableKey, string fieldRef)
        {
            var result = default(IFieldMetaData);
            var qt = tableKey is null
                ? queryTables.FirstOrDefault()
                : queryTables.FirstOrDefault(t => t.TableKey == tableKey);
            // A missing table leaves result at its default of null, and a missing field also
            // returns null.
            if (qt != null && !qt.Table.Fields.TryGetValue(fieldRef, out result))
            {
                return null;
            }

            return result;
        }
    }
}
