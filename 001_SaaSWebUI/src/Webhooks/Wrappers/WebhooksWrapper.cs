/*
 * Adapts IWebhooksWrapper onto SystemActionDef.GetRuntimeInstance for building definitions and
 * onto SaveBatchWrapper for running them.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.Webhooks.Interfaces;
using SaaS.WebUI.Wrappers;

namespace SaaS.WebUI.Webhooks.Wrappers
{
    public class WebhooksWrapper : IWebhooksWrapper
    {
        private readonly SaveBatchWrapper _saveBatch;
        private readonly IExecuteAction _executeAction;

        public WebhooksWrapper(SaveBatchWrapper saveBatch, IExecuteAction executeAction)
        {
            // A null save batch falls back to a new SaveBatchWrapper at once; a null executeAction
            // is kept, and ExecuteQuickAction makes a new ExecuteAction on each call.
            _saveBatch = saveBatch ?? new SaveBatchWrapper();
            _executeAction = executeAction;
        }

        public SystemActionDef GetSystemActionDef(QuickActionMetaData quickAction)
        {
            return SystemActionDef.GetRuntimeInstance(quickAction);
        }

        public SaveAndActionResponse ExecuteQuickAction(ISessionContext sessionContext, SystemActionDef actionDef, bool shouldSave, string body)
        {
            // Runs with no object id. shouldSave becomes SaveBatchWrapper's commit flag, which
            // picks between its two run paths.
            return _saveBatch.ExecuteSingleQuickAction(sessionContext, _executeAction ?? new global::DataLayer.ExecuteAction(), actionDef, null, shouldSave);
        }
    }
}
