/*
 * Maps a role id to its display name from the roles table. The id itself is returned when it is
 * null or empty, when no role row matches, or when the stored display name is blank.
 */
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
	internal static partial class UserInterfaceController
	{
		public static string GetRoleDisplayName(string roleId, ISessionContext session)
		{
			if (string.IsNullOrEmpty(roleId))
			{
				return roleId;
			}
			using (var connection = new Connection(session))
			{
				var query = new Query { Connection = connection };
				query.AddTable(RoleQueries.TableNames.roles);
				query.AddFields("DisplayName");
				query.AddWhere(r => r.tf["RoleID"] == roleId);
				var displayName = query.Select(r => r.tf["DisplayName"].FetchString()).FirstOrDefault();
				return string.IsNullOrEmpty(displayName) ? roleId : displayName;
			}
		}
	}
}
