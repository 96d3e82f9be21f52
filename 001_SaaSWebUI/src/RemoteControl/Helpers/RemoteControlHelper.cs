using System;
using DataLayer;
using RemoteControl;
using SaaS.WebUI.RemoteControl.models;

namespace SaaS.WebUI.RemoteControl.Helpers
{
    public static class RemoteControlHelper
    {
        public static RemoteControlSessionResult GetSessionDetails(string sessionId, ISessionContext sessionContext, IConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            throw new NotImplementedException();
        }

        public static bool SyncSessions(ISessionContextEx sessionContext)
        {
            if (sessionContext == null)
                throw new ArgumentNullException(nameof(sessionContext));
            throw new NotImplementedException();
        }

        public static RemoteControlValidationResult ValidateRemoteControlCredentials(ISessionContextEx sessionContext)
        {
            if (sessionContext == null)
                throw new ArgumentNullException(nameof(sessionContext));
            throw new NotImplementedException();
        }

        public static NtrClient GetNTRClient(ISessionContext sessionContext)
        {
            if (sessionContext == null)
                throw new ArgumentNullException(nameof(sessionContext));
            throw new NotImplementedException();
        }

        public static string InsertSession(NtrSession session, string contextObjectName, string contextObjectRecId, string password, string subject, bool isAttended,
            ISessionContext sessionContext, IConnection connection, SaveAndActionResponse response)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            throw new NotImplementedException();
        }

        public static void UpdateSession(string sessionObjectRecId, string state, DateTime? startDateTime, DateTime? endDateTime, bool isAttended,
            ISessionContext sessionContext, IConnection connection, string subject)
        {
            if (string.IsNullOrEmpty(sessionObjectRecId))
                throw new ArgumentNullException(nameof(sessionObjectRecId));
            throw new NotImplementedException();
        }
    }
}
