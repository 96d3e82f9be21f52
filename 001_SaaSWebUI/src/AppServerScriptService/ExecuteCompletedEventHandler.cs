/*
 * Handler signature for the Execute completion event, receiving ExecuteCompletedEventArgs.
 */
namespace SaaS.WebUI.AppServerScriptService
{
    public delegate void ExecuteCompletedEventHandler(object sender, ExecuteCompletedEventArgs e);
}
