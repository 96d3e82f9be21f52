/*
 * Serializable settings for one button on a search source: its label, a link relationship, the
 * fields it updates and a field value held as DisableExpression.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class ObjectMatchingButton
    {
        public string Label { get; set; }

        public string LinkRelationship { get; set; }

        /// <summary>
        /// Starts empty, so a button with no update fields has an empty list rather than null.
        /// </summary>
        public List<ObjectMatchingUpdateField> UpdateFields { get; set; } = new List<ObjectMatchingUpdateField>();

        public FieldValue DisableExpression { get; set; }
    }
}
