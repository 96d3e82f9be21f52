/*
 * Builds the permission data for a role on a connection that is disposed after the lookup. When no
 * policy is found, an empty AccessPolicyDefinition is used in its place. objects and objectFields
 * are always new, empty collections.
 */
using System.Collections.Generic;
using DataLayer;
using DataLayer.Security;
using SaaS.WebUI.AdminUI.Controllers;

namespace SaaS.WebUI.Services
{
    public static class ObjectPermissionsHelper
    {
        public static RolePolicyPermissionData GetRolePermissionData(string roleId, ISessionContext sessionContext)
        {
            using (IConnection connection = new Connection(sessionContext))
            {
                return new RolePolicyPermissionData
                {
                    policy = SecurityAdministration.GetRolePolicy(roleId, sessionContext, connection) ?? new MetaDataDefinition.Revisions.R1.AccessPolicyDefinition(),
                    objects = new List<string>(),
                    objectFields = new Dictionary<string, string[]>()
                };
            }
        }
    }
}
