/*
 * Contract for running a webhook, either by extension with a request body or by quick action id
 * with a save flag.
 */
using DataLayer;
using SaaS.WebUI.Webhooks.Models;

namespace SaaS.WebUI.Webhooks.Interfaces
{
    public interface IWebhooksHelper
    {
        void Execute(string extension, ExecuteRequestBody request);

        SaveAndActionResponse Execute(string quickActionId, string body, bool shouldSave);
    }
}
