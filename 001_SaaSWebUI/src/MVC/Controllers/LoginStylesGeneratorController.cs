/*
 * Builds branding CSS for the login page, serves branding attachments and renders a preview of the
 * login view. CSS comes either from a definition JSON posted in the request body or from the
 * stored branding settings of the current application. Both paths use the same login SCSS template
 * and mapping file, whose paths are resolved in the constructor. GetSessionContext finds the
 * application id, from the session or else from the request URL, and opens an authenticated API
 * session. Actions that need that session return an empty or null result when no application id
 * can be found.
 */
using System;
using System.Configuration;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using DataLayer;
using HEAT.Attachments.Controllers;
using HEAT.BrandingSettings.Controllers;
using HEAT.BrandingSettings.Enums;
using HEAT.BrandingSettings.Models;
using HEAT.WebUI;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using SaaS.WebUI.Services;
using SaaS.WebUI.MVC.ViewModels;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using System.Web.Management;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1.Draft;
using SaaS.WebUI.MVC.Helpers;
using ServiceManager.ScriptBuilder.Model;
using ServiceManager.ScriptBuilder.Service;
using SharedLibrary;

namespace SaaS.WebUI.MVC.Controllers
{
    public class LoginStylesGeneratorController : Controller
    {
        /// <summary>
        /// Used only by PreviewLoginPage to read tenant and login defaults.
        /// </summary>
        private IAccountService accountService;
        /// <summary>
        /// Physical path of the login SCSS template, mapped once per controller instance.
        /// </summary>
        private string scssTemplatePath;
        private string mappingPath;
        public LoginStylesGeneratorController(IAccountService accountService)
        {
            this.accountService = accountService;
            // Setting ViewBag in the constructor makes the value available to the views of every
            // action on this controller.
            ViewBag.walkMeIntegration = ConfigurationManager.AppSettings["WalkMeIntegrationURL"];
            // MapPath goes through System.Web.HttpContext.Current, so the controller can only be
            // constructed while a request is active.
            scssTemplatePath = System.Web.HttpContext.Current.Server.MapPath("~/css/sass/style-loginTemplate.scss");
            mappingPath = System.Web.HttpContext.Current.Server.MapPath($"~/css/sass/mapping-loginTemplate.json");
        }

        public ContentResult GenerateCssFromDefinition()
        {
            // The body stream may already have been read during request processing; rewinding
            // makes ReadToEnd return the whole body instead of what remains.
            HttpContext.Request.InputStream.Position = 0;
            Dictionary<string, object> bodyJson;
            using (var stream = new StreamReader(HttpContext.Request.InputStream, new UTF8Encoding()))
            {
                string body = stream.ReadToEnd();
                // The posted JSON must be an object at the top level, because it is deserialized
                // into a string-keyed dictionary that is handed to the CSS generator.
                bodyJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
            }
            
            var css = BrandingCssGeneratorController.GetCssFromDefinition(new ApplicationTypeDefinition(ApplicationType.Login, mappingPath, scssTemplatePath),bodyJson);
            return Content(css, "text/css");
        }

        public FileResult DownloadAttachment(string attachId)
        {
            var sc = GetSessionContext();
            // Without an application session no file is produced; the action returns null instead
            // of a FileResult.
            if (sc == null)
            {
                return null;
            }

            var attachment = AttachsController.GetContent(sc, attachId);
            // The MIME type is derived from the attachment's stored name, and the same name
            // becomes the suggested download file name.
            var fileResult = new FileContentResult(attachment.Binary, AttachsController.GetMimeType(attachment.ATTACHNAME))
            {
                FileDownloadName = attachment.ATTACHNAME
            };

            return fileResult;
        }

        public ActionResult GenerateCssFromSetting()
        {
            var css = string.Empty;
            var sc = GetSessionContext();
            if (sc == null)
            {
                // When no application can be resolved, the response is an empty stylesheet that
                // still carries the text/css type.
                return Content(css, "text/css");
            }

            var httpContext = ContextConverter.Convert(HttpContext.ApplicationInstance.Context);
            
            // The host of the client request URL is passed in to select which branding setting
            // applies.
            css = BrandingCssGeneratorController.GetCssForApplicationFromSetting(new ApplicationTypeDefinition(ApplicationType.Login, mappingPath, scssTemplatePath), sc, UrlResolver.GetClientRequestUrl(httpContext.Request).Host, null);
            return Content(css, "text/css");
        }

        public ActionResult PreviewLoginPage(string templateName = null)
        {
            // Renders the real login view with defaults taken from cookies and request items; the
            // only caller-supplied input is templateName.
            var httpContext = ContextConverter.Convert(GetHttpContextFromHttpContextBase(HttpContext));
            var tenant = accountService.GetDefaultTenantId(httpContext.Request.Cookies, httpContext);
            var tenants = accountService.GetAllTenants();
            var model = new LoginViewModel
            {
                TemplateName = templateName,
                UserName = accountService.GetDefaultLoginId(httpContext.Request.Cookies, HttpContext.Items),
                IsTenantEditable = !accountService.IsTenantIdResolvedByUrl(HttpContext.Items, httpContext),
                Tenant = tenant,
                IsForgotPasswordAllowed = accountService.IsForgotPasswordAllowed(HttpContext.Items, httpContext),
                Tenants = tenants.Select(t => new SelectListItem
                {
                    Selected = t.Name == tenant,
                    Text = t.DisplayName,
                    Value = t.Name
                }),
                ExternalProviders = new List<string>(),
                IsFrame = false,
                IsUrlSharedByTenants = false
            };
            return View("~/MVC/Views/Account/Login.cshtml", model);
        }

        private ISessionContext GetSessionContext()
        {
            var httpContext = ContextConverter.Convert(GetHttpContextFromHttpContextBase(HttpContext));
            var context = new SessionContext(httpContext);
            // An application id already in the session wins; otherwise it is looked up from the
            // client request URL.
            var appId = !string.IsNullOrEmpty(context.ApplicationID()) ? context.ApplicationID() : ManagementInstance.GetId(UrlResolver.GetClientRequestUrl(httpContext?.Request));
            if (string.IsNullOrEmpty(appId))
            {
                return null;
            }
            // The first context is used only to read the id. It is replaced by one built on the
            // authenticated API session.
            context = new SessionContext(ManagementInstance.AuthenticateAPI(appId, true), httpContext);
            return context;
        }

        /// <summary>
        /// Returns the underlying System.Web.HttpContext, which is what ContextConverter.Convert is
        /// given.
        /// </summary>
        private System.Web.HttpContext GetHttpContextFromHttpContextBase(HttpContextBase contextBase)
        {
            return contextBase.ApplicationInstance.Context;
        }
    }
}
