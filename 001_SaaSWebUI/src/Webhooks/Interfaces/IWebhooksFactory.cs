/*
 * Contract for getting the webhook helper and validator for an action type.
 */
namespace SaaS.WebUI.Webhooks.Interfaces
{
    public interface IWebhooksFactory
    {
        IWebhooksHelper GetWebhookHelper(string actionType);

        IWebhooksValidator GetWebhookValidator(string actionType);
    }
}
