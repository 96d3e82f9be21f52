/*
 * Labels a table for messages: schema "dbo" with "Orders" gives "dbo.Orders", and a null or empty
 * schema gives "Orders".
 */
namespace DataLayer
{
    public partial class DlBusinessObjectCheckValidation
    {
        private static string BOInfo(string tableName, string schema, IConnection connection)
        {
            return string.IsNullOrEmpty(schema) ? tableName : schema + "." + tableName;
        }
    }
}
