/*
 * Sets a user's new password after a reset, in two ways. ChangePasswordAndCheckUserIsValid checks
 * an access token and then works on the tenant database itself. It applies the stored password
 * policy and history, writes the salted hash, clears the temporary password fields, and only then
 * records the history. ChangePasswordAndClearTempOne runs the same input checks and leaves the
 * rest to ChangePasswordWithoutAuthentification. It then maps that call's result code onto the
 * same result enum.
 */
namespace SaaS.WebUI.Services
{
    using DataLayer.Security;
    using static DataLayer.QuerySyntax;
    using HttpContext = System.Web.HttpContext;

    public partial class SecurityController
    {
        /// <summary>
        /// Forwards to the two-argument overload with false.
        /// </summary>
        public static ValidateSessionException DoAuth(HttpContext context)
        {
            return DoAuth(context, false);
        }

        /// <summary>
        /// Sets a new password for a user who proved the reset with an access token.
        /// </summary>
        public static ChangePasswordAndClearTempOneResult ChangePasswordAndCheckUserIsValid(string tenantId, string userId, string accessToken, string newPassword, string confirmNewPassword)
        {
            // The cheap input checks run before any token check or database work. Because
            // emptiness is tested first, two empty entries report EmptyPassword, not DoNotMatch.
            if (string.IsNullOrEmpty(newPassword))
            {
                return ChangePasswordAndClearTempOneResult.EmptyPassword;
            }

            if (newPassword != confirmNewPassword)
            {
                return ChangePasswordAndClearTempOneResult.DoNotMatch;
            }

            // The token is checked before a connection to the tenant is opened.
            if (!isAccessTokenValid(accessToken, userId, tenantId, null))
            {
                return ChangePasswordAndClearTempOneResult.InvalidAccessToken;
            }

            var pc = TenantConnectionParams(tenantId);
            using (var connection = new DataLayer.Connection(pc, DataLayer.Connection.State.Open))
            {
                var policy = DataLayer.Security.Password.PasswordPolicy.ReadFromDB(connection);
                if (!policy.DoesPasswordMeetRequirements(newPassword))
                {
                    return ChangePasswordAndClearTempOneResult.BadComplexity;
                }
                // The history keeps as many past passwords as the policy's HistoryDepth.
                var history = new UserPasswordHistory(userId, policy.HistoryDepth);
                if (!history.IsPasswordUniqueToPasswordHistory(connection, newPassword))
                {
                    return ChangePasswordAndClearTempOneResult.PasswordHistoryRepeated;
                }
                var tenantConfig = Management.ManagementInstance.GetApplicationConfigurationById(tenantId);
                // The hash algorithm comes from the tenant's configuration; a missing
                // configuration passes null to GetPasswordHashAlgorithm.
                string salted = DataLayer.PasswordField.CreateSaltedPassword(DataLayer.PasswordField.GetPasswordHashAlgorithm(tenantConfig?.PasswordHashAlgorithm), newPassword);
                using (var update = new DataLayer.Update("Profile") { Connection = connection })
                {
                    // the access token is the temporary password: setting the password ends it
                    update.SetValue("InternalAuthPasswd", salted);
                    update.SetValue("InternalPwdDateTime", System.DateTime.Now.Date);
                    update.SetValue("TempInternalAuthPassword", null);
                    update.SetValue("TempPwdDatetime", null);
                    // Only the profile whose LoginID equals userId is changed.
                    update.AddWhere(r => r.tf["LoginID"] == userId);
                    update.Execute();
                }
                // The same salted value just written goes into the history, and only after the
                // update succeeded. A depth of 0 writes no history.
                if (policy.HistoryDepth > 0)
                {
                    history.AddCurrentPasswordToHistory(connection, salted);
                    history.CleanupPasswordHistory(connection);
                }
            }
            return ChangePasswordAndClearTempOneResult.Success;
        }

        /// <summary>
        /// Replaces the user's temporary password by a new one; the central configuration service checks the temporary password.
        /// </summary>
        public static ChangePasswordAndClearTempOneResult ChangePasswordAndClearTempOne(string appId, string loginId, string tempPassword, string newPassword, string confirmNewPassword)
        {
            if (string.IsNullOrEmpty(newPassword))
            {
                return ChangePasswordAndClearTempOneResult.EmptyPassword;
            }

            if (newPassword != confirmNewPassword)
            {
                return ChangePasswordAndClearTempOneResult.DoNotMatch;
            }

            ChangePasswordResult result = ChangePasswordWithoutAuthentification(loginId, tempPassword, newPassword, confirmNewPassword, appId);
            // A null result is treated as Unknown and so ends up in the default branch.
            switch (result?.Code ?? ChangePasswordResult.Unknown)
            {
                case ChangePasswordResult.Success:
                    return ChangePasswordAndClearTempOneResult.Success;
                case ChangePasswordResult.InvalidOldPassword:
                case ChangePasswordResult.BadPasswordConfirmationOldPassword:
                    return ChangePasswordAndClearTempOneResult.WrongTempPassword;
                case ChangePasswordResult.PasswordsDonotMatch:
                case ChangePasswordResult.BadNewPasswordConfirmation:
                    return ChangePasswordAndClearTempOneResult.DoNotMatch;
                // A new password equal to the old one is reported as a history repeat.
                case ChangePasswordResult.PasswordsAreSame:
                    return ChangePasswordAndClearTempOneResult.PasswordHistoryRepeated;
                // Every other code, Unknown included, is reported as BadComplexity.
                default:
                    return ChangePasswordAndClearTempOneResult.BadComplexity;
            }
        }
    }
}
