/*
 * Authorization queries on top of the IUserInfo lookups: the effective access policy for a
 * session, role names for the current or a given user, desktops, all roles, team memberships and a
 * user's role policies. Only GetUserTeams takes an optional outer connection, which defaults to
 * null.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Security
{
	public interface IAuthorization : IUserInfo
	{
		AccessPolicy GetEffectivePolicy(ISessionContext context);
		IEnumerable<NameDisplayPair> GetCurrentUserRoleNames(ISessionContext context);
		IEnumerable<NameDisplayPair> GetUserRoleNames(ISessionContext context, string userRecId);
		IEnumerable<NameDisplayPair> GetUserRoleRecIdNames(ISessionContext context, string userRecId);
		IEnumerable<RoleDataNameDisplayPair> GetUserRoleIdRecIdNamesByUserRecId(ISessionContext context, string userRecId);
		IEnumerable<RoleDataNameDisplayPair> GetUserRoleIdRecIdNamesByLoginId(ISessionContext context, string loginId);
		IEnumerable<RoleDataNameDisplayPair> GetUserRolewithApplication(ISessionContext context);
		IEnumerable<NameDisplayPair> GetAllDesktopNames(ISessionContext context, string languagePack);
		IEnumerable<RoleDataNameDisplayPair> GetAllRoles(ISessionContext context);
		IDictionary<string, bool> GetUserTeams(string loginId, ISessionContext sessionContext, IConnection outerConnection = null);
		List<AccessPolicyDefinition> GetAllRolePoliciesForUser(string userId, IConnection conn);
	}
}
