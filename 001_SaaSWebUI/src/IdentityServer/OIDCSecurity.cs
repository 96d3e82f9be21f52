/*
 * Adapts the static SecurityController operations for sign-in to the IOIDCSecurity interface, so
 * the OIDC login flow can depend on an instance. These cover minimum password age checks, one-time
 * password requests, replacing a temporary password and their user-facing messages. Every method
 * forwards its arguments unchanged. The message methods also fix the last SecurityController
 * argument to true. The class holds no state, so one instance can serve all calls.
 */
using System.Diagnostics.CodeAnalysis;
using DataLayer;
using DataLayer.Security;
using Microsoft.Owin;
using SaaS.WebUI.Services;
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Models;

namespace SaaS.WebUI.IdentityServer
{
    [ExcludeFromCodeCoverage]
    public class OIDCSecurity : IOIDCSecurity
    {
        public OIDCSecurity() { /* Required */ }

        /// <summary>
        /// Reads the sign-in message from the request's OWIN environment through IdentityServer's
        /// environment extension.
        /// </summary>
        public SignInMessage GetSignInMessage(IOwinContext context) => context.Environment.GetSignInMessage();

        public bool CheckForMinimumPasswordAgeCondition(string userName, string email, string tenantId, ISessionContext sessionContext) =>
            SecurityController.CheckForMinimumPasswordAgeCondition(userName, email, tenantId, sessionContext);

        public OneTimePasswordRequestStatus OneTimePasswordRequest(string userName, string email, string tenantId, ISessionContext sessionContext) =>
            SecurityController.OneTimePasswordRequest(userName, email, tenantId, sessionContext);

        public string OneTimePasswordRequestMessage(OneTimePasswordRequestStatus status) => SecurityController.OneTimePasswordRequestMessage(status, true);

        public string MinimumPasswordAgeErrorMessage() => SecurityController.MinimumPasswordAgeErrorMessage(true);
        
        /// <summary>
        /// The caller supplies the temporary password together with the new password and its
        /// confirmation.
        /// </summary>
        public SecurityController.ChangePasswordAndClearTempOneResult ChangePasswordAndClearTempOne(string appId, string loginId, string tempPassword,
            string newPassword, string confirmNewPassword) =>
            SecurityController.ChangePasswordAndClearTempOne(appId, loginId, tempPassword, newPassword, confirmNewPassword);

        public string ChangePasswordAndClearTempOneMessage(SecurityController.ChangePasswordAndClearTempOneResult result, string tenantId, string newPassword) =>
            SecurityController.ChangePasswordAndClearTempOneMessage(result, tenantId, newPassword, true);

        public string UsernameOrEmailRequired() => S._S("Either Username or Email is required");
    }
}
