/*
 * Contract that turns quick action metadata into a system action definition and runs that
 * definition in a session, with or without saving.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Webhooks.Interfaces
{
    public interface IWebhooksWrapper
    {
        SystemActionDef GetSystemActionDef(QuickActionMetaData quickAction);

        SaveAndActionResponse ExecuteQuickAction(ISessionContext sessionContext, SystemActionDef actionDef, bool shouldSave, string body);
    }
}
