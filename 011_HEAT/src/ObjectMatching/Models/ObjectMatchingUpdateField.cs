/*
 * Serializable field update for a button: the target field name, plus an expression both as text
 * and as metadata.
 */
using System;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class ObjectMatchingUpdateField
    {
        public string FieldName { get; set; }

        public string ExpressionText { get; set; }

        public ExpressionMetaData Expression { get; set; }
    }
}
