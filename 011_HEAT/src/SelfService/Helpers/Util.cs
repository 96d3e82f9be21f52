/*
 * Reads an integer field from a record, falling back to the given default when the record is null
 * or the field holds no value.
 */
using DataLayer;

namespace HEAT.SelfService.Helpers
{
    public static class Util
    {
        public static int NVL(Record record, string tableName, string fieldName, int defaultValue)
        {
            if (record == null)
            {
                return defaultValue;
            }

            return record.of[tableName, fieldName].FetchInt() ?? defaultValue;
        }
    }
}
