/*
 * Declares one operation that clears an employee's notifications within a session context.
 */
using DataLayer;

namespace ServiceManager.Platform.Shared.Contract.PushNotifications
{
    public interface INotificationCorner
    {
        void ClearAllNotifications(string employeeRecId, ISessionContext sessionContext);
    }
}
