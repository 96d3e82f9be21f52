/*
 * Handles external sign-in logins: it links an external login ID to an employee, resolves a
 * profile by its external login ID, and changes a password. AddExternalLoginAsync first looks up
 * the enabled provider's record id. It inserts the link only when that id is found, and logs and
 * returns null when the database fails. ExternalChangePasswordAsync runs the policy validity and
 * reuse checks before anything else. It then either hands off to ChangePassword or verifies the
 * old password against the Profile hash and writes the new salted hash and history itself.
 */
#region using directives
using System;
using System.Threading.Tasks;
using static DataLayer.QuerySyntax;
using DataLayer.Security.Sso;
using HEAT.Legacy.Authentication.Sso;
#endregion // using directives


namespace DataLayer.Security.SaaS
{
	public partial class AuthenticationSaaSAsync : IAuthenticationAsync
	{
		/// <summary>
		/// Returns null both when no enabled provider has the given name and when the insert fails
		/// with a database error, so the result alone does not tell the two cases apart.
		/// </summary>
		public async Task<SsoLogin> AddExternalLoginAsync(string providerName, IConnection connection, string externalLoginId,
			string employeeRecId)
		{
			#region Get authentication provider record id

			string authProviderRecId = null;

			using (AsyncQuery query = new AsyncQuery())
			{
				query.Connection = connection;

				query.AddField("RecId");
				query.AddTable("Frs_AuthenticationProvider");

				// The provider lookup is by exact Name and excludes providers whose disabled flag
				// is true; a null flag counts as enabled.
				query.AddWhere(_r => _r.tf["Name"] == providerName);
				query.AddWhere(_r => _r.tf[DisabledFieldName] == null || _r.tf[DisabledFieldName] == false);

				// Only the first matching provider row is used, so with duplicate names the choice
				// depends on the order in which the database returns rows.
				await foreach (Record record in query)
				{
					authProviderRecId = (string)record.tf["RecId"];
					break;
				}

			}

			if (authProviderRecId is null)
			{
				return null;
			}

			#endregion // Get authentication provider record id

			try
			{
				using (Insert insert = new Insert("Frs_ExternalLogin"))
				{
					insert.Connection = connection;
					// A new record id is generated on every call and no existing link is checked
					// first, so two calls for the same login produce two external-login rows.
					insert.SetValue("RecId", ODB.NewGuid(connection.ApplicationID));
					insert.SetValue("Login", externalLoginId);
					insert.SetValue("OwnerId", employeeRecId);
					insert.SetValue("AuthProvider_RecID", authProviderRecId);
					insert.SetValue("AuthProvider_Category", "Frs_AuthenticationProvider");
					insert.SetValue("CreatedBy", "System");
					insert.SetValue("LastModBy", "System");
					// One timestamp is captured so the created and modified times on the new row
					// are identical.
					DateTime now = DateTime.UtcNow;
					insert.SetValue("CreatedDateTime", now);
					insert.SetValue("LastModDateTime", now);
					await insert.ExecuteAsync();
				}

				SsoLogin ssoLogin = new SsoLogin(externalLoginId, providerName);
				return ssoLogin;
			}
			catch (SaaSDbException dbEx)
			{
				// The failure is logged with the employee, login and provider values and then
				// swallowed. Only SaaSDbException is caught; any other exception propagates to the
				// caller.
				AuthenticationSaaSException authEx = new AuthenticationSaaSException(
						S._E("AddExternalLogin: failed to add external login for emplyee '{0}', " +
							"external login id '{1}', provider '{2}'",
							employeeRecId, externalLoginId, providerName),
						dbEx);
				SsoErrorLog.Error("ConfigDB", authEx);
				return null;
			}
		}


		/// <summary>
		/// Scans Profile rows whose old external login ID column equals the user name. Returns null
		/// when nothing matches or when the match is not marked external. Otherwise it returns an
		/// AuthResult holding that row's login ID.
		/// </summary>
		public async Task<AuthResult> ExternalAuthenticateAsync(ConnectionParams connParams, string userName)
		{
			AuthResult authResult = null;

			using (AsyncQuery query = new AsyncQuery())
			{
				// The query is built before the connection exists; its Connection is assigned
				// inside the using block just before enumeration starts.
				query.AddTables("Profile");
				query.AddFields(new string[]
				{
					LoginIDFieldName,
					IsInternalFieldName,
					InternalPasswdFieldName,
					IsExternalFieldName,
					ExternalLoginIDOldFieldName,
					DisabledFieldName
				});

				query.AddWhere(_r => _r.tf[ExternalLoginIDOldFieldName] == userName);

				using (IConnection connection = await Connection.CreateAsync(connParams))
				{
					query.Connection = connection;
					await foreach (Record record in query)
					{
						// Reaching another row after a result has been set throws, so a login ID
						// shared by several external profiles is rejected instead of picking one.
						if (authResult is not null)
						{
							throw new Exception(S._S("Multiple user records for login ID {0}.", userName));
						}

						// The disabled check runs before the external flag is looked at, so a
						// disabled row throws even if it is not external.
						if (record.tf[DisabledFieldName].FetchBool() == true)
						{
							throw new AuthentificationUserDisabledException(userName);
						}

						// A plain cast is used for the login ID, so a non-string column value
						// would fail here.
						string loginID = (string)record.tf[LoginIDFieldName];
						if (record.tf[IsExternalFieldName].FetchBool() == true)
						{
							authResult = new AuthResult() { LoginID = loginID };
						}
					}
				}

			}

			return authResult;
		}


