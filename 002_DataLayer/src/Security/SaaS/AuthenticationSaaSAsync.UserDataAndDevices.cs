/*
 * Builds and runs queries for user sign-in data, MSP tenant lookup and mobile-device
 * deregistration. GetUserDataAsync reads from the identity table named by IdentityStoreInfo. It
 * joins employee status, external logins and providers, and returns the query unexecuted.
 * GetTenantsUsingDomainAsync and DeregisterMobileDeviceAsync each run on the connection passed in
 * and dispose their statement.
 */
namespace DataLayer.Security.SaaS
{
	using System;
	using System.Text;
	using System.Data;
	using System.Linq;
	using System.Linq.Expressions;
	using DataLayer.Authentication;
	using DataLayer.OAuth;
	using static DataLayer.QuerySyntax;
	using MetaDataDefinition;
	using QuerySyntax = DataLayer.QuerySyntax;
	using System.Threading.Tasks;

	public partial class AuthenticationSaaSAsync : IAuthenticationAsync
	{
		delegate AuthResult AuthenticateHandler(string userName, string password, ConnectionParams connParams,
			LoginInformation loginInformation, bool inplaceLdapAuth, IAccountLockingTenantData accountLockingTenantData, ISessionContext context);

		/// <summary>
		/// The caller must set a connection on the returned query, run it and dispose it.
		/// </summary>
		public async Task<AsyncQuery> GetUserDataAsync(string loginId, IdentityStoreInfo identityStoreInfo, string primaryEmail, bool isExternalLogin, AccountLockingConfiguration accountLockingConfiguration)
		{
			AsyncQuery query = new AsyncQuery();
			query.AddTable(new Table(identityStoreInfo.IdentityStoreTableName, "u"));
			query.AddFields(
				LoginIDFieldName,
				IsInternalFieldName,
				InternalPasswdFieldName,
				InternalPwdDateTimeFieldName,
				IsExternalFieldName,
				ExternalLoginIDOldFieldName,
				"u.Disabled",
				TempInternalPasswdFieldName,
				TempPasswdDatetimeFieldName,
				PasswordExpirationFieldName);
			// The lock column names come from identityStoreInfo, so each identity store can name
			// them differently.
			if (accountLockingConfiguration != null && accountLockingConfiguration.Enabled)
			{
				query.AddFields(
					identityStoreInfo.LockTypeFieldName,
					identityStoreInfo.LoginAttemptCountFieldName,
					identityStoreInfo.LockDateFieldName);
			}

			if (!string.IsNullOrEmpty(primaryEmail)) query.AddField(PrimaryEmailFieldName);

			if (!isExternalLogin) query.AddWhere(r => r.tf[LoginIDFieldName] == loginId);

			Table t2 = new Table("ProfileEmployeeStatus", "ps");
			// The inner join drops users whose Status_Valid has no matching status row, and the
			// filter below also drops Terminated users.
			query.AddJoin("u", t2, QueryJoinKind.Inner, r => r.tf["u.Status_Valid"] == r.tf["ps.RecId"]);
			query.AddWhere(r => r.tf["ps.ProfileStatus"] != "Terminated");

			Table t3 = new Table("Bradalin_ExternalLogin", "el");
			query.AddJoin("u", t3, QueryJoinKind.InnerOuter, r => r.tf["u.RecId"] == r.tf["el.OwnerId"]);
			query.AddField("u.RecId", UserRecIdFieldName);
			query.AddField("u.LastExternalLoginId", UserLastExternalLoginIdFieldName);
			query.AddField("el.Login", ExternalLoginFieldName);
			query.AddField("el.RecId", ExternalLoginIdName);

			if (isExternalLogin)
			{
				// Without an email, only the external login name can match. With one, either the
				// login name or u.PrimaryEmail matches.
				if (string.IsNullOrEmpty(primaryEmail))
					query.AddWhere(r => r.tf["el.Login"] == loginId);
				else
					query.AddWhere(r => r.tf["el.Login"] == loginId || r.tf["u.PrimaryEmail"] == primaryEmail);
			}

			Table t4 = new Table("Bradalin_AuthenticationProvider", "ap");
			if (isExternalLogin)
			{
				// This is an inner join, so for external logins any row whose provider is disabled
				// drops out entirely.
				query.AddJoin("el", t4, QueryJoinKind.Inner, r => r.tf["el.AuthProvider_RecID"] == r.tf["ap.RecId"] && (r.tf["ap.Disabled"] == null || r.tf["ap.Disabled"] == false));
			}
			else 
			{
				query.AddJoin("el", t4, QueryJoinKind.Inner, r => r.tf["el.AuthProvider_RecID"] == r.tf["ap.RecId"]);
			}
			query.AddField("ap.Name", ExternalServerNameFieldName);
			query.AddField("ap.ProviderType", AuthenticationProviderType);
			query.AddOrderBy(r => r.tf["ap.SortOrder"]);
			return query;
		}

		/// <summary>
		/// Matches tenantId against VanityURL among primary MSP organizational units. It returns
		/// every matching RecId, or an empty array when none match.
		/// </summary>
		public async Task<string[]> GetTenantsUsingDomainAsync(string tenantId,IConnection connection)
		{
			using (AsyncQuery query = new AsyncQuery())
			{
				query.Connection = connection;
				query.AddFields("RecId");
				query.AddTable("OrganizationalUnit");
				query.AddWhere(r =>
					r.tf["IsMSPTenant"] == true
					&& r.tf["IsPrimaryMSPTenant"] == true
					&& r.tf["VanityURL"] == tenantId);
				string[] tenantIds = await query.Select(r =>
				{
					return new string(r.tf["RecId"].GetString().ToCharArray());
				}).ToArrayAsync();
				return tenantIds;
			}
		}
		
		
			/// <summary>
			/// Sets the biometric token to null on every registration row with this device ID and
			/// leaves the rows in place. An unknown ID changes nothing.
			/// </summary>
			public async Task DeregisterMobileDeviceAsync(string deviceId,IConnection connection)
		{
			using (var update = new Update("dallelix_MobileDeviceRegistration"))
			{
				update.Connection = connection;
				update.AddWhere(r => r.tf["dallelix_DeviceId"] == deviceId);
				update.SetValue("dallelix_BioMetricToken", (Expression<Func<Record, DataValue>>)null);
                await update.ExecuteAsync();
            }
		}
	}
}
