using System.Linq;
using DataLayer;
using HEAT.SelfService.Models.Locations;
using HEAT.ServiceCatalog.Models.Access;

namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// Common class for config helper class
    /// </summary>
    public class ConfigPageHelper
    {
        /// <summary>
        /// Construct's the tree structure for org unit
        /// </summary>
        /// <param name="orgunit">The org unit or categorial tree item.</param>
        /// <returns>The tree structure in the UI specific format.</returns>
        public static TreeViewSelectorElement ConstructTreeForOrgUnit(OrgUnit orgunit)
        {
            if (orgunit != null)
            {
                return new TreeViewSelectorElement
                {
                    RecId = orgunit.RecId,
                    text = orgunit.strName,
                    leaf = orgunit.lstSubCategories.Count == 0,
                    expanded = true,
                    children = orgunit.lstSubCategories.Select(ConstructTreeForOrgUnit).ToList()
                };
            }

            return null;
        }
    }
}
