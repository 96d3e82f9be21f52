using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.ComponentConfigDefinition
{
    public class ScriptActionDef : SystemActionDef
    {
        public bool ExecutionIsAllowed { get; set; }

        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            if (!ExecutionIsAllowed)
            {
                throw new InvalidOperationException("Script execution is not allowed for this action.");
            }
            throw new NotImplementedException();
        }
    }
}
