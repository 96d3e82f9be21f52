/*
 * Shorthand for IExecuteAction.PostAction that passes false as the final objTransactionCtx
 * argument.
 */
using System.Collections.Generic;
using SaaS.ComponentConfigDefinition;

namespace DataLayer
{
    public static class ExecuteActionExtensions
    {
        public static void PostAction(this IExecuteAction executeAction, SystemActionDef actionDef, SaveResponseErrors errors, List<object[]> postActions, ISessionContext sessioncontext)
        {
            executeAction.PostAction(actionDef, errors, postActions, sessioncontext, false);
        }
    }
}
