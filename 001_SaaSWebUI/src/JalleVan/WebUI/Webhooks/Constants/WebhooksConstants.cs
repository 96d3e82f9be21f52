/*
 * Holds the quick action type name and the name of the quick action variable that receives a
 * webhook's body.
 */
namespace JalleVan.WebUI.Webhooks.Constants
{
    public class WebhooksConstants
    {
        public const string QuickActionActionType = "quickaction";

        public const string WebhooksVariableName = "WebhookBody";
    }
}
