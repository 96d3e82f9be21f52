/*
 * Adds a SetValue overload that takes only a column name and sets that column to null.
 */
namespace DataLayer
{
    public static class InsertUpdateExtensions
    {
        public static void SetValue(this InsertUpdate statement, string columnName)
        {
            statement.SetValue(columnName, (object)null);
        }
    }
}
