/*
 * Boolean checks for any stored prompt request, plus separate checks for create requests and
 * update requests.
 */
using DataLayer.StoredPrompts.Requests;

namespace SaaS.WebUI.AdminUI.StoredPrompts
{
    public interface IStoredPromptValidator
    {
        bool ValidateRequest(IStoredPromptRequest request);

        bool ValidateCreateStoredPromptRequest(CreateStoredPromptRequest request);

        bool ValidateUpdateStoredPromptRequest(UpdateStoredPromptRequest request);
    }
}
