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
            // the gateway accepts the tenant's account when it answers a session lookup (an unknown session is no error)
            var result = new RemoteControlValidationResult();
            try
            {
                GetNTRClient(sessionContext).GetSession(Guid.Empty.ToString("N"));
                result.IsValid = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        public static NtrClient GetNTRClient(ISessionContext sessionContext)
        {
            if (sessionContext == null)
                throw new ArgumentNullException(nameof(sessionContext));
            // the remote-control account of the tenant's licence (RemoteControlLicenseUploadHandler)
            var settings = System.Web.Configuration.WebConfigurationManager.AppSettings;
            return new NtrClient(settings["RemoteControl.WebServiceUrl"], settings["RemoteControl.AdminUsername"], settings["RemoteControl.AdminPassword"]);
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
