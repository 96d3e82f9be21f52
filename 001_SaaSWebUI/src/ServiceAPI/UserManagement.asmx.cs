/*
 * Exposes a password-change web method. It checks the session's IP, builds a context for the given
 * user and role, and passes the old, new and confirmation passwords to
 * Authentication.ChangePassword, returning its result unchanged.
 */
namespace SaaS.WebUI.ServiceAPI
{
    using System.ComponentModel;
    using System.Web;
    using System.Web.Services;
    using System.Web.Script.Serialization;
    using SaaS.WebUI.Action;
    using System.Web.Security;
    using DataLayer;
    using DataLayer.Expressions.Templates;
    using ServiceManager.Logging;
    using DataLayer.Expressions;

    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class UserManagement : ServiceAPIBase
    {
        #region Web method

        #region Change Password

        [WebMethod]
        public DataLayer.Security.ChangePasswordResult ChangePassword(string strUserId, string strRole, string strOldPassword, string strNewPassword, string strConfirmPassword)
        {
            SessionIpAssert();
            ISessionContext context = CreateSessionContextForUser(strUserId, strRole, HttpContext.Current.Request);
            CentralConfig.Contract.TenantConfig tenantConfi = Management.ManagementInstance.GetApplicationConfigurationById(context.ApplicationID());
            // The hash algorithm comes from the tenant's configuration, so a new password is
            // hashed the way that tenant is set up.
            var state = DataLayer.Security.Authentication.ChangePassword(strOldPassword, strNewPassword, strConfirmPassword, DataLayer.PasswordField.GetPasswordHashAlgorithm(tenantConfi.PasswordHashAlgorithm), context, new ExecuteAction());
            return state;
        }
        #endregion

        #endregion
    }
}
