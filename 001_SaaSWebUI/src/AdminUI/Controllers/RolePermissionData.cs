/*
 * Groups an access policy, a list of object names and a map from each object name to an array of
 * field names.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public class RolePermissionData
    {
        public AccessPolicyDefinition policy;
        public List<string> objects;
        public Dictionary<string, string[]> objectFields;
    }
}
