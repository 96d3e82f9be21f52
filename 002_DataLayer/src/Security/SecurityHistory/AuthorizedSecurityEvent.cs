/*
 * Security event tied to a signed-in caller, built from either a session context or an open
 * connection. Tenant, login, role and session id come from the connection when there is one,
 * otherwise from the session context. GetConnection opens a connection from the session context on
 * first use and marks it internal. Dispose closes only a connection this object created; one
 * passed in stays the caller's to close.
 */
using System;

namespace DataLayer.Security.SecurityHistory
{
    public class AuthorizedSecurityEvent : SecurityEvent, IDisposable
    {
        private ISessionContext SessionContext { get; set; }
        private IConnection Connection { get; set; }

        private bool IsInternalConnection { get; set; }

        /// <summary>
        /// Connection stays null until GetConnection is called, so the getters read from the
        /// session context until then.
        /// </summary>
        public AuthorizedSecurityEvent(ISessionContext sessionContext, SecurityEventType eventType)
            : base(sessionContext.ApplicationID(), eventType)
        {
            SessionContext = sessionContext;
        }

        public AuthorizedSecurityEvent(IConnection connection, SecurityEventType eventType)
            : base(connection.ApplicationID, eventType)
        {
            this.Connection = connection;
            IsInternalConnection = false;
        }

        public virtual string GetTenantId()
        {
            if (Connection != null)
            {
                return Connection.ApplicationID;
            }
            return SessionContext.ApplicationID();
        }

        public virtual string GetLoginId()
        {
            if (Connection != null)
            {
                return Connection.LoginID;
            }
            return SessionContext.LoginID();
        }

        public virtual string GetCurrentRole()
        {
            if (Connection != null)
            {
                return Connection.CurrentRole;
            }
            return SessionContext.CurrentRole();
        }

        public virtual string GetSessionId()
        {
            if (Connection != null)
            {
                return Connection.SessionID;
            }
            return SessionContext.SessionId();
        }
        
        public virtual IConnection GetConnection()
        {
            if (Connection != null)
            {
                return Connection;
            }

            // The flag marks this connection as owned here, so Dispose will close it. From now on
            // the getters read from this connection too.
            IsInternalConnection = true;

            Connection = new Connection(SessionContext);

            return Connection;
        }

        /// <summary>
        /// Dispose connection if it was created internally
        /// </summary>
        public void Dispose()
        {
            if (Connection != null && IsInternalConnection)
            {
                Connection.Dispose();
            }
        }
    }
}
