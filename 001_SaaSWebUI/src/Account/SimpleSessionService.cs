/*
 * Authenticates the current HTTP request through SecurityController.DoAuth and exposes the result
 * two ways: HasSession reports success as a bool, while SessionContext throws the returned
 * validation exception or builds a context from the converted request.
 */
using System.Web;
using DataLayer;
using HEAT.WebUI;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Account
{
    /// <summary>
    /// LegacySessionManager-based implementation of <see cref="ISimpleSessionService"/>.
    /// </summary>
    public class SimpleSessionService : ISimpleSessionService
    {
        public ISessionContext SessionContext
        {
            get
            {
                // Authentication runs on every read of this property, so each access validates the
                // request again.
                var ex = DoAuth(HttpContext.Current);
                if (ex != null)
                    throw ex;
                return new SessionContext(ContextConverter.Convert(HttpContext.Current));
            }
        }

        private static DataLayer.Security.ValidateSessionException DoAuth(HttpContext context)
        {
            return SecurityController.DoAuth(context, false);
        }

        public bool HasSession
        {
            get { return DoAuth(HttpContext.Current) == null; }
        }

    }
}
