using SaaS.WebUI.Services;

namespace SaaS.WebUI
{
    public static class UnsafeSessionContextExtensions
    {
        /// <summary>
        /// The session context of a session key without validating the session's role and expiry.
        /// </summary>
        public static SessionContext CreateUnsafeSessionContext(this string sessionKey)
        {
            return SecurityController.CreateUnsafeSessionContext(sessionKey);
        }
    }
}
