/*
 * Signature for handlers notified when a cancel-application call completes.
 */
namespace SaaS.WebUI.IPCMServiceProxy
{
    public delegate void CancelApplicationCompletedEventHandler(object sender, CancelApplicationCompletedEventArgs e);
}
