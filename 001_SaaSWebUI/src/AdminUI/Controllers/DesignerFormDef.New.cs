/*
 * Adds a shorthand constructor that takes only the session context and form metadata, fixing
 * defaults for the remaining arguments.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class DesignerFormDef
    {
        public DesignerFormDef(ISessionContext context, IFormMetaData d) :
            this(context, null, d, null, null, true) { }
    }
}
