/*
 * Handler signature for GetExternalData completion, receiving GetExternalDataCompletedEventArgs.
 */
namespace SaaS.WebUI.AppServerScriptService
{
    public delegate void GetExternalDataCompletedEventHandler(object sender, GetExternalDataCompletedEventArgs e);
}
