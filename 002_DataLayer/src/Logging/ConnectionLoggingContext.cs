/*
 * Builds a LoggingContext from a connection's application, session, login and role, substituting
 * "SystemLog" when it has no application ID.
 */
namespace DataLayer.Logging
{
    using System;
    using ServiceManager.Logging;

    public static class ConnectionLoggingContext
    {
        public static LoggingContext Get(IConnection connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            // A null ApplicationID becomes "SystemLog"; session, login and role pass through
            // unchanged.
            return LoggingContext.FromParameters(connection.ApplicationID ?? "SystemLog",
                connection.SessionID, connection.LoginID, connection.CurrentRole);
        }
    }
}
