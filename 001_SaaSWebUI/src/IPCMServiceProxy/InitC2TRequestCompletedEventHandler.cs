/*
 * Signature for handlers notified when an InitC2TRequest call completes.
 */
namespace SaaS.WebUI.IPCMServiceProxy
{
    public delegate void InitC2TRequestCompletedEventHandler(object sender, InitC2TRequestCompletedEventArgs e);
}
