/*
 * Handler signature for GetExternalPicklistData completion with its own event args.
 */
namespace SaaS.WebUI.AppServerScriptService
{
    public delegate void GetExternalPicklistDataCompletedEventHandler(object sender, GetExternalPicklistDataCompletedEventArgs e);
}
