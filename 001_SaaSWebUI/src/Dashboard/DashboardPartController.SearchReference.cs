/*
 * Builds an HTML list of the names of dashboard parts whose Data or Config text contains the
 * search id, one li element per match. A LIKE pattern with wildcards on both sides matches the id
 * anywhere in either column. Each name is HTML-encoded before being appended, and an empty string
 * comes back when nothing matches.
 */
using System.Text;
using System.Web;
using DataLayer;

namespace SaaS.WebUI.Dashboard
{
    public partial class DashboardPartController
    {
        public static string GetSearchReference(string searchId, ISessionContext sessionContext)
        {
            var parts = new StringBuilder();
            string pattern = "%" + searchId + "%";
            using (IConnection connection = new Connection(sessionContext))
            {
                var query = new Query();
                query.Connection = connection;
                query.AddTable("Frs_def_DashboardPart");
                query.AddFields("RecId", "Name");
                query.AddWhere(r => SQLFunctions.Like(r.tf["Data"], (DataValue)pattern) || SQLFunctions.Like(r.tf["Config"], (DataValue)pattern));
                foreach (Record r in query)
                {
                    parts.Append("<li>").Append(HttpUtility.HtmlEncode(r.tf["Name"].GetString())).Append("</li>");
                }
            }
            return parts.ToString();
        }
    }
}
