/*
 * Adds raw SQL where text, or a contains-style LIKE on a field.
 */
namespace DataLayer
{
    public static class QuerySyntaxTextWhereExtensions
    {
        public static void AddWhere(this QuerySyntax query, string sqlWhere)
        {
            query.AddWhere(new SQLText(sqlWhere));
        }

        public static void AddLike(this QuerySyntax query, string fieldName, string value)
        {
            // Brackets are escaped first so that the brackets added next stay as they are; for
            // example "5%_a" becomes "%5[%][_]a%", and null becomes "%%".
            var pattern = (value ?? string.Empty)
                .Replace("[", "[[]")
                .Replace("%", "[%]")
                .Replace("_", "[_]");
            query.AddWhere(new SQLText(fieldName + " LIKE " + ClientDataController.GetSQLStringEncode("%" + pattern + "%")));
        }
    }
}
