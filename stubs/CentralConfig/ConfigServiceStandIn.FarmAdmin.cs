// Stands in for the central configuration service of the server farm: the farm's own administrators (StandIn.FarmAdmins).
using System;
using System.Linq;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;

namespace CentralConfig.StandIn
{
	public partial class ConfigServiceStandIn
	{
		/// <summary>appSettings key: the farm's administrators, e-mail:password hash pairs separated by ';' (the hash as PasswordField.CreateSaltedPassword makes it).</summary>
		public const string FarmAdminsKey = "StandIn.FarmAdmins";

		/// <summary>
		/// A farm administrator of StandIn.FarmAdmins whose password matches gets a session in the tenant as frs.admin (ODB.FrsAdminLogin)
		/// in the tenant's administrator role, with the perks of a farm administrator's session; others: AccessDenied.
		/// </summary>
		private TenantDbAuth FarmAdminSignIn(string email, string password, string tenantId, string buildVersion)
		{
			if (!IsTenant(tenantId))
			{
				return new TenantDbAuth { AuthenticationStatus = AuthenticationStatus.TenantNotFound, TenantId = tenantId };
			}

			string hash = (Setting(FarmAdminsKey) ?? string.Empty).Split(';').Select(a => a.Split(new[] { ':' }, 2))
				.Where(a => a.Length == 2 && string.Equals(a[0].Trim(), (email ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
				.Select(a => a[1].Trim()).FirstOrDefault();
			if (!PasswordField.CompareSaltedPassword(hash, password))
			{
				return new TenantDbAuth { AuthenticationStatus = AuthenticationStatus.AccessDenied, TenantId = tenantId };
			}

			var cps = TenantConnectionParams(tenantId);
			string role;
			using (var connection = new Connection(cps, Connection.State.Open))
			{
				role = SecurityAdministration.GetAdminRole(connection);
			}

			var si = NewSession(ODB.FrsAdminLogin, buildVersion, role, false, false, cps);
			SessionInfo.InitDarConnectionParam(si.TenantId, si.SessionId, cps);
			// FrsAdmin grants the farm administrator's rights (FRSAdminRightsAssert); ChangeLogBrowsing marks the session as one (SessionStatus.IsFRSAdmin)
			si.UpdatePerks(SessionPerks.FrsAdmin | SessionPerks.ChangeLogBrowsing);
			return SuccessAuth(si, cps);
		}
	}
}
