using System.ComponentModel.DataAnnotations;
using System.IO;
using HEAT.BrandingSettings.Controllers;
using HEAT.BrandingSettings.Enums;
using HEAT.BrandingSettings.Models;
using Newtonsoft.Json;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using SaaS.WebUI.Services;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.MVC.ViewModels
{
    public class LoginTmpViewModel
    {
        [Display(Name = "Application")]
        public string Tenant { get; set; }

        public string TemplateName { get; set; }

        public string TemplatePath
        {
            get
            {
                // A valid TemplateName set by the caller takes precedence over branding.
                if (IsTemplateFileName(TemplateName))
                {
                    return $"~/MVC/Views/Account/LoginTemplates/_{TemplateName}.cshtml";
                }
                var path = "~/MVC/Views/Account/LoginTemplates/_LoginLayoutTmpLegacy.cshtml";
                // The getter also rewrites TemplateName, so after reading TemplatePath,
                // TemplateName names the template actually chosen. For example, "a/b" is rejected
                // because of the slash, and TemplateName becomes the branding template or
                // "LoginLayoutTmpLegacy".
                TemplateName = "LoginLayoutTmpLegacy";
                if (LoginBranding == null || !IsTemplateFileName(LoginBranding.loginTemplate))
                {
                    return path;
                }
                TemplateName = LoginBranding.loginTemplate;
                return $"~/MVC/Views/Account/LoginTemplates/_{LoginBranding.loginTemplate}.cshtml";
            }
        }

        private static bool IsTemplateFileName(string name)
        {
            // Names that are null, empty or contain a path separator or another invalid file-name
            // character count as absent.
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
        public string Title
        {
            get
            {
                if (LoginBranding != null && !string.IsNullOrEmpty(LoginBranding.title))
                {
                    // The backing field can be read directly here, because the LoginBranding check
                    // above has just filled it.
                    return loginBranding.title;
                }

                // Without a branded title, the fixed default string passed through S._S is
                // returned.
                return S._S("Quamenia Service Manager");
            }
        }

        public string Copyright
        {
            get
            {
                if (LoginBranding != null && !string.IsNullOrEmpty(LoginBranding.copyright))
                {
                    return loginBranding.copyright;
                }
                return string.Empty;
            }
        }

        private LoginBrandingModel loginBranding = null;
        private LoginBrandingModel LoginBranding
        {
            get
            {
                // Only a successful lookup is cached; a null result means every later read repeats
                // the lookup.
                if (loginBranding != null)
                {
                    return loginBranding;
                }
                if (SessionContext == null || string.IsNullOrEmpty(SessionContext.ApplicationID()))
                {
                    return null;
                }
                var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                // The host of the client request URL decides which branding setting applies.
                var setting = BrandingSettingsController.GetLastHierarchySetting(ApplicationType.Login, UrlResolver.GetClientRequestUrl(httpContext.Request).Host, null, SessionContext);
                if (setting == null)
                {
                    return null;
                }
                loginBranding = JsonConvert.DeserializeObject<LoginBrandingModel>(setting.Definition);
                return loginBranding;
            }
        }

        private DataLayer.ISessionContext sessionContext = null;
        private DataLayer.ISessionContext SessionContext
        {
            get
            {
                // A resolved context is cached, so the API authentication below runs at most once
                // per model instance.
                if (sessionContext != null)
                {
                    return sessionContext;
                }
                var httpContext =ContextConverter.Convert(System.Web.HttpContext.Current);
                var context = new SessionContext(httpContext);
                // An application id already in the session wins; otherwise it comes from the
                // client request URL.
                var appId = !string.IsNullOrEmpty(context.ApplicationID()) ? context.ApplicationID() : SaaS.WebUI.Management.ManagementInstance.GetId(UrlResolver.GetClientRequestUrl(httpContext?.Request));
                if (string.IsNullOrEmpty(appId))
                {
                    return null;
                }
                sessionContext = new SessionContext(SaaS.WebUI.Management.ManagementInstance.AuthenticateAPI(appId, true), httpContext);
                return sessionContext;
            }
        }
    }
}
