/*
 * Looks up whether a login is marked as a named user in the identity store table: false for an
 * empty login id, no row, or a null flag.
 */
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.Licensing
{
	public sealed partial class LicenseServerController
	{
		private static bool IsNamedUser(IConnection connection, string loginId, out string namedLicenseBundle)
		{
			namedLicenseBundle = string.Empty;
			if (string.IsNullOrEmpty(loginId))
			{
				return false;
			}

			using (var query = new Query(null) { Connection = connection })
			{
				query.AddTable(IdentityStore.GetIdentityStoreTableName(connection));
				query.AddField("IsNamedUser");
				query.AddWhere(r => r.tf["LoginId"] == loginId);
				// Only the first matching row counts.
				return query.Select(r => !r.tf["IsNamedUser"].IsNull() && r.tf["IsNamedUser"].FetchBool().Value).FirstOrDefault();
			}
		}
	}
}
