/*
 * Adds a FormDef constructor that forwards to the six-argument one, passing null, null and false
 * for the trailing arguments.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public partial class FormDef
    {
        public FormDef(ISessionContext context, string formName, IFormMetaData d)
            : this(context, formName, d, null, null, false)
        {
        }
    }
}
