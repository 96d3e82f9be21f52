/*
 * Reports whether the identity table named by identityTableRef holds at least one record whose
 * LoginID equals the given login id, queried on the caller's connection.
 */
using System.Linq;
using global::DataLayer;

namespace DataLayer.Security.Sso
{
    public partial class SsoLoginController
    {
        private static bool LoginExists(IConnection connection, ISessionContext session, string loginId, string identityTableRef)
        {
            var query = new ObjectQuery(session, false) { Connection = connection };
            var identityTable = query.AddTable(identityTableRef);
            query.AddField(identityTable.TableKey, "LoginID");
            query.AddWhere(r => r.of[identityTable, "LoginID"] == loginId);
            return query.Any();
        }
    }
}
