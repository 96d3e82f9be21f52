/*
 * Turns a layout template id into compiled, translated JSON text. The template file comes from the
 * application folder, the default skin or the tenant skin. A per-language copy of the JSON is kept
 * in a configured cache folder. GetJSON validates the id parts and picks the template path and
 * cache file name together, so each skin and tenant gets its own cache entry. It then either reads
 * the cached JSON, or compiles and translates the template and writes the result back under a
 * shared lock.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;

using HEAT.WebUI.Cache;

using ScriptBuilder;

using ScriptBuilder.Attribute;
using ScriptBuilder.Cache;
using ScriptBuilder.Parser;
using ScriptBuilder.Stream;

using SaaS.WebUI.Context;

namespace SaaS.WebUI.layout
{
    /// <summary>
    /// Layout Controller
    /// </summary>
    public class LayoutController
    {
        #region public section
        #region methods

        /// <summary>
        /// Generates JSON.
        /// </summary>
        /// <param name="id">Id of the template to generate JSON from</param>
        /// <param name="languageId">LanguageId for translation</param>
        /// <returns>JSON string to use in place of template</returns>
        public static string GetJSON(string id, string languageId)
        {
            // An id such as "Foo.Bar" splits at the first dot into appId "Foo" and id "Bar". A dot
            // at position 0 is not treated as a separator, so ".Bar" stays whole with an empty
            // appId.
            string appId = "";
            var dotIndex = id.IndexOf('.');
            if (dotIndex > 0)
            {
                appId = id.Substring(0, dotIndex);
                // A trailing dot, as in "Foo.", leaves nothing after the separator and is
                // rejected.
                if (id.Length <= dotIndex + 1)
                    throw new ArgumentException(S._S("Invalid  Template Id"), id);
                id = id.Substring(dotIndex + 1);
            }
            // Each part is spliced into file paths below, so it must hold no invalid file-name
            // characters; a null value passes this check.
            if (!IsFileNamePart(id) || !IsFileNamePart(appId))
                throw new ArgumentException(S._S("Invalid  Template Id"), id);
            if (!IsFileNamePart(languageId))
                throw new ArgumentException(S._S("Invalid Language Id"), "languageId");
            var tpl = new TPL(SaaS.WebUI.Global.Localization.Environment);
            var tc = (TplConfiguration)ConfigurationManager.GetSection("Tpl");
            var cache = Global.CacheController[tc.CacheFolder];
            string templatePath = HostingEnvironment.MapPath($"~/layout/definitions/{id}.tpl");
            var tenantId = new CurrentRequest(ContextConverter.Convert(HttpContext.Current).Request).ApplicationId ?? "default";
            string jsonFileName = string.Format("{0}.{1}.json", id, languageId);

            // For an app-scoped id the template lives under the app's own folder, and the cache
            // name gains the app prefix, e.g. "Foo.Bar.en.json" instead of "Bar.en.json".
            if (!string.IsNullOrEmpty(appId))
            {
                templatePath = HostingEnvironment.MapPath($"~/{appId}/layout/definitions/{id}.tpl");
                jsonFileName = string.Format("{0}.{1}.{2}.json", appId, id, languageId);
            }

            string skinTemplatePath = AppLoaderConfig.SkinFilePath($"layout\\{id}.tpl");
            string skinTenantTemplatePath = AppLoaderConfig.TenantSkinFilePath(tenantId, $"\\layout\\{id}.tpl");
            if (!string.IsNullOrEmpty(appId))
            {
                skinTemplatePath = AppLoaderConfig.SkinFilePath($"layout\\{appId}.{id}.tpl");
                skinTenantTemplatePath = AppLoaderConfig.TenantSkinFilePath(tenantId, $"layout\\{appId}.{id}.tpl");
            }
            // The tenant skin is checked last, so it wins over the default skin, which wins over
            // the plain path. Each hit prefixes the cache name, so with both skins present
            // "Bar.en.json" becomes "t1.<DefaultSkinID>.Bar.en.json".
            if (File.Exists(skinTemplatePath))
            {
                templatePath = skinTemplatePath;
                jsonFileName = AppLoaderConfig.DefaultSkinID + "." + jsonFileName;
            }
            if (File.Exists(skinTenantTemplatePath))
            {
                templatePath = skinTenantTemplatePath;
                jsonFileName = tenantId + "." + jsonFileName;
            }
            var json = "{}";
            var jsonFile = new FileInfo(cache.CacheFilePath(jsonFileName));
            var templateFile = new FileInfo(templatePath);
            bool wasCleared = false;
            if (!templateFile.Exists)
            {
                throw new FileNotFoundException(S._S("Template \"{0}\" is not found", id), templatePath);
            }
            // The cache is used only when caching is on and the JSON file is strictly newer than
            // the template, so editing the template invalidates it.
            if (tc.Cache && jsonFile.Exists &&
                (templateFile.LastWriteTime < jsonFile.LastWriteTime))
            {
                try
                {
                    using (StreamReader sr = jsonFile.OpenText())
                    {
                        json = sr.ReadToEnd();
                        sr.Close();
                    }
                }
                catch
                {
                    // If the cached file cannot be read, the template is compiled and translated
                    // again; that result is returned but not written back.
                    json = tpl.TranslateSingleTpl(languageId, tpl.CompileTpl(templatePath, appId, tc.Minifier), Global.Localization.DefaultTranslationTable);
                }
            }
            else if (templateFile.Exists && !wasCleared)
            {
                json = tpl.CompileTpl(templatePath, appId, tc.Minifier);
                json = tpl.TranslateSingleTpl(languageId, json, Global.Localization.DefaultTranslationTable);
                if (!tc.Cache)
                    return json;
                // The static lock stops requests in this process from writing cache files at the
                // same time. A failed write is ignored, and the freshly built JSON is still
                // returned.
                lock (Lock)
                {
                    try
                    {
                        using (StreamWriter sw = jsonFile.CreateText())
                        {
                            sw.Write(json);
                            sw.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return json;
        }
        #endregion
        #endregion

        #region private section
        #region fields
        /// <summary>
        /// Guards only the cache-file write; reads take no lock.
        /// </summary>
        private static readonly Object Lock = new Object();
        #endregion

        /// <summary>
        /// True for null, for an empty string, or for a string with none of the characters
        /// Path.GetInvalidFileNameChars reports.
        /// </summary>
        private static bool IsFileNamePart(string value)
        {
            return value == null || value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
        #endregion
    }
}
