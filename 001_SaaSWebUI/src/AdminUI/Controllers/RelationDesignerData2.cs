/*
 * Pairs a fields tree with text definitions of other fields and other relationships.
 */
using SaaS.WebUI.Services;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public class RelationDesignerData2
    {
        public FieldsTreeData fieldsTree;
        public string strOtherFieldsDef;
        public string strOtherRelationshipsDef;
    }
}
