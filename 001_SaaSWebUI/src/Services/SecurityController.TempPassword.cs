namespace SaaS.WebUI.Services
{
    using DataLayer.Security;
    using HttpContext = System.Web.HttpContext;

    public partial class SecurityController
    {
        public static ValidateSessionException DoAuth(HttpContext context)
        {
            return DoAuth(context, false);
        }

        /// <summary>
        /// Sets a new password for a user who proved the reset with an access token.
        /// </summary>
        public static ChangePasswordAndClearTempOneResult ChangePasswordAndCheckUserIsValid(string tenantId, string userId, string accessToken, string newPassword, string confirmNewPassword)
        {
            if (string.IsNullOrEmpty(newPassword))
            {
                return ChangePasswordAndClearTempOneResult.EmptyPassword;
            }

            if (newPassword != confirmNewPassword)
            {
                return ChangePasswordAndClearTempOneResult.DoNotMatch;
            }

            if (!isAccessTokenValid(accessToken, userId, tenantId, null))
            {
                return ChangePasswordAndClearTempOneResult.InvalidAccessToken;
            }

            throw new System.NotImplementedException();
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
                case ChangePasswordResult.PasswordsAreSame:
                    return ChangePasswordAndClearTempOneResult.PasswordHistoryRepeated;
                default:
                    return ChangePasswordAndClearTempOneResult.BadComplexity;
            }
        }
    }
}
