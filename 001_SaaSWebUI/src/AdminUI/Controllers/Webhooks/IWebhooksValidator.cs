/*
 * Checks on a webhook tied to a quick action before it is added, updated, deleted or disabled,
 * plus checks on quick action and webhook ids. Every method returns void.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers.Webhooks
{
    public interface IWebhooksValidator
    {
        void ValidateAdd(WebhookRequestModel requestModel, QuickActionMetaData quickAction);

        void ValidateUpdate(WebhookRequestModel requestModel, QuickActionMetaData quickAction, IWebhookMetaData webhook);

        void ValidateDelete(string id, IWebhookMetaData webhookMetaData);

        void ValidateDisable(string id, IWebhookMetaData webhookMetaData);

        void ValidateQuickActionId(string id);

        void ValidateWebhookId(string id);
    }
}
