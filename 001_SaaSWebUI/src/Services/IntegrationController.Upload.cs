/*
 * Marks a connection's upload as locked and stores uploaded file bytes on the connection row,
 * updating LastModBy and LastModDateTime each time.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public partial class IntegrationController
    {
        public static void LockUploadFile(string connectionId, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(connectionTable) { Connection = connection };
                update.SetValue("UploadLocked", true);
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)connectionId);
                // Execute returns the number of rows changed; anything other than exactly one
                // raises ArgumentException, and by then the update has already run.
                if (update.Execute() != 1)
                {
                    throw new ArgumentException(S._S("Connection {0} was not found.", connectionId), "connectionId");
                }
            }
        }

        /// <summary>
        /// With unlock false, UploadLocked keeps its value, so a lock set by LockUploadFile can
        /// outlive this save. Null bytes are stored as given.
        /// </summary>
        public static void SaveUploadFile(string connectionId, byte[] fileBytes, ISessionContext context, bool unlock)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(connectionTable) { Connection = connection };
                update.SetValue("UploadFile", fileBytes);
                if (unlock)
                {
                    update.SetValue("UploadLocked", false);
                }
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)connectionId);
                update.Execute();
            }

            // the file goes to the integration service, which runs the connection's integrations when they are scheduled
            if (fileBytes != null && fileBytes.Length > 0 && context is SessionContext)
            {
                // Watch needs the concrete SessionContext, so other ISessionContext types skip
                // this call, as do empty files.
                IntegrationHostStandIn.IntegrationServiceStandIn.Watch(connectionId, (SessionContext)context);
            }
        }
    }
}
