/*
 * Holder with public fields: a role's access policy, a list of strings, and a map from strings to
 * string arrays.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public class RolePolicyPermissionData
    {
        public IAccessPolicyDefinition policy;
        public List<string> objects;
        public Dictionary<string, string[]> objectFields;
    }
}
