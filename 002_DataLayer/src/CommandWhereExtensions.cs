/*
 * Lets Update and Delete commands take a raw SQL WHERE text, which is wrapped in SQLText.
 */
namespace DataLayer
{
    public static class CommandWhereExtensions
    {
        public static Update Where(this Update update, string sqlWhere)
        {
            return update.AddWhere(new SQLText(sqlWhere));
        }

        public static Delete Where(this Delete delete, string sqlWhere)
        {
            return delete.AddWhere(new SQLText(sqlWhere));
        }
    }
}
