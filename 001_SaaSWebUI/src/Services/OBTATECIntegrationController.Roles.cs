/*
 * Lists the distinct role RecIds linked to a user. It inner-joins the current user table to the
 * role table and filters on the user's RecId. A user with no roles, or no matching user, gives an
 * empty list. The roles keep the order in which the query first returns them.
 */
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition;
using static DataLayer.Security.SaaS.AuthorizationSaaS;

namespace SaaS.WebUI.Services
{
    public partial class OBTATECIntegrationController
    {
        List<string> GetListOfRolesForUser(DataLayer.ISessionContext context, string userRecId)
        {
            var roles = new List<string>();
            // The user table is taken from the session's current user, so userRecId must be a
            // record in that same table.
            string userTableRef = CachedUserInfo.GetCurrentUserTable(context).TableRef;
            var query = new ObjectQuery(context);
            ObjectTable user = query.AddTable(userTableRef);
            // The inner join leaves out users who have no related role.
            ObjectTable role = query.AddRelatedTable("role", "Bradalin_def_role#", user, string.Empty, QueryJoinKind.Inner);
            query.AddField(role.TableKey, "RecId");
            query.AddWhere(r => r.of[user, "RecId"] == (DataValue)userRecId);
            using (query.Connection = new Connection(context))
            {
                foreach (Record r in query)
                {
                    string roleId = r.of[role, "RecId"].GetString();
                    if (!string.IsNullOrEmpty(roleId) && !roles.Contains(roleId))
                    {
                        roles.Add(roleId);
                    }
                }
            }
            return roles;
        }
    }
}
