/*
 * Both extension methods forward to LoggingContext.FromSessionContext, so either name gives the
 * same result, including the SystemLog context when called on a null session context.
 */
using DataLayer;

namespace ServiceManager.Logging
{
    public static class SessionContextLoggingExtensions
    {
        public static LoggingContext GetLoggingInfo(this ISessionContext sessionContext)
        {
            return LoggingContext.FromSessionContext(sessionContext);
        }

        public static LoggingContext FromSessionContext(this ISessionContext sessionContext)
        {
            return LoggingContext.FromSessionContext(sessionContext);
        }
    }
}
