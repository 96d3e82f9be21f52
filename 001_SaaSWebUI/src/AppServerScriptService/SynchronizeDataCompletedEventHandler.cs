/*
 * Handler for SynchronizeData completion, using plain AsyncCompletedEventArgs with no result.
 */
namespace SaaS.WebUI.AppServerScriptService
{
    public delegate void SynchronizeDataCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
}
