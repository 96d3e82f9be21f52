/*
 * Reads authentication-provider and identity data for sign-in.
 * GetExternalAuthenticationProvidersAsync returns a map from provider name to its default flag.
 * For an MSP tenant it runs its own query and filters by the tenant's organizational units. In
 * every other case it hands off to GetIdentityInitiatedProviderNames. GetLoginUserAsync only
 * builds its query, and the caller connects and runs it. GetCompositeLastPasswordChangeTime reads
 * a single value for one login.
 */
namespace DataLayer.Security.SaaS
{
	#region
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Principal;
	using System.Threading.Tasks;

	using DataLayer.FilteringAdapters;
	using DataLayer.FilteringAdapters.Entity;
	using static DataLayer.QuerySyntax;


	using HEAT.Legacy.Authentication.Sso;
	using HEAT.Legacy.Authorization;

	using MetaDataDefinition;
	using MetaDataDefinition.LanguageExtensions;

	using ServiceManager.MetaDataDefinition;
	using ServiceManager.Service.Common.Tenancy;

	using Heat.Authentication.Sso.Contracts;

	#endregion

	public partial class AuthenticationSaaSAsync :
			IAuthenticationAsync
	{
		/// <summary>
		/// Provider names must be unique among the rows kept, because ToDictionary throws on a
		/// repeated key.
		/// </summary>
		public async Task<Dictionary<string, bool>> GetExternalAuthenticationProvidersAsync(IConnection connection, bool isMSP = false, string tenantId = "")
		{
			Dictionary<string,bool> dictionary;
			// The MSP path needs both a true isMSP and a non-empty tenantId; an empty tenantId
			// falls through to the identity-initiated providers.
			if (isMSP && !string.IsNullOrEmpty(tenantId))
			{
				using (AsyncQuery query = new AsyncQuery())
				{
					// Only these four SSO provider types are offered on the MSP path.
					var ssoProviderTypes = new[]
					                       {
					                       		ExternalAuthenticationType.ADFS.ToString(),
					                       		ExternalAuthenticationType.AzureAd.ToString(),
					                       		ExternalAuthenticationType.Okta.ToString(),
					                       		ExternalAuthenticationType.IntuitOAuth.ToString()
					                       };

					query.Connection = connection;
					query.AddFields("Name", "IsDefault", "OrgUnitLink_Category", "OrgUnitLink_RecID");
					query.AddTable("Bradalin_AuthenticationProvider");
					query.AddWhere(r => SQLFunctions.In(r.tf[AuthenticationProviderType], ssoProviderTypes));
					// A null Disabled value counts as enabled.
					query.AddWhere(r => r.tf[DisabledFieldName] == null ||
					                    r.tf[DisabledFieldName] == false);
					query.AddOrderBy(r => r.tf["SortOrder"]);

					var result = await query
							.Select(r => new MSPAuthenticationProvider
							             {
							             		Name = r.tf["Name"].GetString(),
							             		IsDefault = r.tf["IsDefault"].FetchBool() ?? false,
							             		OrgUnitLink_Category = r.tf["OrgUnitLink_Category"].GetString(),
							             		OrgUnitLink_RecID = r.tf["OrgUnitLink_RecID"].GetString()
							             })
							.ToArrayAsync();
					
					var mspOrgUnits = await GetOrganizationRecId(connection, tenantId);

					// When no organizational units come back, no filtering is done and every
					// enabled provider is kept.
					if (mspOrgUnits != null)
					{
						// A provider with no organizational-unit link applies to every tenant. For
						// example, with providers A (no link), B (link X) and C (link Y), and
						// tenant units {X}, the map holds A and B.
						dictionary = result.Where(value => value.OrgUnitLink_RecID == null || mspOrgUnits.Contains(value.OrgUnitLink_RecID))
						                   .ToDictionary(x => x.Name, y => y.IsDefault);
					}
					else
					{
						dictionary = result.ToDictionary(x => x.Name, y => y.IsDefault);
					}
				}
			}
			else
			{
				dictionary = await this.GetIdentityInitiatedProviderNames(connection);
			}
			return dictionary;
		}

		/// <summary>
		/// Check whether account is locked and related login fails count
		/// </summary>
		public async Task<AsyncQuery> GetLoginUserAsync(string loginId, string primaryEmail, AccountLockingConfiguration accountLockingConfiguration, bool isExternalLogin)
		{
			// The query is returned unexecuted and without a connection. The caller sets
			// Connection, runs the query and disposes it.
			var query = new AsyncQuery();
			var table = new Table("Bradalin_CompositeContract_Identity", "store");
			query.AddTable(table);
			query.AddField("store.LoginID", LoginIDFieldName);

			query.AddFields(
				"IsInternal",
				"Password",
				InternalPwdDateTimeFieldName,
				"IsImported",
				"store.IsDisabled",
				TempInternalPasswdFieldName,
				TempPasswdDatetimeFieldName,
				PasswordExpirationFieldName,
				"store.CompositeType",
				"store.RecId");

			// The lock fields are selected only when locking is enabled, so code that reads them
			// must check the same condition.
			if (accountLockingConfiguration != null && accountLockingConfiguration.Enabled)
			{
				query.AddFields("LockType", "LoginAttemptCount", "LockDate");
			}

			// Disabled identities never match.
			query.AddWhere(r => r.tf["store.IsDisabled"] != 1);

			// The contact table is joined under alias con only when an email is given. The
			// external-login email condition below refers to con.PrimaryEmail.
			if (!string.IsNullOrEmpty(primaryEmail))
				{
				var tableContact = new Table("Bradalin_CompositeContract_Contact", "con");

				query.AddJoin("store", tableContact, QueryJoinKind.Left, r => r.tf["store.RecId"] == r.tf["con.RecId"]);

				query.AddField(PrimaryEmailFieldName);
			}

			// An internal login matches store.LoginID. An external login instead matches el.Login,
			// or the email, below.
			if (!isExternalLogin)
			{
				query.AddWhere(r => r.tf["store.LoginID"] == loginId);
			}

			var tableLogin = new Table("Bradalin_ExternalLogin", "el");
			// This inner join drops identities that have no external-login row, for internal
			// logins as well.
			query.AddJoin("store", tableLogin, QueryJoinKind.Inner, r => r.tf["store.RecId"] == r.tf["el.OwnerId"]);
			query.AddField("store.Id", "id");
			query.AddField("store.LastExternalLoginId", UserLastExternalLoginIdFieldName);
			query.AddField("el.Login", ExternalLoginFieldName);
			query.AddField("el.RecId", ExternalLoginIdName);

			if (isExternalLogin)
			{
				if (string.IsNullOrEmpty(primaryEmail))
				{
					query.AddWhere(r => r.tf["el.Login"] == loginId);
				}
				else
				{
					// Either the external login name or the contact's primary email is enough to
					// match.
					query.AddWhere(r => r.tf["el.Login"] == loginId || r.tf["con.PrimaryEmail"] == primaryEmail);
				}
			}

			var tableAuthentication = new Table("Bradalin_AuthenticationProvider", "ap");

			if (isExternalLogin)
			{
				// For external logins a disabled provider does not match the left join. The row
				// stays, but its ap columns are null.
				query.AddJoin("el", tableAuthentication, QueryJoinKind.Left, r => r.tf["el.AuthProvider_RecID"] == r.tf["ap.RecId"] && (r.tf["ap.Disabled"] == null || r.tf["ap.Disabled"] == false));
			}
			else
			{
				query.AddJoin("el", tableAuthentication, QueryJoinKind.Left, r => r.tf["el.AuthProvider_RecID"] == r.tf["ap.RecId"]);
			}

			query.AddField("ap.Name", ExternalServerNameFieldName);
			query.AddField("ap.ProviderType", AuthenticationProviderType);
			// Rows are ordered by provider sort order, so the first row carries the top provider.
			query.AddOrderBy(r => r.tf["ap.SortOrder"]);
			return query;
		}

		public async Task<DateTime?> GetCompositeLastPasswordChangeTime(string loginID, IConnection connection)
		{
			using (var query = new AsyncQuery())
			{
				query.Connection = connection;
				query.AddFields(InternalPwdDateTimeFieldName);
				query.AddTable("Bradalin_CompositeContract_Identity");
				query.AddWhere(r => r.tf[LoginIDFieldName] == loginID);

				// Returns null when no identity has this login ID.
				return await query.Select(r => r.tf[InternalPwdDateTimeFieldName].FetchDateTime()).FirstOrDefaultAsync();
			}
		}
	}
}
