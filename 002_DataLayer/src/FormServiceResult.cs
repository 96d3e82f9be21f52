/*
 * Carries a form response, made up of the object id, the form definition, its data model and an
 * optional final-state status. PostReadOnlyProcessing reads the object's "ReadOnly" value from
 * Data. When that value is true, it creates FinalStateStatus and copies in the exceptions from the
 * form's final state rule. Data must be assigned before the call, or nothing is set.
 */
using SaaS.Shared;
using System.Collections.Generic;

namespace DataLayer
{

    public class FinalStateStatus
    {
        public bool IsReadOnly;
        public List<string> Exceptions = new List<string>();

    }

    public class FormServiceResult
    {
        public string ObjectId;
        public FormDef Def;
        public DataModel Data;
        public FinalStateStatus FinalStateStatus;

        public FormServiceResult(string objectId, FormDef def)
        {
            this.ObjectId = objectId;
            this.Def = def;
        }

        /// <summary>
        /// True only when the value is a boxed bool that is true; a missing key, null, a string or
        /// another type counts as false.
        /// </summary>
        private bool IsReadOnly()
        {
            if (Data != null && !string.IsNullOrEmpty(ObjectId))
            {
                DataObject dataObject = Data.Objects[ObjectId];
                if (dataObject != null)
                {
                    if (dataObject.Values.ContainsKey("ReadOnly"))
                    {

                        object oReadOnly = dataObject.Values["ReadOnly"];
                        if (oReadOnly is bool)
                        {
                            return (bool)oReadOnly;
                        }
                    }
                }
            }
            return false;
        }

        public void PostReadOnlyProcessing()
        {
            // When not read-only, FinalStateStatus is left as it was, null unless set by the
            // caller.
            if (IsReadOnly())
            {
                this.FinalStateStatus = new FinalStateStatus { IsReadOnly = true };
                // Every link in the chain to the rule's exceptions may be null; if any is, the
                // status is read-only with an empty exception list.
                if (this.Def != null && this.Def.RuleMeta != null &&
                     this.Def.RuleMeta.FinalStateRule != null &&
                     this.Def.RuleMeta.FinalStateRule.Exceptions != null)
                {
                    foreach (string exception in this.Def.RuleMeta.FinalStateRule.Exceptions)
                        this.FinalStateStatus.Exceptions.Add(exception);
                }
            }
        }

    }
}
