using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    public class InsertChildObjectActionDef : SystemActionDef
    {
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            throw new NotImplementedException();
        }
    }
}
