/*
 * Carries out a signed-in user's password change and counts unexpired secondary-key rows for a
 * login. ChangePasswordAsync runs its checks in order: minimum password age, the confirmation
 * check, the policy rules, and password-history uniqueness. It then reads the stored password for
 * the login from the identity store table and verifies the old password. If that matches, it
 * writes a salted hash and the change date inside a transaction and records the new hash in
 * history. The resulting status is written to the security trace.
 * CheckForMinimumPasswordAgeCondition compares the last change date with the policy's minimum age.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using static DataLayer.QuerySyntax;
using DataLayer.Security.Password;
using DataLayer.Security.SecurityHistory;
using ServiceManager.Shared;

namespace DataLayer.Security.SaaS {
    public partial class AuthenticationSaaSAsync : IAuthenticationAsync {

        ///<inheritdoc/>
        public async Task<int> GetInvalidLogonAttemptCountAsync(string LoginId, IConnection conn) {

            // Counts the login's rows in the secondary-key table whose Expiration tick value is
            // still in the future; the NOLOCK hint reads them without waiting on locks.
            using(var query = new AsyncQuery(null) { Connection = conn
            }){query.AddTable("Bradalin_ops_session_secondary_key WITH(NOLOCK)");
            query.AddField("Count", r => SQLFunctions.Count(r));
            query.AddWhere(r => r.tf["LoginId"] == LoginId);
            query.AddWhere(r => r.tf["Expiration"] > DateTime.UtcNow.Ticks);

            // The aggregate is read through IConvertible as Int64 and then narrowed to int.
            return await query.First(r => (int) ((IConvertible) r.tf[0].GetValue()).ToInt64(null));}
        }
        ///<inheritdoc/>
        public async Task<ChangePasswordResult> ChangePasswordAsync(ISessionContext context, string oldPassword, string newPassword, string confirm, PasswordHashAlgorithm algorithm){
        	string login = context.LoginID();
        	PasswordPolicy policy=PasswordPolicy.ReadFromDB(context);

        	using (IConnection conn = new Connection(context)) {
        		/**check for MP period**/
        		 bool chkMpResult= await CheckForMinimumPasswordAgeCondition(login, policy.MinimumPasswordAge, conn);
        		// A failed age check throws instead of returning a ChangePasswordResult, so
        		// callers must handle PasswordPolicyException.
        		if (chkMpResult==false){
        			throw new PasswordPolicyException(S._E("Password can be changed only after Minimum Password Age Period. Contact Administrator to reset password", context.GetHttpContext().Request));
        		}
        	}
        	// Any non-success value from ValidatePassword is returned as it is, before the policy
        	// or history is checked.
        	ChangePasswordResult result = AuthenticationCommon.ValidatePassword(oldPassword, 
        																		newPassword, 
        																		confirm);
        	if (result != ChangePasswordResult.Success) {
        		return result;
        	}
        	if (!policy.DoesPasswordMeetRequirements(newPassword)) {
        		throw new PasswordPolicyException(S._E(context.GetHttpContext().Request, "{0}", policy.GetErrorMessage(newPassword)));
        	}
        	// The result stays Failed unless the update and history steps both succeed, and this
        	// value is what gets audited below.
        	result = ChangePasswordResult.Failed;
        	UserPasswordHistory pwdHistory = new UserPasswordHistory(login, policy.HistoryDepth);

        	using (IConnection conn = new Connection(context)) {
        		if(!pwdHistory.IsPasswordUniqueToPasswordHistory(conn, newPassword)) {
        			throw new PasswordPolicyException(S._E(context.GetHttpContext().Request,"Invalid Password. The password you enter cannot be the same as the last {0} passwords.",policy.HistoryDepth));
        		}
        	}
        	IdentityStore store = new IdentityStore(context);
        	IdentityStoreInfo storeInfo = store.IdentitystoreInfo;

        	string loginIdField;
        	string colName;
        	string pwdField;

        	using (var query = new AsyncQuery(null)) {
        		query.AddTable(storeInfo.IdentityStoreTableName);
        		// Both branches use the same login and id fields; only the password column
        		// differs, being "Password" when the store exists and InternalPasswdFieldName
        		// otherwise.
        		if (storeInfo.StoreExists) {
        			loginIdField = LoginIDFieldName;
        			colName = "RecId";
        			pwdField = "Password";
        		} else {
        			loginIdField = LoginIDFieldName;
        			colName = "RecId";
        			pwdField = InternalPasswdFieldName;
        		}
        		query.AddField(pwdField);
        		query.AddField(colName);
        		query.AddWhere(r => r.tf[loginIdField] == login);
        		string foundLogin = null;
        		int recordCount = 0;
        		using (Connection IConn = new Connection(context)) {
        			query.Connection = IConn;
        			await using (IAsyncEnumerator<Record> recordEnum = query.GetAsyncEnumerator()) {
        				while (await recordEnum.MoveNextAsync()) {
        					Record r = recordEnum.Current;
                        		// Because of the post-increment, the first row passes with a count
                        		// of 0 and a second row throws, so a login mapping to several
                        		// records is rejected.
                        		if (recordCount++ > 0) {
                        			throw new PasswordPolicyException(S._E(context.GetHttpContext().Request, "Multiple user records for login ID {0}.", login));
                        		}
                        		PasswordField storedPwdField = new PasswordField((string) r.tf[pwdField]);
                        		// If no row is found or the old password doesn't match, foundLogin
                        		// stays null, no update runs and Failed is returned.
                        		if (storedPwdField.IsEqual(oldPassword)) {
                        			foundLogin = login;
                        		}
        				}
        			}
        			if (foundLogin != null) {
        				Update update = new Update(storeInfo.IdentityStoreTableName);
        				try {
        					// The transaction is started on IConn, the same connection the update
        					// gets through query.Connection.
        					ITransaction tn = IConn.StartTransaction();
        					string newPwd = PasswordField.CreateSaltedPassword(algorithm, newPassword);
        					update.Connection = query.Connection;
        					update.SetValue(pwdField, newPwd);
                            // Stores the local date with the time part zeroed.
                            update.SetValue(InternalPwdDateTimeFieldName, DateTime.Now.Date);
        					update.AddWhere(r => r.tf[loginIdField] == login);
        					// Success requires exactly one updated row and, when HistoryDepth is
        					// above 0, exactly one inserted history row.
        					if (await update.ExecuteAsync() == 1) {
        						if (policy.HistoryDepth > 0) {
        							if (pwdHistory.AddCurrentPasswordToHistory(query.Connection, newPwd) == 1) {
        								result = ChangePasswordResult.Success;
        							}
        						} else {
        							result = ChangePasswordResult.Success;
        						}
        						// History cleanup runs on the same connection before the commit or
        						// rollback decision.
        						pwdHistory.CleanupPasswordHistory(query.Connection);
        						if (result == ChangePasswordResult.Success) {
        							tn.Commit();
        						} else {
        							tn.Rollback();
        							throw new PasswordPolicyException(S._E("Something went wrong. Please retry after few minutes", context.GetHttpContext().Request));
        						}
        					}
        				}   
        				finally {
        					update.Dispose();
        				}
        			}
        		}
        		// Every path that reaches this point is audited, including Failed; exceptions
        		// thrown earlier skip the event.
        		using (AuthorizedSecurityEvent secEvent = new AuthorizedSecurityEvent(context, SecurityEventType.PasswordChange)) {
        			secEvent.Message = S._S(context.GetHttpContext().Request, "Change password attempt with result \"{0}\".", result);
        			SecurityTrace.Instance.TraceEvent(secEvent);
        		}
        		return result; 
        	}
        }
        
       ///<inheritdoc/>
        public async Task<bool> CheckForMinimumPasswordAgeCondition(string loginId, int minPwdAge, IConnection conn) {
        	// Defaults to true, so the change is allowed when minPwdAge is 0 or when neither
        	// source yields a change date.
        	bool result=true;
			if (minPwdAge != 0) {
				DateTime? lastDateOfChange=null;
				// The last change date comes from GetLastPasswordChangeDate, falling back to
				// GetInternalPwdDateTime when that returns null.
				lastDateOfChange = await GetLastPasswordChangeDate(loginId, conn);
				if  (lastDateOfChange.HasValue==false) {
					lastDateOfChange = await GetInternalPwdDateTime(loginId, conn);
				}
				if (lastDateOfChange.HasValue) {
						DateTime minusMinimumPwdAge = DateTime.UtcNow;
                        // Example: with minPwdAge 3 and a UTC time of day 10 at noon, the cutoff
                        // is day 7 at noon. A change at day 7 00:00 is at or before the cutoff, so
                        // the result is true; a change on day 8 gives false.
                        minusMinimumPwdAge = minusMinimumPwdAge.AddDays(-Convert.ToDouble(minPwdAge));
                  		if (lastDateOfChange.HasValue && minusMinimumPwdAge >= lastDateOfChange) {
							result= true;	
						} else {
							result= false;
						}
				}
			}
			return result;
		}
	}
}
