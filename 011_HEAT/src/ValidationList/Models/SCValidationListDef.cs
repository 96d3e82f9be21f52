/*
 * Validation list definition extended with equality constraints, which MakeQuery turns into
 * filters, and a predefined-list flag.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.ValidationList.Models
{
    [Serializable]
    public class SCValidationListDef : ValidationListDefinition
    {
        public List<ValidationListConstraint> QueryNameValue { get; set; }

        public bool IsPreDefinedList { get; set; }
    }
}
