using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    public class CompositeActionDef : SystemActionDef
    {
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            var meta = (CompositeActionMetaData)ActionDef;
            if (meta.actions == null)
            {
                return;
            }

            // The actions of the composite run in their order on the same record, in the same transaction.
            foreach (QuickActionMetaData step in meta.actions)
            {
                if (step == null || step.IsDisabled)
                {
                    continue;
                }

                SystemActionDef action = GetRuntimeInstance(step);
                action.CompositeActionRecId = CompositeActionRecId ?? ActionDef.Id;
                action.Prepare(transaction, recId, ActionParams);
                transaction.ExecuteQuickAction(gridCtx, recId, action, response, postActions, relatedObject, null, action.CompositeActionRecId);
                if (response.errors.HasErrors())
                {
                    return;
                }
            }
        }
    }
}
