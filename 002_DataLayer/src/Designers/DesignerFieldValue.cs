/*
 * Extends a field value with two labels for designers. The copy constructor takes over the field's
 * settings and looks up the field name in the table's field metadata to get its display name.
 * GetDisplayAs joins the name and the display name into one label.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Designers
{
    public class DesignerFieldValue : FieldValue
    {
        public string DisplayName { get; set; }

        public string DisplayAs { get; set; }

        public DesignerFieldValue() { }

        public DesignerFieldValue(FieldValue fv, ITableMetaData table)
        {
            this.Expression = fv.Expression;
            this.ExpressionText = fv.ExpressionText;
            this.FieldLength = fv.FieldLength;
            this.FieldName = fv.FieldName;
            this.FieldType = fv.FieldType;
            this.IsHtml = fv.IsHtml;
            this.Overwrite = fv.Overwrite;
            // A null field name, or one the table does not contain, falls back to the bare field
            // name for both labels.
            this.DisplayAs = (fv.FieldName != null && table.Fields.ContainsKey(fv.FieldName)) ? GetDisplayAs(fv.FieldName, table.Fields[fv.FieldName].DisplayName) : fv.FieldName;
            this.DisplayName = (fv.FieldName != null && table.Fields.ContainsKey(fv.FieldName)) ? table.Fields[fv.FieldName].DisplayName : fv.FieldName;
        }

        public static string GetDisplayAs(string fieldName, string displayName)
        {
            string displayAs = fieldName;
            // Example: field "Status" with display name "Current Status" gives "Status (Current
            // Status)". An empty display name, or one equal to the field name, leaves just
            // "Status".
            if (!string.IsNullOrEmpty(displayName) && displayName != fieldName)
            {
                displayAs = fieldName + " (" + displayName + ")";
            }
            return displayAs;
        }
    }
}
