/*
 * Deletes a business object once TableDeleteAllowed approves it, handing the work to
 * DeleteObjectNewImplementation. If the delete is refused and no result object was passed in,
 * ApplicationException is thrown with the errors joined by newlines. If a result object was passed
 * in, the error is added to it and false is returned. A given connection is reused; otherwise a
 * new one is opened and disposed.
 */
using DataLayer;
using static DataLayer.DbMaintenance.DBMaintain;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class AppDesignCtrl
    {
        private static bool DeleteObjectOldImplementation(string strRef, ISessionContext context, SyncResult result, IConnection connection)
        {
            var syncResult = result ?? new SyncResult { Ok = true };
            if (!TableDeleteAllowed(strRef, context))
            {
                syncResult.Ok = false;
                syncResult.AddSingleError(string.Format("Business object {0} cannot be deleted.", strRef));
                if (result == null)
                {
                    throw new System.ApplicationException(string.Join("\n", syncResult.Errors));
                }
                return false;
            }
            if (connection != null)
            {
                return DeleteObjectNewImplementation(strRef, context, syncResult, connection);
            }
            using (var ownConnection = new Connection(context))
            {
                return DeleteObjectNewImplementation(strRef, context, syncResult, ownConnection);
            }
        }
    }
}
