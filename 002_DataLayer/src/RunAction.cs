/*
 * Runs a quick action on an object by looking up the action's metadata, packing form parameters
 * and handing them to SaveBatch.SaveDataExecuteAction with an empty change log.
 */
using System.Collections.Generic;

using SaaS.Shared;

namespace DataLayer
{
    public class RunAction
    {
        /// <summary>
        /// Save and opens the form on the client side.
        /// </summary>
        /// <param name="actionId"></param>
        /// <param name="objectId"></param>
        /// <returns>New ID that was generated if "isnew" action type</returns>
        public static SaveAndActionResponse Run(string actionId, string objectId, ISessionContext sessionContext, IExecuteAction executeAction, AttachmentsConfiguration attachmentsConfiguration = null)
        {
            // Passes no otherId, so no user parameter is added unless actionId uses the
            // _AdvancedTask form.
            return Run(actionId, objectId, sessionContext, executeAction, null, attachmentsConfiguration);
        }

        public static SaveAndActionResponse Run(string actionId, string objectId, ISessionContext sessionContext, IExecuteAction executeAction, string otherId, AttachmentsConfiguration attachmentsConfiguration = null)
        {
            string paramName = "_InsertMultiChild"; //default value
            // Some special action id's allow setting the action parameter name.  Like "_AdvancedTask,_InsertMultiChildTask,220881418-1"
            if (actionId.StartsWith("_AdvancedTask"))
            {
                // The combined id needs at least three comma-separated parts, and fewer parts
                // throw IndexOutOfRangeException. For example, "_AdvancedTask,QA1,42" gives
                // paramName "_AdvancedTask", actionId "QA1" and otherId "42", replacing any
                // otherId passed in.
                string[] segments = actionId.Split(',');
                paramName = segments[0];
                actionId = segments[1];
                otherId = segments[2];
            }

            var quickAction = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(actionId, sessionContext);
            if (quickAction is null)
            {
                throw new System.ArgumentException("Cannot find quick action " + actionId);
            }

            //build parameters
            var userParams = new SerializableDictionary<string, object>();
            // userParams holds at most this one entry, keyed by the default or parsed parameter
            // name.
            if (!string.IsNullOrEmpty(otherId))
            {
                userParams.Add(paramName, otherId);
            }

            // isnew is true only for an exact, case-sensitive ActionType of "TemplateItem"; the
            // client data model and prompt field list start empty, and no grid parameters are
            // sent.
            var actionParams = new ActionParams
            {
                FormParams = new FormActionParams
                {
                    actionId = actionId,
                    clientData = new DataModel(),
                    objectId = objectId,
                    userParams = userParams,
                    promptFields = new List<PromptField>(),
                    isnew = quickAction.ActionType == "TemplateItem"
                },
                GridParams = null
            };

            // Supplies null for the arguments this method does not fill, and a new change-log
            // dictionary on each call.
            return SaveBatch.SaveDataExecuteAction(sessionContext,
                true,
                null,
                actionParams,
                executeAction,
                attachmentsConfiguration,
                null,
                new Dictionary<string, ChangeLogState>());
        }
    }
}
