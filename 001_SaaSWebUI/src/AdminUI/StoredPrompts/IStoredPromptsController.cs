/*
 * Stored prompt operations: saving from a create request and an update request passed together,
 * fetching one by record id, listing all, and deleting.
 */
using DataLayer.StoredPrompts.Requests;

namespace SaaS.WebUI.AdminUI.StoredPrompts
{
    public interface IStoredPromptsController
    {
        SaveStoredPromptResponse SaveStoredPrompt(CreateStoredPromptRequest createStoredPromptRequest, UpdateStoredPromptRequest updateStoredPromptRequest);

        GetStoredPromptResponse GetStoredPromptById(string recId);

        GetStoredPromptsResponse ListStoredPrompts();

        DeleteStoredPromptResponse DeleteStoredPrompt(DeleteStoredPromptRequest deleteStoredPromptsRequest);
    }
}
