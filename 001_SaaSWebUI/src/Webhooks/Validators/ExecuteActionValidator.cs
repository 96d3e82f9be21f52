/*
 * Rejects a webhook call by throwing ExecuteWebhookException when the extension is null, empty or
 * whitespace, or when the request is null. Otherwise it returns without looking inside the
 * request.
 */
using DataLayer;
using JalleVan.WebUI.Webhooks.Exceptions;
using SaaS.WebUI.Webhooks.Interfaces;
using SaaS.WebUI.Webhooks.Models;

namespace SaaS.WebUI.Webhooks.Validators
{
    public class ExecuteActionValidator : IWebhooksValidator
    {
        public void Validate(string extension, ExecuteRequestBody request)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                throw new ExecuteWebhookException(S._S("Webhook extension must be supplied."));
            }

            if (request == null)
            {
                throw new ExecuteWebhookException(S._S("Webhook request must be supplied."));
            }
        }
    }
}
