/*
 * Signature for handlers notified when an applications-list call completes.
 */
namespace SaaS.WebUI.IPCMServiceProxy
{
    public delegate void GetApplicationsListCompletedEventHandler(object sender, GetApplicationsListCompletedEventArgs e);
}
