/*
 * A plain set of fields holding one authentication outcome: its status, credentials, tenant,
 * chosen role, available roles, session context and session key.
 */
using DataLayer;

namespace SaaS.WebUI.Extensions
{
    public class HttpAuthData
    {
        public HttpAuthStatus Status;

        public string Username;

        public string Password;

        public string TenantID;

        public string Role;

        public Roles Roles;

        public ISessionContext SessionContext;

        public SessionKey SessionKey;
    }
}
