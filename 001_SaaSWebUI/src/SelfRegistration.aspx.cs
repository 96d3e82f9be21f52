/*
 * Code-behind for a self-registration page that works out which tenant the visitor is registering
 * for. tenantId takes the appId query-string value. If there is no query string, it uses the
 * context's application id when the login info reports ByPath. It accepts an id only if exactly
 * one self-registration application has that name, or picks the only application when no id was
 * passed. Page_Load sends the visitor to the login page on first load when nothing resolves.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using SaaS.WebUI.Services;
using SaaS.WebUI.Management;

namespace SaaS.WebUI
{
    public partial class SelfRegistration : System.Web.UI.Page
    {

        /// <summary>
        /// Holds the resolved tenant for the rest of the request; it stays null after a failed
        /// lookup, so each read repeats the lookup.
        /// </summary>
        private String _tenantId = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Only the first load redirects; postbacks skip the check.
            if (!IsPostBack)
            {
                //SAAS-107, ISR-93790 this is the import block for tenant identification on the self registration page:
                if (string.IsNullOrEmpty(tenantId))
                {
                    DataLayer.Security.Sso.SamlUtils.RedirectToLoginPage(SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current), "~/Login.aspx", true);
                }
            }
        }

        public string GetServerURL()
        {
            var context = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);
            string currentDir = UrlResolver.ResolveUrl(context.Request, "~/");
            return UrlResolver.ResolveServerUrl(context.Request, currentDir);
        }

        public string GetApplicationsData()
        {
            // Wraps the id in single quotes, so an unresolved tenant yields two quotes with
            // nothing between them.
            return "'" + tenantId + "'";
        }

        public String tenantId {
            get {
                if (!String.IsNullOrEmpty(_tenantId))
                {
                    return _tenantId;
                }

                string passedAppId = null;

                // Any query string, even one without appId, skips the context fallback and leaves
                // passedAppId null.
                if (Request.QueryString.Count > 0)
                {
                    if (Request.QueryString["appId"] != null)
                    {
                        passedAppId = Request.QueryString["appId"].ToString();
                    }
                }
                else
                {
                    var contextAppId = (String)this.Context.Items[ContextConst.ApplicationId];
                    // The context id is used only when the login info reports ByPath; GetLoginInfo
                    // gets an empty first argument.
                    if (SessionController.GetLoginInfo(string.Empty, contextAppId, this.Context).ByPath)
                    {
                        passedAppId = contextAppId;
                    }
                }

                var allTenants = ManagementInstance.GetAllApplicationNamesWithSelfRegistration();

                // With no id passed, a tenant is chosen only when exactly one exists; with two or
                // more, the empty string is returned.
                if (String.IsNullOrEmpty(passedAppId))
                {
                    var availableTenants = allTenants.ToList();
                    if (availableTenants.Count == 1) // automatically set, if there is only 1 tenant available
                    {
                        _tenantId = availableTenants.First().Name;
                        return _tenantId;
                    }
                }
                else
                {
                    // Uses string ==, an exact case-sensitive match; zero or several matches both
                    // fall through to the empty result.
                    var matchedTenant = allTenants.Where(ndp => ndp.Name == passedAppId).ToList();
                    if (matchedTenant.Count == 1)
                    {
                        _tenantId = matchedTenant.First().Name;
                        return _tenantId;
                    }
                }

                return String.Empty;
            }
        }

    }
}
