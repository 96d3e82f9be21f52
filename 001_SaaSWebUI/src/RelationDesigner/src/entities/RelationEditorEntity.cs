/*
 * Flattens a RelationshipMetaData into strings and plain values for the relation editor. Enums
 * become their names, the condition expression becomes text through ExpressionPrinter, and key
 * fields are copied from ForeignKey when it is present. It then strips the "(other)" prefix that
 * saving adds: from the FK and FK-category fields of a primary-direction relation, or from the PK
 * field of a foreign-direction one. The parameterless constructor leaves every property null or
 * false for a new relation.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using DataLayer.Expressions;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.RelationDesigner.src.entities
{
    public class RelationEditorEntity
    {
        public RelationEditorEntity()
        {
        }

        public RelationEditorEntity(RelationshipMetaData relation)
        {
            this.Binding = relation.Binding.ToString();
            
            this.Condition = ExpressionPrinter.ExpressionToString(relation.Condition);
            this.DesignerName = relation.DesignerName;
            this.Direction = relation.Direction.ToString();

            // Without a ForeignKey, the three key properties stay null, and the prefix stripping
            // below passes null through unchanged.
            if (relation.ForeignKey != null)
            {
                this.PrimaryKey = relation.ForeignKey.PKField;
                this.ForeignKey = relation.ForeignKey.FKField;
                this.ForeignCategoryKey = relation.ForeignKey.FKCategoryField;
            }

            this.HereCardinality = relation.HereCardinality.ToString();
            this.ThereCardinality = relation.ThereCardinality.ToString();
            this.HereRequired = relation.HereRequired;
            this.ThereRequired = relation.ThereRequired;
            this.Implementation = relation.Implementation.ToString();
            this.Tag = relation.Tag;
            this.TargetDefaultSubtype = relation.TargetDefaultSubtype;

            // The list reference is shared with the metadata object, not copied, so changing the
            // list changes the relation.
            this.UpdateFields = relation.UpdateFields;

            KeyWordOpDelegate shortenFields = delegate(string key)
            {
                // For example, "(other)CustomerId" becomes "CustomerId". A value without the
                // prefix at position 0, null or "" comes back as is.
                return string.IsNullOrEmpty(key) || key.IndexOf(RelationDesignerHelper.OtherKeyWord) != 0 ?
                    key : key.Substring(RelationDesignerHelper.OtherKeyWord.Length);
            };

            if (relation.Direction == RelationshipDirection.Primary)
            {
                this.ForeignKey = shortenFields(this.ForeignKey);
                this.ForeignCategoryKey = shortenFields(this.ForeignCategoryKey);
            }
            else
            {
                this.PrimaryKey = shortenFields(this.PrimaryKey);
            }
        }

        public string PrimaryTableName { get; set; }

        public string PrimaryTableRef { get; set; }       

        public string ForeignTableRef { get; set; }       

        public string Tag { get; set; }

        public string Binding { get; set; }

        public string Direction { get; set; }

        public string HereCardinality { get; set; }

        public string ThereCardinality { get; set; }

        public bool HereRequired { get; set; }

        public bool ThereRequired { get; set; }

        public string Implementation { get; set; }

        public string PrimaryKey { get; set; }

        public string ForeignKey { get; set; }

        public string ForeignCategoryKey { get; set; }

        public string Condition { get; set; }

        public string DesignerName { get; set; }

        public List<RelationshipUpdateFields> UpdateFields { get; set; }

        public string TargetDefaultSubtype { get; set; }

        }
}
