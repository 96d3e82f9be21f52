/*
 * Returns localization JavaScript assembled from locale files on disk, based on the session
 * language. For each resource it tries the full locale file first and falls back to the
 * language-only file. If neither exists, that part is left out and no error is raised. The SaaS
 * action serves a module's locale file and, for the self-service module, appends server literals.
 * The Ext action serves the ExtJS library locale followed by the module's ExtJS locale.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web.Mvc;
using DataLayer;
using HEAT.SelfService.Helpers;
using SaaS.WebUI.Context;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using SharedLibrary;

namespace SaaS.WebUI.MVC
{
    public class LocalizationController : Controller
    {
        #region Constants
        /// <summary>
        /// {0} takes the postfix built by BuildLocalePostfix.
        /// </summary>
        private const string ExtJsLibraryLocalization = @"~/lib/ext-6.5.1/build/classic/locale/locale{0}.js";
        /// <summary>
        /// {0} is the module id and {1} is the locale postfix.
        /// </summary>
        private const string ExtJsModuleLocalization = @"~/Modules/{0}/production/locale/locale{1}.js";
        private const string SaaSModuleLocalization = @"~/Modules/{0}/production/locale/module-locale{1}.js";

        #endregion

        [Route("Modules/{moduleId}/Localization/SaaS/script")]
        public JavaScriptResult SaaS(string moduleId)
        {
            var result = new JavaScriptResult();
            var sb = new StringBuilder();

            var httpContext = ContextConverter.Convert(HttpContext.ApplicationInstance.Context);
            // With session language "en-US" and module "Foo", the path is
            // ~/Modules/Foo/production/locale/module-locale-en-US.js. The next line falls back to
            // module-locale-en.js.
            string saasRegularResourcePath = Server.MapPath(string.Format(SaaSModuleLocalization, moduleId, BuildLocalePostfix(new CurrentRequest(httpContext.Request).SessionLanguageId, false)));
            string saasRegularShortResourcePath = Server.MapPath(string.Format(SaaSModuleLocalization, moduleId, BuildLocalePostfix(new CurrentRequest(httpContext.Request).SessionLanguageId.Split('-')[0], false)));

            // At most one of the two files is appended, and the full-locale file wins.
            if (System.IO.File.Exists(saasRegularResourcePath))
            {
                sb.Append(System.IO.File.ReadAllText(saasRegularResourcePath));
            }
            else if (System.IO.File.Exists(saasRegularShortResourcePath))
            {
                sb.Append(System.IO.File.ReadAllText(saasRegularShortResourcePath));
            }
            
            // The module id is compared in lower case, so "SelfService" also matches.
            if (moduleId.ToLower() == "selfservice")
            {
                sb.Append(GetSelfServiceLiterals().ToString());
            }

            result.Script = sb.ToString();
            
            return result;
        }

        [Route("Modules/{moduleId}/Localization/Ext/script")]
        public JavaScriptResult Ext(string moduleId)
        {
            var httpContext = ContextConverter.Convert(HttpContext.ApplicationInstance.Context);
            var result = new JavaScriptResult();
            // If the LoaderMode setting is absent, debug mode applies and the library locale file
            // name gains a "-debug" suffix.
            var loaderMode = ConfigurationManager.AppSettings["LoaderMode"] ?? "debug";
            var sb = new StringBuilder();

            //Read ExtJs Library Localization Resources
            string extResourcePath = Server.MapPath(string.Format(ExtJsLibraryLocalization, BuildLocalePostfix(new CurrentRequest(httpContext.Request).SessionLanguageId.Replace('-','_'), loaderMode == "debug")));
            // The full-locale path above uses an underscore, so "en-US" in debug mode looks for
            // locale-en_US-debug.js. This fallback drops the region and gives locale-en-debug.js.
            string extShortResourcePath = Server.MapPath(string.Format(ExtJsLibraryLocalization, BuildLocalePostfix(new CurrentRequest(httpContext.Request).SessionLanguageId.Split('-')[0], loaderMode == "debug")));

            if (System.IO.File.Exists(extResourcePath))
            {
                sb.Append(System.IO.File.ReadAllText(extResourcePath));
            }
            else if (System.IO.File.Exists(extShortResourcePath))
            {
                sb.Append(System.IO.File.ReadAllText(extShortResourcePath));
            }
            
            //Read ExtJs Module Localization Resources
            string extModuleResourcePath = Server.MapPath(string.Format(ExtJsModuleLocalization, moduleId, BuildLocalePostfix(new CurrentRequest(httpContext.Request).SessionLanguageId.Replace('-', '_'), false)));
            // Module ExtJS locale files never get the debug suffix, whatever LoaderMode is.
            string extModuleShortResourcePath = Server.MapPath(string.Format(ExtJsModuleLocalization, moduleId, BuildLocalePostfix(new CurrentRequest(httpContext.Request).SessionLanguageId.Split('-')[0], false)));

            // The module part has its own fallback and is appended after the library part, whether
            // or not a library file was found.
            if (System.IO.File.Exists(extModuleResourcePath))
            {
                sb.Append(System.IO.File.ReadAllText(extModuleResourcePath));
            }
            else if (System.IO.File.Exists(extModuleShortResourcePath))
            {
                sb.Append(System.IO.File.ReadAllText(extModuleShortResourcePath));
            }

            result.Script = sb.ToString();

            return result;
        }

        #region Private methods

        /// <summary>
        /// For example, ("de", true) gives "-de-debug" and ("de", false) gives "-de".
        /// </summary>
        string BuildLocalePostfix(string locale, bool debug)
        {
            return "-" + locale + (debug ? "-debug" : "");
        }


        private StringBuilder GetSelfServiceLiterals()
        {
            var literals = new StringBuilder("");

            var dictLiterals = LiteralHelper.GetLiterals(new SessionContext(ContextConverter.Convert(HttpContext.ApplicationInstance.Context)), new List<string>(), netLayer: true);
            // If there are no literals, an empty builder is returned, so the script holds only the
            // module file's content.
            if (dictLiterals != null && dictLiterals.Count > 0)
            {
                JavaScriptSerializer sjson = new JavaScriptSerializer();
                // The global object is created only if it is missing, so literals from several
                // scripts are merged into it instead of replacing it.
                literals.Append("window._$LocalizedStrings = window._$LocalizedStrings ? window._$LocalizedStrings : {};");
                literals.Append("Object.assign(window._$LocalizedStrings, {0});");
                // Replace substitutes the token without parsing the "{}" in the first statement,
                // which string.Format would reject.
                literals.Replace("{0}", sjson.Serialize(dictLiterals));
            }
            
            return literals;
        }

        #endregion
    }
}