		/// <summary>
		/// Returns a failed ChangePasswordResult, rather than throwing, for policy violations,
		/// reused passwords, a wrong old password and database errors on the update.
		/// </summary>
		public async Task<ChangePasswordResult> ExternalChangePasswordAsync(
			ISessionContext context, 
			string oldPassword, 
			string newPassword, 
			string confirm, 
			PasswordHashAlgorithm algorithm)
		{
			#region Check new password validity

			// A null policy skips both the validity and the reuse checks, so any new password is
			// accepted on that path.
			Security.Password.PasswordPolicy passwordPolicy = Security.Password.PasswordPolicy.GetPasswordPolicy(context.GetConnection());

			ChangePasswordResult result;

			// A validity failure returns the policy's own error message before any stored data is
			// touched.
			if (passwordPolicy is not null && !passwordPolicy.CheckNewPasswordValidity(
					newPassword,
					out string errorMessage))
			{
				result = new ChangePasswordResult(result: false, message: errorMessage);
				return result;
			}

			result = null;

			#endregion // Check new password validity

			#region Check if new password has been used recently

			// The null-conditional comparison treats a missing policy the same as PreventReuse
			// being off.
			if (passwordPolicy?.PreventReuse == true)
			{

				// The history object is scoped to the current login and sized by the policy's
				// PreventReuseCount; the same pair is built again after the update to record the
				// new hash.
				UserPasswordHistory userPasswordHistory = new UserPasswordHistory(context.LoginID(), passwordPolicy.PreventReuseCount);
				bool alreadyUsed = !userPasswordHistory.IsPasswordUniqueToPasswordHistory(
						context.GetConnection(), 
						newPassword);
				if (alreadyUsed)
				{
					result = new ChangePasswordResult(
						result: false, 
						message: S._S("Password already used."));
					return result;
				}
			}

			#endregion // Check if new password has been used recently

			#region Check if authentication backend needs loading...

			IdentityStoreInfo identityStoreInfo = IdentityStore.GetIdentitystoreInfo(context.GetConnection());
			// When identity info is missing, or an identity store exists, the whole change is
			// handed to ChangePassword with the session context. The Profile-table path below runs
			// only when identity info exists but its store does not.
			if (identityStoreInfo is null || identityStoreInfo.StoreExists)
			{
				return await ChangePassword(oldPassword, newPassword, confirm, algorithm, context, null);
			}

			#endregion // Check if authentication backend needs loading...

			#region Check old password against the stored hash

			string storedHash = null;
			using (AsyncQuery query = new AsyncQuery())
			{
				query.Connection = context.GetConnection();
				query.AddField(InternalPasswdFieldName);
				query.AddTable(T._("Profile"));
				string loginId = context.LoginID();
				query.AddWhere(_r => _r.tf[LoginIDFieldName] == loginId);
				// There is no break, so if several Profile rows share the login, the last row read
				// supplies the hash.
				await foreach (Record record in query)
				{
					storedHash = (string)record.tf[InternalPasswdFieldName];
				}
			}

			// The old password is checked against the stored salted hash before any write; a
			// mismatch returns InvalidOldPassword and nothing changes.
			if (!new PasswordField(storedHash).IsEqual(oldPassword))
			{
				result = new ChangePasswordResult(ChangePasswordResult.InvalidOldPassword);
				return result;
			}

			#endregion // Check old password against the stored hash

			#region Get new password hash (may depend on algorithm)

			// The new hash is salted using the requested algorithm. This same string is both
			// written to the profile and added to the history.
			string newHash = PasswordField.CreateSaltedPassword(algorithm, newPassword);

			#endregion // Get new password hash (may depend on algorithm)
			
			#region Persist pasword update and check if authentication provider is ExternalDB

			try
			{

				using (Update update = new Update(T._("Profile")) { Connection = context.GetConnection() })
				{
					update.SetValue(InternalPasswdFieldName, newHash);
					DateTime currentTime = DateTime.UtcNow;
					// The change time is recorded in UTC together with the new hash, in the same
					// update.
					update.SetValue(InternalPwdDateTimeFieldName, currentTime);
					string loginId = context.LoginID();
					update.AddWhere(r => r.tf[LoginIDFieldName] == loginId);
					await update.ExecuteAsync();
				}

				#region Save/update user password history
				
				// History is added only after the Profile update has run, inside the same try
				// block. A SaaSDbException from either step therefore yields a false result after
				// logging.
				if (passwordPolicy is not null && passwordPolicy.PreventReuse == true)
				{
					UserPasswordHistory userPasswordHistory = new UserPasswordHistory(context.LoginID(), passwordPolicy.PreventReuseCount);

					userPasswordHistory.AddCurrentPasswordToHistory(
						context.GetConnection(), 
						newHash);
				}

				#endregion // Save/update user password history

			}
			catch (SaaSDbException dbEx)
			{
				AuthenticationSaaSException authEx = new AuthenticationSaaSException(
						S._E("Failed to change user password in profile table."),
						dbEx);
				SsoErrorLog.Error("ConfigDB", authEx);

				result = new ChangePasswordResult(result: false);
				return result;
			}

			#endregion // Persist pasword update and check if authentication provider is ExternalDB

			result = new ChangePasswordResult(result: true);
			return result;
		}
	}
}
