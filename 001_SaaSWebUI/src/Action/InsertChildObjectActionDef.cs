/*
 * Inserts a child record under the action's record and sets the child's field values. The child is
 * linked through the action's relationship, and its values come from the action's field settings.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    public class InsertChildObjectActionDef : SystemActionDef
    {
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            var meta = (InsertChildObjectActionMetaData)ActionDef;
            string parentTableRef = transaction.Ops[recId].Table.TableRef;
            // The id is created first, because the insert and the field setting below must refer
            // to the same child.
            string childId = DataModel.GetNewRecordId();

            // A new child record linked to the record through the action's relationship, its fields from the action's values.
            transaction.AddInsertChild(true, meta.ChildTableRef, childId, parentTableRef, recId, meta.RelationshipTag);

            // The field-setting logic of UpdateObjectActionDef is reused on the child, with the
            // parent as the related object context, resolved from recId in this transaction.
            var childValues = new UpdateObjectActionDef { ActionDef = ActionDef };
            childValues.SetFieldValues(transaction, childId, meta.FieldValues, response,
                new RelatedObjectContext(parentTableRef, new ObjectTransactionFieldResolver(transaction, recId)), compositeActionRecId);
        }
    }
}
