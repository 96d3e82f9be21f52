using System;

namespace DataLayer
{
    public static class SessionContextIdExtensions
    {
        public static string SessionID(this ISessionContext sessionContext)
        {
            return sessionContext?.SessionId();
        }

        /// <summary>
        /// A new id under which an error of the session is reported and logged.
        /// </summary>
        public static string IncidentID(this ISessionContext sessionContext)
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }
}
