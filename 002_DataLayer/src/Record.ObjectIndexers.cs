/*
 * Indexers that forward table-and-field or QueryField lookups to the of object record.
 */
namespace DataLayer
{
    public partial class Record
    {
        public ObjectDataValue this[ObjectTable table, string fieldName] => of[table, fieldName];

        public ObjectDataValue this[string tableKey, string fieldName] => of[tableKey, fieldName];

        public ObjectDataValue this[QueryField field] => of[field];
    }
}
