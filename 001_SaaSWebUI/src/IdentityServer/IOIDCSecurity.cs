/*
 * Contract for the password steps around the identity server's sign-in: reading the sign-in
 * message from the OWIN context, checking the minimum password age, requesting a one-time password
 * and changing a temporary password. The one-time-password request and the password change each
 * have a paired method that turns their result into message text, and two more members return
 * message text directly.
 */
using DataLayer;
using DataLayer.Security;
using IdentityServer3.Core.Models;
using Microsoft.Owin;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.IdentityServer
{
    public interface IOIDCSecurity
    {
        SignInMessage GetSignInMessage(IOwinContext context);

        bool CheckForMinimumPasswordAgeCondition(string userName, string email, string tenantId, ISessionContext sessionContext);

        OneTimePasswordRequestStatus OneTimePasswordRequest(string userName, string email, string tenantId, ISessionContext sessionContext);

        string OneTimePasswordRequestMessage(OneTimePasswordRequestStatus status);

        string MinimumPasswordAgeErrorMessage();

        SecurityController.ChangePasswordAndClearTempOneResult ChangePasswordAndClearTempOne(string appId, string loginId, string tempPassword, string newPassword, string confirmNewPassword);

        string ChangePasswordAndClearTempOneMessage(SecurityController.ChangePasswordAndClearTempOneResult result, string tenantId, string newPassword);

        string UsernameOrEmailRequired();
    }
}
