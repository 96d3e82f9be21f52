/*
 * Contract for running a quick action and for resuming one that stopped for prompts.
 */
using SaaS.WebUI.Action;

namespace ServiceManager.ActionService.Client
{
    public interface IActionServiceClient
    {
        SaveActionAndContextResponse ExecuteQuickAction(ExecuteActionRequest request);

        SaveActionAndContextResponse ResumeExecution(ExecuteActionRequest request);
    }
}
