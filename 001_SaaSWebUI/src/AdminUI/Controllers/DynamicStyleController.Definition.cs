/*
 * Looks up one dynamic style definition by name through SelectStyles. It returns null for an empty
 * name or when no row matches.
 */
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class DynamicStyleController
    {
        public static DynamicStyleDefinition GetDynamicStyleDefinition(ISessionContext context, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            return SelectStyles(context, r => r.tf["Name"] == name).FirstOrDefault();
        }
    }
}
