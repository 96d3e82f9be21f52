/*
 * Carries a record's id, new-record flag, type, layout and view names together with its toolbar
 * definition.
 */
using System.Web;

namespace SaaS.WebUI
{
    public class ObjectToolbarRefData
    {
        public string objectId;
        public bool isNewRecord;
        public string type;
        public string layoutName;
        public string viewName;
        public ObjectToolbarDef toolbarDef;
    }
}
