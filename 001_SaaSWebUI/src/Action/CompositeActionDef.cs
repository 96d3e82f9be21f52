/*
 * Runs a composite action as a sequence of quick actions on one record. Execute passes the
 * composite's steps to RunActions, which builds each step's runtime, prepares it and executes it
 * through the transaction. ParseExpressions parses each step's expressions in advance.
 */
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
            RunActions(this, ActionParams, meta.actions, transaction, gridCtx, recId, response, postActions, relatedObject);
        }

        public override void ParseExpressions(string tableRef, string otherTableRef, bool doDetailedValidation, ISessionContext sessionContext)
        {
            // The steps' expressions are parsed by their own runtimes, on the composite's record.
            foreach (QuickActionMetaData step in ((CompositeActionMetaData)ActionDef).actions ?? new List<QuickActionMetaData>())
            {
                GetRuntimeInstance(step).ParseExpressions(tableRef, otherTableRef, doDetailedValidation, sessionContext);
            }
        }

        /// <summary>
        /// Runs the actions of a composite (or a template) in their order on the same record, in the same transaction,
        /// until one of them reports an error.
        /// </summary>
        internal static void RunActions(SystemActionDef owner, FormActionParams actionParams, IEnumerable<QuickActionMetaData> steps, ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject)
        {
            // A null list of steps runs nothing and adds no error.
            if (steps == null)
            {
                return;
            }

            foreach (QuickActionMetaData step in steps)
            {
                // Null or disabled steps are skipped without an error.
                if (step == null || step.IsDisabled)
                {
                    continue;
                }

                SystemActionDef action = GetRuntimeInstance(step);
                // Nested composites keep the outermost id. If composite A holds composite B, which
                // holds step C, then B gets A's Id and C gets B's CompositeActionRecId, which is
                // also A's Id.
                action.CompositeActionRecId = owner.CompositeActionRecId ?? owner.ActionDef.Id;
                action.Prepare(transaction, recId, actionParams);
                transaction.ExecuteQuickAction(gridCtx, recId, action, response, postActions, relatedObject, null, action.CompositeActionRecId);
                // The run stops after the first step that leaves errors; the changes of earlier
                // steps stay in the transaction. Errors already in the response before the run
                // also stop it after the first step.
                if (response.errors.HasErrors())
                {
                    return;
                }
            }
        }
    }
}
