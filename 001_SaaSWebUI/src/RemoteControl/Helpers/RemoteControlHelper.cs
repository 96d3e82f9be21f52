/*
 * Keeps remote-control sessions as Journal records with the RemoteControlSession category and
 * reaches the remote-control gateway through an NtrClient built from application settings.
 * InsertSession writes a record and UpdateSession overwrites its state, times and subject by
 * RecId. GetSessionDetails reads one record by gateway session id. SyncSessions copies the
 * gateway's state onto every record not yet inactive. ValidateRemoteControlCredentials only probes
 * the gateway. The caller supplies the connection for the single-record calls, while SyncSessions
 * opens and disposes its own.
 */
using System;
using System.Linq;
using DataLayer;
using RemoteControl;
using SaaS.WebUI.RemoteControl.models;

namespace SaaS.WebUI.RemoteControl.Helpers
{
    public static class RemoteControlHelper
    {
        private const string JournalTable = "Journal";
        /// <summary>
        /// Every query filters on this category and InsertSession writes it, so only records made
        /// here are found.
        /// </summary>
        private const string SessionCategory = "RemoteControlSession";

        /// <summary>
        /// Returns null when no record matches, and the first record when several do. Throws
        /// ArgumentNullException on a null connection.
        /// </summary>
        public static RemoteControlSessionResult GetSessionDetails(string sessionId, ISessionContext sessionContext, IConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            // the session's journal record (Journal#RemoteControlSession) on the record it was started from
            var query = new Query { Connection = connection };
            query.AddTable(JournalTable);
            query.AddFields("RecId", "SessionId", "Subject", "StartDateTime");
            query.AddWhere(r => r.tf["Category"] == SessionCategory && r.tf["SessionId"] == sessionId);
            return query.Select(r => new RemoteControlSessionResult
            {
                SessionObjectRecId = r.tf["RecId"].FetchString(),
                SessionId = r.tf["SessionId"].FetchString(),
                SessionSubject = r.tf["Subject"].FetchString(),
                StartDateTime = r.tf["StartDateTime"].FetchDateTime()
            }).FirstOrDefault();
        }

        /// <summary>
        /// Records whose stored state already equals the gateway's (compared case-insensitively),
        /// or whose session the gateway does not return, are left untouched. Always returns true,
        /// and errors from the gateway or database propagate.
        /// </summary>
        public static bool SyncSessions(ISessionContextEx sessionContext)
        {
            if (sessionContext == null)
                throw new ArgumentNullException(nameof(sessionContext));
            // the open sessions take the gateway's state; one that has ended there gets its end time
            NtrClient client = GetNTRClient(sessionContext);
            // The state is compared as the enum's name, which is how InsertSession and
            // UpdateSession store it.
            string inactive = NtrSessionState.Inactive.ToString();
            using (var connection = new Connection(sessionContext))
            {
                var query = new Query { Connection = connection };
                query.AddTable(JournalTable);
                query.AddFields("RecId", "SessionId", "SessionState", "StartDateTime", "IsAttended", "Subject");
                query.AddWhere(r => r.tf["Category"] == SessionCategory && r.tf["SessionState"] != inactive);
                // ToList finishes reading before any update runs on the same connection. A null
                // IsAttended counts as false.
                foreach (var open in query.Select(r => new { RecId = r.tf["RecId"].FetchString(), SessionId = r.tf["SessionId"].FetchString(), State = r.tf["SessionState"].FetchString(),
                    Start = r.tf["StartDateTime"].FetchDateTime(), IsAttended = r.tf["IsAttended"].FetchBool() ?? false, Subject = r.tf["Subject"].FetchString() }).ToList())
                {
                    NtrSession session = client.GetSession(open.SessionId);
                    if (session != null && !string.Equals(session.State.ToString(), open.State, StringComparison.OrdinalIgnoreCase))
                    {
                        // Start time is the gateway's, or the stored one. End time is set only for
                        // Inactive: the gateway's end time, or the current UTC time. Any other
                        // state clears it. For example, stored "Active" and gateway Inactive with
                        // no end time gives "Inactive" with an end time of now.
                        UpdateSession(open.RecId, session.State.ToString(), session.StartDateTime ?? open.Start,
                            session.State == NtrSessionState.Inactive ? session.EndDateTime ?? DateTime.UtcNow : (DateTime?)null, open.IsAttended, sessionContext, connection, open.Subject);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// IsValid is set only when the lookup returns without throwing. Any exception leaves it
        /// false and puts its message in ErrorMessage.
        /// </summary>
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

        /// <summary>
        /// Reads the service URL and admin account from the web.config appSettings and builds a new
        /// client on every call.
        /// </summary>
        public static NtrClient GetNTRClient(ISessionContext sessionContext)
        {
            if (sessionContext == null)
                throw new ArgumentNullException(nameof(sessionContext));
            // the remote-control account of the tenant's licence (RemoteControlLicenseUploadHandler)
            var settings = System.Web.Configuration.WebConfigurationManager.AppSettings;
            return new NtrClient(settings["RemoteControl.WebServiceUrl"], settings["RemoteControl.AdminUsername"], settings["RemoteControl.AdminPassword"]);
        }

        /// <summary>
        /// Creates the RecId with ODB.NewGuid for the tenant and links the record to the context
        /// object through the ParentLink fields. Writes the id to response.insertedId when a
        /// response is given, and returns it. Throws on a null session.
        /// </summary>
        public static string InsertSession(NtrSession session, string contextObjectName, string contextObjectRecId, string password, string subject, bool isAttended,
            ISessionContext sessionContext, IConnection connection, SaveAndActionResponse response)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            string recId = ODB.NewGuid(sessionContext.ApplicationID());
            var insert = new Insert(JournalTable) { Connection = connection };
            insert.SetValue("RecId", recId);
            insert.SetValue("Category", SessionCategory);
            insert.SetValue("SessionId", session.SessionId);
            insert.SetValue("SessionState", session.State.ToString());
            insert.SetValue("SessionPassword", password);
            insert.SetValue("Subject", subject);
            insert.SetValue("IsAttended", isAttended);
            insert.SetValue("StartDateTime", session.StartDateTime);
            insert.SetValue("EndDateTime", session.EndDateTime);
            insert.SetValue("ParentLink_RecID", contextObjectRecId);
            insert.SetValue("ParentLink_Category", contextObjectName);
            insert.SetValue("CreatedBy", sessionContext.LoginID());
            insert.SetValue("CreatedDateTime", DateTime.UtcNow);
            insert.Execute();
            if (response != null)
                response.insertedId = recId;
            return recId;
        }

        /// <summary>
        /// Overwrites all listed columns, so a null start or end time is stored as null. Throws
        /// ArgumentNullException when the RecId is null or empty.
        /// </summary>
        public static void UpdateSession(string sessionObjectRecId, string state, DateTime? startDateTime, DateTime? endDateTime, bool isAttended,
            ISessionContext sessionContext, IConnection connection, string subject)
        {
            if (string.IsNullOrEmpty(sessionObjectRecId))
                throw new ArgumentNullException(nameof(sessionObjectRecId));
            var update = new Update(JournalTable) { Connection = connection };
            update.SetValue("SessionState", state);
            update.SetValue("StartDateTime", startDateTime);
            update.SetValue("EndDateTime", endDateTime);
            update.SetValue("IsAttended", isAttended);
            update.SetValue("Subject", subject);
            update.SetValue("LastModBy", sessionContext.LoginID());
            update.SetValue("LastModDateTime", DateTime.UtcNow);
            update.AddWhere(r => r.tf["RecId"] == sessionObjectRecId);
            update.Execute();
        }
    }
}
