/*
 * Loads the stored Data text of one LDAP configuration row by record id, returning the first
 * match's value, or null when no row matches.
 */
using DataLayer;

namespace SaaS.WebUI.src.LDAP
{
    public static partial class LDAPPasswordHelper
    {
        private const string LdapConfigurationTable = "Frs_ops_ldap_configuration";

        public static string LoadWizardJson(string recId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var query = new Query { Connection = connection };
                query.AddTable(LdapConfigurationTable);
                query.AddFields("RecId", "Data");
                query.AddWhere(r => r.tf["RecId"] == recId);
                foreach (var record in query)
                {
                    // Returning from inside the loop still disposes the connection.
                    return record.tf["Data"].FetchString();
                }
            }

            return null;
        }
    }
}
