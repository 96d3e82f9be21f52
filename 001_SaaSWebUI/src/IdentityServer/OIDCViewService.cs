using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using DataContracts;
using IdentityServer3.Core;
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using IdentityServer3.Core.Validation;
using IdentityServer3.Core.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using SaaS.WebUI.IdentityServer.ViewModels;
using System.Linq;
using CentralConfig.Contract;
using SaaS.WebUI.IdentityServer.Converters;
using Ninject;

namespace SaaS.WebUI.IdentityServer
{
    public class OIDCViewService : IViewServiceEx
    {
        private IClientStore clientStore;
        private IOIDCConfigService ConfigService;
        private IOIDCUrlResolver UrlResolver;
        private string PrivacyAndLegalUrl;
        private string PatentsUrl;
        private string HTMLFolder;
        private string CopyrightString;
        private string ApplicationPath;

        public OIDCViewService(IClientStore clientStore)
        {
            this.clientStore = clientStore;
            this.ConfigService = NinjectUtils.Kernel.Get<IOIDCConfigService>();
            this.UrlResolver = NinjectUtils.Kernel.Get<IOIDCUrlResolver>();

            this.PrivacyAndLegalUrl = ConfigurationManager.AppSettings["OIDCLegalUrl"] ?? "https://www.company.example/company/legal";
            this.PatentsUrl = ConfigurationManager.AppSettings["OIDCPatentsUrl"] ?? "https://www.company.example/company/legal/patents";
            this.HTMLFolder = ConfigurationManager.AppSettings["OIDCHTMLFolder"] ?? "ISM";
            this.CopyrightString = ConfigurationManager.AppSettings["CopyrightString"] ?? "Copyright © 2018 Quamenia. All rights reserved.";
            this.CopyrightString = this.CopyrightString.Replace("\\'", "\"");
            // The trailing slash is removed so templates can append paths: "/app/" becomes "/app",
            // and "/" becomes "".
            this.ApplicationPath = HttpContext.Current.Request.ApplicationPath?.TrimEnd('/') ?? "";
        }

        public virtual async Task<Stream> Login(LoginViewModel model, SignInMessage message)
        {
            var client = await clientStore.FindClientByIdAsync(message.ClientId);
            var appName = client?.ClientName;

            LoginViewModelEx loginModel = new LoginViewModelEx(model);
            // The signin id is read from the current request URL's query string.
            loginModel.SignIn = HttpUtility.ParseQueryString(HttpContext.Current.Request.Url.Query).Get("signin");

            string url = message.ReturnUrl;
            // new Uri requires an absolute return URL and throws on a relative one.
            Uri uri = new Uri(url);
            string msg = HttpUtility.ParseQueryString(uri.Query).Get("message");
            // A "message" query parameter on the return URL becomes the login error and is
            // stripped, so the provider links below carry the return URL without it.
            if (msg != null)
            {
                loginModel.ErrorMessage = msg;
                url = RemoveQueryStringByKey(url, "message");
            }

            string tenantId = ConfigService.GetISMTenantForOpenIDClient(message.ClientId);
            loginModel.ForgotPasswordAllowed = ConfigService.IsForgotPasswordAllowed(tenantId);

            // Only the provider names (the keys) are used. With no providers, the
            // ExternalProviders copied from IdentityServer's model stay in place.
            IEnumerable<string> providers = ConfigService.GetIdentityInitiatedProviderNames(tenantId).Select(kvp => kvp.Key);
            if (providers != null && providers.Any())
            {
                List<LoginPageLink> links = new List<LoginPageLink>();
                foreach (string provider in providers)
                {
                    links.Add(new LoginPageLink { Type = "ISM External", Text = provider, Href = this.UrlResolver.ResolveUrl(string.Format("~/Account/SsoLogin?provider={0}&returnUrl={1}", HttpUtility.UrlEncode(provider), HttpUtility.UrlEncode(url))) });
                }
                loginModel.ExternalProviders = links;
            }

            return await Render(loginModel, "login", appName);
        }

        public Task<Stream> Logout(LogoutViewModel model, SignOutMessage message)
        {
            return Render(model, "logout");
        }

