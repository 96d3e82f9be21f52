/*
 * Builds a LoggingContext from a session context's application, session, login and role, leaving
 * the constructor's final argument null.
 */
namespace DataLayer.Logging
{
    using System;
    using ServiceManager.Logging;

    public static class SessionLoggingContext
    {
        public static LoggingContext Get(ISessionContext context)
        {
            if(context == null) throw new ArgumentNullException("sessionContext");

            return new LoggingContext(context.ApplicationID(),
                context.SessionId(), context.LoginID(), context.CurrentRole(), null);
        }
    }
}
