/*
 * Runs a quick action by id with its parameters and prompt data, returning a
 * SaveAndActionResponse.
 */
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IQuickActionExecutor
    {
        SaveAndActionResponse ExecuteQuickAction(ISessionContext context, bool shouldSave, string actionId, ActionParams actionParams, List<PromptData> PromptData);
    }
}