        public Task<Stream> LoggedOut(LoggedOutViewModel model, SignOutMessage message)
        {
            return Render(model, "loggedOut");
        }

        public Task<Stream> Consent(ConsentViewModel model, ValidatedAuthorizeRequest authorizeRequest)
        {
            return Render(model, "consent");
        }

        public Task<Stream> ClientPermissions(ClientPermissionsViewModel model)
        {
            return Render(model, "permissions");
        }

        public virtual Task<Stream> Error(ErrorViewModel model)
        {
            return Render(model, "error");
        }

        public Task<Stream> ForgotPassword(ForgotPasswordViewModel model)
        {
            return Render(model, "forgotpassword");
        }

        public Task<Stream> ResetPassword(ResetPasswordViewModel model)
        {
            return Render(model, "resetpassword");
        }

        protected virtual Task<Stream> Render(CommonViewModel model, string page, string clientName = null)
        {
            // Camel-case names make the JSON match the property names the page templates read.
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            };
            var modelAsString = JsonConvert.SerializeObject(model, Formatting.None, serializerSettings);
            
            // The template is read from disk on every render.
            var html = this.LoadHtml(page);
            html = Replace(html, new
            {
                siteName = model.SiteName,
                siteUrl = HttpUtility.HtmlEncode(modelAsString),
                copyrightString = this.CopyrightString,
                privacyAndLegalUrl = PrivacyAndLegalUrl,
                patentsUrl = PatentsUrl,
                applicationPath = ApplicationPath,
                oidcRootPath = OIDCConfig.OIDC_RootPath
            });
            // The stream is positioned at its start, holding UTF-8 text without a byte order mark,
            // which is StreamWriter's default.
            return Task.FromResult(StringToStream(html));
        }

        private string LoadHtml(string name)
        {
            // For example, HTMLFolder "ISM" and page "login" resolve to
            // identityserver\content\ISM\login.html under the application base directory; a
            // missing file throws from File.ReadAllText.
            return File.ReadAllText(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"identityserver\content\" + HTMLFolder),
                name + ".html"));
        }

        private static string Replace(string value, IDictionary<string, object> values)
        {
            foreach (var key in values.Keys)
            {
                var val = values[key];
                val = val ?? string.Empty;
                if (val != null)
                {
                    // Every occurrence of the literal "{key}" is replaced, and a null value
                    // becomes an empty string.
                    value = value.Replace("{" + key + "}", val.ToString());
                }
            }
            return value;
        }

        private static string Replace(string value, object values)
        {
            return Replace(value, Map(values));
        }

        private static IDictionary<string, object> Map(object values)
        {
            // An existing dictionary is used as is; any other object, such as the anonymous object
            // from Render, is read property by property through TypeDescriptor.
            var dictionary = values as IDictionary<string, object>;
            if (dictionary == null)
            {
                dictionary = new Dictionary<string, object>();
                foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(values))
                {
                    dictionary.Add(descriptor.Name, descriptor.GetValue(values));
                }
            }
            return dictionary;
        }

        private Stream StringToStream(string s)
        {
            MemoryStream ms = new MemoryStream();
            // The writer is flushed but not disposed, because disposing it would close the stream
            // being returned.
            var sw = new StreamWriter(ms);
            sw.Write(s);
            sw.Flush();
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        /// <summary>
        /// Removes query string parameter by given key
        /// </summary>
        /// <param name="url"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string RemoveQueryStringByKey(string url, string key)
        {
            // For example, "path?state=1&message=x" with key "message" becomes "path?state=1", and
            // with no other parameters just "path". Any fragment is dropped, and the remaining
            // query is re-encoded by the collection's ToString.
            var uri = new Uri(url);

            // this gets all the query string key value pairs as a collection
            var newQueryString = HttpUtility.ParseQueryString(uri.Query);

            // this removes the key if exists
            newQueryString.Remove(key);

            // this gets the page path from root without QueryString
            string pagePathWithoutQueryStr = uri.GetLeftPart(UriPartial.Path);

            return newQueryString.Count > 0
                ? String.Format("{0}?{1}", pagePathWithoutQueryStr, newQueryString)
                : pagePathWithoutQueryStr;
        }
    }
}
