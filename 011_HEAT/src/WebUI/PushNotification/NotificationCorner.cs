using DataLayer;
using ServiceManager.Platform.Shared.Contract.PushNotifications;

namespace HEAT.WebUI.PushNotification
{
    /// <summary>
    /// A mobile user's notification corner: the push notifications kept for an employee in dallelix_PushNotificationCorner.
    /// </summary>
    public class NotificationCorner : INotificationCorner
    {
        public void ClearAllNotifications(string employeeRecId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var delete = new Delete("dallelix_PushNotificationCorner") { Connection = connection })
            {
                delete.AddWhere(r => r.tf["dallelix_EmpLink"] == employeeRecId);
                delete.Execute();
            }
        }
    }
}
