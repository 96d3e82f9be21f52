/*
 * Contract for checking a webhook extension and its request.
 */
using SaaS.WebUI.Webhooks.Models;

namespace SaaS.WebUI.Webhooks.Interfaces
{
    public interface IWebhooksValidator
    {
        void Validate(string extension, ExecuteRequestBody request);
    }
}
