using AppServer.Common;
using CentralConfig.Contract;
using DataLayer;
using HEAT.ServiceHelpers.Security;
using HEAT.WebUI;
using HEAT.WebUI.Security.Session;
using Microsoft.AspNetCore.Http;
using Ninject;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using SaaS.WebUI.Services;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Web.Configuration;

namespace SaaS.WebUI.IdentityServer
{
    [ExcludeFromCodeCoverage]
    public class OIDCAccountService : IOIDCAccountService
    {
        private IAccountService AccountService;

        public OIDCAccountService()
        {
            this.AccountService = NinjectUtils.Kernel.Get<IAccountService>();
        }

        /// <summary>
        /// Resolves the tenant id.
        /// </summary>
        /// <param name="contextItems">The context items.</param>
        /// <returns>The ResolveTenantId.</returns>
        public string ResolveTenantId(IDictionary contextItems)
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            return this.AccountService.ResolveTenantId(contextItems, httpContext);
        }

        /// <summary>
        /// Logs out the current user.
        /// </summary>
        /// <param name="contextItems">The context items.</param>
        /// <param name="sendCookies">The send cookies list used for HttpCookie.</param>
        /// <param name="appPath">The app path.</param>
        /// <param name="keepRole">The value indicating whether to keep the user's role.</param>
        /// <returns>The logout outcome result string.</returns>
        public string Logout(IDictionary contextItems, List<DataLayer.HttpCookie> sendCookies, string appPath, bool keepRole = true)
        {
            return this.AccountService.Logout(contextItems, sendCookies, appPath, keepRole);
        }

        /// <summary>
        /// Gets the current session context.
        /// </summary>
        /// <param name="contextItems">The context items.</param>
        /// <returns>The ISession Context.</returns>
        public ISessionContext GetCurrentSessionContext(IDictionary contextItems)
        {
            return this.AccountService.GetCurrentSessionContext(contextItems);
        }

        /// <summary>
        /// Creates an HTTPContext.Current.Session variable using the SID cookie value.
        /// This function is used to maintain session even after refresh.
        /// </summary>
        /// <param name="httpContext">The http context context.</param>
        /// <returns>The SessionInfo.</returns>
        public ISessionContext CreateSessionFromSID(System.Web.HttpContext httpContext)
        {
            DataLayer.HttpCookie sidCookie = SecurityHelper.GetSidCookie(ContextConverter.Convert(httpContext));
            if (sidCookie != null)
            {
                try
                {
                    var sessionInfo = ManagementInstance.ValidateSession(sidCookie.Value, false, null);

                    return SecurityController.SetSessionContextForRequest(httpContext, sessionInfo, true);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Checks if EULA is required for this user/app combination.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>true if EULA acceptance is required.</returns>
        public bool IsEulaAcceptanceRequired(string appId, ISessionContext sessionContext)
        {
            // Can only use one of the docusign eula features, they each call a different end point,
            // and the ISM Setting is shared
            if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["DocuSignServiceURL"]))
            {
                return false;
            }

            // EULA acceptance is only enforced for users who can run the admin tool.
            if (DataLayer.Security.Authorization.CanRunAdminTool(sessionContext))
            {
                TenantConfig tenantConfig = ManagementInstance.GetApplicationConfigurationById(appId);
                if (tenantConfig == null)
                {
                    return false;
                }

                // this is an app specific setting
                if (!tenantConfig.RequireEulaAcceptance)
                {
                    return false;
                }

                // user/app specific
                return true;
            }

            return false;
        }
    }
}
