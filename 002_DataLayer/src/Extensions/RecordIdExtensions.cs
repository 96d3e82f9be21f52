/*
 * Lets record-id strings call the null-id and new-id checks of DataModel as extension methods,
 * passing the string unchanged.
 */
namespace DataLayer.Extensions
{
    public static class RecordIdExtensions
    {
        public static bool IsNullRecordId(this string id)
        {
            return DataModel.IsNullRecordId(id);
        }

        public static bool IsNewRecordId(this string recId)
        {
            return DataModel.IsNewRecordId(recId);
        }
    }
}
