/*
 * Finds the RecId of the first record whose column holds a link field's value, using the session
 * stored on the current HTTP request.
 */
namespace SaaS.WebUI.ServiceAPI
{
    using System.Linq;
    using System.Web;
    using DataLayer;

    public partial class ObjectDSPMetadataProvider
    {
        private static string GetRecId(ParsedLinkField linkField)
        {
            if (linkField == null || string.IsNullOrEmpty(linkField.XmlTableName) || string.IsNullOrEmpty(linkField.XmlColumnName))
            {
                return null;
            }

            // With no session context on the current request there is nothing to open a connection
            // with, so the result is null.
            var sessionContext = HttpContext.Current == null ? null : HttpContext.Current.Items[ContextConst.SessionContext] as ISessionContext;
            if (sessionContext == null)
            {
                return null;
            }

            // The table ref must end in "#", so "Employee" becomes "Employee#" and "Employee#"
            // stays as it is.
            string tableRef = linkField.XmlTableName.EndsWith("#") ? linkField.XmlTableName : linkField.XmlTableName + "#";
            string columnName = linkField.XmlColumnName;
            string columnValue = linkField.XmlColumnValue;
            using (var connection = new Connection(sessionContext))
            {
                // Top = 1 together with FirstOrDefault gives the primary key of the first matching
                // row, or null when no row matches.
                var query = new ObjectQuery(sessionContext) { Connection = connection, Top = 1 };
                ObjectTable table = query.AddTable(tableRef);
                ObjectField recId = query.AddField(table.TableKey, table.Table.PrimaryKeyFieldRef);
                query.AddWhere(r => r.of[table, columnName] == columnValue);
                return query.Select(r => r.of[recId].GetString()).FirstOrDefault();
            }
        }
    }
}
