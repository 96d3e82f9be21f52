/*
 * Account operations that work from a context item dictionary: resolve the tenant, log out while
 * collecting cookies to send, get or create a session, and check EULA acceptance. keepRole
 * defaults to true.
 */
using System.Collections;
using System.Collections.Generic;
using DataLayer;

namespace AppServer.Common
{
    public interface IOIDCAccountService
    {
        string ResolveTenantId(IDictionary contextItems);

        string Logout(IDictionary contextItems, List<DataLayer.HttpCookie> sendCookies, string appPath, bool keepRole = true);

        ISessionContext GetCurrentSessionContext(IDictionary contextItems);

        ISessionContext CreateSessionFromSID(System.Web.HttpContext httpContext);

        bool IsEulaAcceptanceRequired(string appId, ISessionContext sessionContext);
    }
}
