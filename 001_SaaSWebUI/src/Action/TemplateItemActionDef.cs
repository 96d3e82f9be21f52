/*
 * Applies a template to a record. It first sets the record's field values through the inherited
 * SetFieldValues. Only if the response then holds no errors does it run the template's nested
 * actions through CompositeActionDef.RunActions, using the same transaction and context.
 */
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    public class TemplateItemActionDef : UpdateObjectActionDef
    {
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            // A template fills the record with its field values, then runs its own actions on it.
            var meta = (TemplateItemActionMetaData)ActionDef;
            SetFieldValues(transaction, recId, meta.FieldValues, response, relatedObject, compositeActionRecId);
            // HasErrors looks at the whole response, so errors from earlier steps in the same
            // response also stop the nested actions.
            if (!response.errors.HasErrors())
            {
                CompositeActionDef.RunActions(this, ActionParams, meta.actions, transaction, gridCtx, recId, response, postActions, relatedObject);
            }
        }
    }
}
