/*
 * Groups a fields tree with string and flag fields about another table, a condition, a legacy
 * validation field, link designer names and group-table flags, as one object with public fields.
 */
using SaaS.WebUI.Services;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public class Rel2DesignerData
    {
        public FieldsTreeData fieldsTree;
        public string strOtherFieldsDef;
        public string OtherTableDesignerName;
        public string OtherTableRef;
        public string ConditionText;
        public string LegacyValidationField;
        public string LinkDataTableDesignerName;
        public string LinkConstraintsTableDesignerName;
        public bool TableIsGroupTable;
        public bool OtherTableIsGroupTable;
    }
}
