/*
 * Serializable named filter for a search source, holding an expression value and a flag for
 * running it by default.
 */
using System;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class ObjectMatchingFilter
    {
        public string Name { get; set; }

        public bool RunByDefault { get; set; }

        public FieldValue ExpressionValue { get; set; }
    }
}
