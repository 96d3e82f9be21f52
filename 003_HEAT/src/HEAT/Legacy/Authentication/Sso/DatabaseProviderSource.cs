/*
 * Supplies SSO provider records for the tenant behind an IConnection. TenantId is the connection's
 * ApplicationID, so this source and the cache keys built from it follow the connection it was
 * created with.
 */
using DataLayer;

namespace HEAT.Legacy.Authentication.Sso
{
    /// <summary>
    /// Database specific SSO provider record source.
    /// </summary>
    public partial class DatabaseProviderSource : ISsoProviderSource
    {
        private IConnection connection;

        private string[] skipFields = {
            "RecId", "Certificate", "Attribute_Upn", "Attribute_Email",
            "Attribute_FirstName", "Attribute_LastName",
            "ForceLogin", "ShowLoginLinkOnLogoutPage" };

        public DatabaseProviderSource(IConnection connection)
        {
            this.connection = connection;
        }

        public string TenantId => this.connection.ApplicationID;
    }
}
