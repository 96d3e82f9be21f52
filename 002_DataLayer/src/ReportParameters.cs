/*
 * Plain data holders describing a table or reference, its fields and a nested tree of child
 * tables. Only FieldDef computes anything: DisplayAs builds a label from its metadata.
 */
using System.Collections.Generic;
using System.Web;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections;
using System.Xml.Serialization;
using SaaS.Shared;

namespace DataLayer
{
    public class FieldDef
    {
        public IFieldMetaData MetaData;
        public string ReferenceKey;
        public string DataType;
        public int DataWidth;
        public ExpressionEditorDropType DropType;

        public string DisplayAs
        {
            get
            {
                // Shows the field name, with the display name appended in parentheses only when it
                // is non-empty and differs from it. For example, "Qty" and "Quantity" give "Qty
                // (Quantity)", and "Qty" and "Qty" give "Qty". A null MetaData gives an empty
                // string.
                return MetaData != null ? (MetaData.FieldName + ((!string.IsNullOrEmpty(MetaData.DisplayName) && MetaData.DisplayName != MetaData.FieldName) ? string.Format(" ({0})", MetaData.DisplayName) : string.Empty))
                : string.Empty;
            }
        }
    }

    public class TableOrRef
    {
        public string DesignerName;
        public string DisplayName;
        public string TableRef;
        public string ReferenceKey;
        public List<FieldDef> Fields;
        public List<string> ValidatedFields;
        public List<TableOrRef> TableOrRefs;
        public IEnumerable<object[]> ChildObjects;
    }
}
