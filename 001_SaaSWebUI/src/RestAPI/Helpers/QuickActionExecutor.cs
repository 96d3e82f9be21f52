/*
 * Runs a quick action through SaveBatch.SaveDataExecuteAction only when an action id is supplied,
 * and turns any exception into an error response that is also logged. The action id only decides
 * whether the call happens and is not passed on; a fresh ExecuteAction instance is handed in each
 * time.
 */
using DataLayer;
using ServiceManager.Logging;
using System.Collections.Generic;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class QuickActionExecutor: IQuickActionExecutor
    {
        public SaveAndActionResponse ExecuteQuickAction(ISessionContext context, bool shouldSave, string actionId, ActionParams actionParams, List<PromptData> promptParams)
        {
            SaveAndActionResponse response = new SaveAndActionResponse();

            try
            {
                // A null, empty or whitespace action id skips the call, so the caller gets the
                // new, empty response unchanged.
                if (!string.IsNullOrWhiteSpace(actionId))
                {
                    response = SaveBatch.SaveDataExecuteAction(context, shouldSave, null, actionParams, new ExecuteAction(), null, promptParams);
                    return response;
                }
            }
            catch (System.Exception ex)
            {
                // The full exception text goes into the response errors, and status becomes
                // "Error", so callers see the failure instead of an exception.
                response.AddError(ex.ToString());
                response.status = "Error";
                LogAccess lOgAccess = new LogAccess();
                lOgAccess.LogError("APP-ODA-05050", SubSystemID.RSA, new LoggingContext(context.ApplicationID()), ex, "QuickActionExecutor- Exception found at ExecuteQuickAction");
            }

            return response;
        }
    }
}
