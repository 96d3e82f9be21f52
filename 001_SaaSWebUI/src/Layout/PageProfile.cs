/*
 * Reads one page-profile XML element into lists of stylesheets, scripts and variables, plus a
 * favicon and onload and before-load script text, then renders them as HTML head fragments for a
 * given page path. The constructor reads the resource version from configuration and then calls
 * deserialize, which fills the lists through its deserialize helpers. The Get methods only read
 * that state, so a profile is filled once and then rendered many times. Stylesheet, script and
 * favicon URLs pass through ToPageRelativeUrl, and stylesheets, plus scripts when requested, carry
 * a version query so browsers fetch them again after a change. GetScripts either renders from a
 * cached script map file, building it when missing, or lists the script profile's files one by
 * one.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Hosting;
using SaaS.WebUI.Context;
using ScriptBuilder;

namespace SaaS.WebUI.layout
{
    public class PageProfile
    {
        public string Id;
        public string Title;
        /// <summary>
        /// Holds script text, not a path: either the element's inline text or the contents of the
        /// file it points to; it stays null when a referenced file does not exist.
        /// </summary>
        public string onLoadScript;
        /// <summary>
        /// Starts empty rather than null, so it remains "" when the profile has no BeforeLoadScript
        /// element or its LoadFrom file is missing.
        /// </summary>
        public string beforeLoadScript = "";
        /// <summary>
        /// GetVariables emits it as the RootLayout variable only when a RootLayout element was
        /// read.
        /// </summary>
        string rootLayout;
        string FavIcon;

        /// <summary>
        /// Used as the RV query value on stylesheet links and on timestamped script links whose
        /// file is not found; the constructor replaces this default with the configured value.
        /// </summary>
        private readonly string ResourceVersion = "1";

        /// <summary>
        /// One Var entry: Value is written verbatim as JavaScript, except that when IsUrl is set it
        /// holds the bare URL with its outer quotes removed.
        /// </summary>
        private class Variable
        {
            public string Name;
            public string Value;
            public bool IsUrl;
        }

        /// <summary>
        /// One stylesheet link; Id is null when the Link element has no id attribute.
        /// </summary>
        private class CSSData
        {
            public string Id;
            public string Url;
            public CSSData()
            {
            }
            public CSSData(string id, string url)
            {
                Id = id;
                Url = url;
            }
        }

        List<CSSData> Css;
        /// <summary>
        /// App-relative path taken from the From attribute of ScriptProfile; when it is null or
        /// empty, GetScripts renders only the profile's own scripts and the page scripts.
        /// </summary>
        string scriptProfile;
        /// <summary>
        /// src values of the Script elements, rendered in file order after any map or
        /// script-profile files.
        /// </summary>
        List<string> Scripts;
        List<Variable> Variables;
        static ThemeList ThemeList;

        public PageProfile(XElement data)
        {
            Css = new List<CSSData>();
            Scripts = new List<string>();
            Variables = new List<Variable>();

            // A missing ResourceVersion setting falls back to "1", so rendered version queries
            // never lack a value.
            ResourceVersion = ConfigurationManager.AppSettings["ResourceVersion"] ?? "1";

            // The VirtualCssProvider section must exist, because Themes is read from it without a
            // null check; the field is static, so each new profile overwrites the value for all
            // instances.
            ThemeList = ((VirtualCssConfiguration)ConfigurationManager.GetSection("VirtualCssProvider")).Themes;

            // Runs last because the deserialize helpers add to the lists created above.
            deserialize(data);
        }

        /// <summary>
        /// The Id and Title attributes are required, since reading Value on a missing attribute
        /// throws NullReferenceException. Calling this again on the same instance appends to the
        /// existing Css, Scripts and Variables lists instead of replacing them.
        /// </summary>
        public void deserialize(XElement data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            Id = data.Attribute("Id").Value;
            Title = data.Attribute("Title").Value;

            // When a ScriptProfile element is present, its From attribute is required; the same
            // element's Script children are read separately by deserializeScript.
            if (data.Element("ScriptProfile") != null)
            {
                scriptProfile = data.Element("ScriptProfile").Attribute("From").Value;
            }

            if (data.Element("RootLayout") != null)
            {
                rootLayout = data.Element("RootLayout").Attribute("Id").Value;
            }

            // Each helper returns without changes when its element is absent, so all of these
            // sections are optional.
            deserializeCss(data.Element("Css"));
            deserializeScript(data.Element("ScriptProfile"));
            deserializeFavicon(data);
            deserializeVariables(data.Element("Variables"));

            // Precedence: a LoadFrom file beats the element's inline text, and with no
            // OnLoadScript element the file named by DefaultStartScript, or the built-in loader
            // path, is read instead.
            if (data.Element("OnLoadScript") != null)
            {
                if (data.Element("OnLoadScript").Attribute("LoadFrom") != null)
                {
                    var loadFrom = data.Element("OnLoadScript").Attribute("LoadFrom").Value;
                    // MapPath turns an app-relative path such as ~/scripts/x.js into a physical
                    // path; a missing file leaves onLoadScript null without raising an error.
                    var loadFromPhysical = HostingEnvironment.MapPath(loadFrom);
                    if (File.Exists(loadFromPhysical))
                    {
                        onLoadScript = File.ReadAllText(loadFromPhysical);
                    }
                }
                else
                {
                    onLoadScript = data.Element("OnLoadScript").Value;
                }
            }
            else
            {
                var defaultOnLoadScript = ConfigurationManager.AppSettings["DefaultStartScript"]
                    ?? "~/scripts/SaaS.WebUI/Loader/Default.js";
                var defaultOnLoadScriptPhysical = HostingEnvironment.MapPath(defaultOnLoadScript);
                if (File.Exists(defaultOnLoadScriptPhysical))
                {
                    onLoadScript = File.ReadAllText(defaultOnLoadScriptPhysical);
                }
            }

            // Same LoadFrom-or-inline rule as OnLoadScript, but with no default file when the
            // element is absent.
            if (data.Element("BeforeLoadScript") != null)
            {
                if (data.Element("BeforeLoadScript").Attribute("LoadFrom") != null)
                {
                    var loadFrom = data.Element("BeforeLoadScript").Attribute("LoadFrom").Value;
                    var loadFromPhysical = HostingEnvironment.MapPath(loadFrom);
                    if (File.Exists(loadFromPhysical))
                    {
                        beforeLoadScript = File.ReadAllText(loadFromPhysical);
                    }
                }
                else
                {
                    beforeLoadScript = data.Element("BeforeLoadScript").Value;
                }
            }
        }

        private void deserializeCss(XContainer data)
        {
            if (data == null)
            {
                return;
            }

            // Only href is required on each Link; the Link elements' order becomes the order of
            // the rendered tags.
            foreach (var link in data.Elements("Link"))
            {
                string cssId = null;
                if (link.Attribute("id") != null && link.Attribute("id").Value != null)
                {
                    cssId = link.Attribute("id").Value;
                }
                Css.Add(new CSSData(cssId, link.Attribute("href").Value));
            }
        }

        private void deserializeScript(XContainer data)
        {
            if (data == null)
            {
                return;
            }

            // Each Script must have a src attribute; duplicates are kept and rendered twice.
            foreach (var script in data.Elements("Script"))
            {
                Scripts.Add(script.Attribute("src").Value);
            }
        }

        /// <summary>
        /// FavIcon is read as an attribute of the profile element itself, not as a child element.
        /// </summary>
        private void deserializeFavicon(XElement data)
        {
            if (data == null || data.Attribute("FavIcon") == null)
            {
                return;
            }

            FavIcon = data.Attribute("FavIcon").Value;
        }

        private void deserializeVariables(XElement data)
        {
            if (data == null)
            {
                return;
            }

            var rawVars = data.Elements("Var");

            foreach (var rawVar in rawVars)
            {
                var varValue = rawVar.Value;

                // A Var whose appSettings key is missing is skipped entirely rather than emitted
                // with its inline text; a found value is wrapped in single quotes to form a
                // JavaScript string, e.g. abc becomes 'abc'.
                if (rawVar.Attribute("FromConfigValue") != null)
                {
                    var configValue = ConfigurationManager.AppSettings[rawVar.Attribute("FromConfigValue").Value];
                    if (configValue == null)
                    {
                        continue;
                    }
                    varValue = string.Format("'{0}'", configValue);
                }

                if (rawVar.Attribute("FromAssembly") != null)
                {
                    if (rawVar.Attribute("FromAssembly").Value.ToLower() == "assemblyversion")
                    {
                        varValue = string.Format("'{0}'", GetType().Assembly.GetName().Version.ToString());
                    }
                }

                var isUrl = false;
                if(rawVar.Attribute("IsUrl") != null)
                {
                    // bool.Parse accepts only true or false, in any letter case, and throws
                    // FormatException on anything else.
                    isUrl = bool.Parse(rawVar.Attribute("IsUrl").Value);
                    // Strips one pair of matching outer quotes so GetVariables can rewrite the URL
                    // and quote it again: 'img/a.png' becomes img/a.png, while a one-character
                    // value or one with mismatched quotes is kept as it is.
                    if (isUrl && varValue.Length > 1)
                    {
                        //remove single or double quote
                        var hasSingleQuote = varValue[0] == '\'' && varValue[varValue.Length - 1] == '\'';
                        var hasDoubleQuote = varValue[0] == '\"' && varValue[varValue.Length - 1] == '\"';

                        if(hasSingleQuote || hasDoubleQuote)
                        {
                            varValue = varValue.Substring(1, varValue.Length - 2);
                        }
                    }
                }

                // The Name attribute is required, and its text is used as the JavaScript variable
                // name without any check.
                Variables.Add(new Variable { Name = rawVar.Attribute("Name").Value, Value = varValue, IsUrl = isUrl });
            }
        }

        /// <summary>
        /// Rooted URLs are returned unchanged, and a leading ~/ or ~\ is dropped; everything else
        /// is joined to pagePath with no separator added. With pagePath ../: /css/a.css stays
        /// /css/a.css, ~/css/a.css and css/a.css both give ../css/a.css, ~x gives ../~x, and an
        /// empty url returns ../.
        /// </summary>
        public static string ToPageRelativeUrl(string pagePath, string url)
        {
            if (url.Length > 0 && url[0] == '/')
            {
                return url;
            }

            if (url.Length > 1 && url[0] == '~')
            {
                if (url[1] == '/' || url[1] == '\\')
                {
                    url = url.Substring(2);
                }
            }
            return pagePath + url;
        }

        /// <summary>
        /// Renders one link tag per stylesheet in profile order, e.g. ~/css/a.css at pagePath ../
        /// with version 7 gives href='../css/a.css?RV=7'.
        /// </summary>
        public string GetCSS(string pagePath, string pageprofileId)
        {
            var sb = new System.Text.StringBuilder();

            foreach (var css in Css)
            {
                sb.AppendFormat("<link rel='stylesheet' type='text/css' href='{0}?RV={1}'/>\n", ToPageRelativeUrl(pagePath, css.Url), ResourceVersion);
            }
            return sb.ToString();
        }

        /// <summary>
        /// With timestamp false the src is written with no query. With timestamp true, the file's
        /// last UTC write time is appended as a 14-digit ?t= value, so each edit changes the URL;
        /// when the file is not found, ?RV= with ResourceVersion is used instead.
        /// </summary>
        private void AddScript(System.Text.StringBuilder sb, string pagePath, string src, bool timestamp)
        {
            string path = ToPageRelativeUrl(pagePath, src);
            // Backslashes become slashes so the physical-path fragments passed in by GetScripts
            // form valid URLs.
            path = path.Replace("\\", "/");

            sb.Append("<script src='");
            sb.Append(path);

            if (timestamp)
            {
                // The file is looked up as ~/ plus the raw src, not as the page-relative path
                // built above.
                string fullname = HostingEnvironment.MapPath("~/" + src);
                if (File.Exists(fullname))
                {
                    DateTime dateTime = File.GetLastWriteTimeUtc(fullname);
                    string version = dateTime.ToString("yyyyMMddHHmmss");
                    sb.Append("?t=");
                    sb.Append(version);
                }
                else
                {
                    sb.Append("?RV=");
                    sb.Append(ResourceVersion);
                }
            }

            sb.Append("'></script>\r\n");
        }

        /// <summary>
        /// True only when a current request exists and carries the developer cookie; in such
        /// sessions GetScripts skips the map-file path.
        /// </summary>
        private bool IsBRADALINDeveloperSession()
        {
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
            {
                return false;
            }
            var httpContext = ContextConverter.Convert(HttpContext.Current);
            return DataLayer.CookieController.GetCookie(httpContext.Request.Cookies,
                "BRADALIN_Developer") != null;
        }

        /// <summary>
        /// Compares the browser family to IE and the major version to 8, so it needs a current HTTP
        /// request.
        /// </summary>
        private bool IsIE8()
        {
            var browser = HttpContext.Current.Request.Browser;
            return browser.Browser == "IE" && browser.MajorVersion == 8;
        }

        /// <summary>
        /// The lock is static, so map builds run one at a time across all profiles in the process,
        /// not per profile.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Picks one of three ways to list script tags and then appends PageScripts. The map path
        /// is taken only outside developer sessions, with the VirtualScriptProvider section enabled
        /// and a script profile set; otherwise a script profile is expanded file by file, and with
        /// no script profile only Scripts are rendered.
        /// </summary>
        public string GetScripts(string pagePath, List<string> PageScripts, DataLayer.ISessionContext context)
        {
            var httpContext = ContextConverter.Convert(HttpContext.Current);
            var sb = new System.Text.StringBuilder();
            var e = new HEAT.WebUI.BaseEnvironment();

            var settings = (VirtualScriptConfiguration)ConfigurationManager.GetSection("VirtualScriptProvider");
            // True only when DisableTimeStamp is exactly the lowercase text true; the value is
            // passed to AddScript as its timestamp flag.
            bool MinBoolValue = (ConfigurationManager.AppSettings["DisableTimeStamp"] ?? "false") == "true";

            string localeFileName = null;

            if (!IsBRADALINDeveloperSession() && settings != null && settings.Enable && !string.IsNullOrEmpty(scriptProfile))
            {
                if (settings == null)
                {
                    return "";
                }

                string contentFileFullPath = Path.Combine(Global.CacheController["Scripts"].FolderPath,
                        ScriptNameUtil.GetProfileMapName(Id, ResourceVersion));

                // The unlocked test keeps the common case free of locking, and the second test
                // inside the lock stops two requests that both missed the file from building it
                // twice.
                if (!File.Exists(contentFileFullPath))             //clustered
                {
                    lock (_lock)
                    {
                        if (!File.Exists(contentFileFullPath))     //local
                        {
                            PageProfileScriptBuilder psb = new PageProfileScriptBuilder(Id,
                                HostingEnvironment.MapPath(scriptProfile), e, httpContext);

                            psb.BuildScripts(settings.Minifier);
                            if (psb.Errors.Count > 0)
                            {
                                // localeFileName is set only when this call built the map and the
                                // build reported errors; later requests that find the map never
                                // see those errors.
                                localeFileName = psb.BuildErrorFile();
                            }
                        }
                    }
                }

                // A non-empty culture stored in the request items overrides the session's language
                // id.
                string currentLangPackCulture = context.LanguageId();
                if (HttpContext.Current.Items.Contains(ContextConst.SessionLanguagePackCulture))
                {
                    var tmpLanguagePackCulture = HttpContext.Current.Items[ContextConst.SessionLanguagePackCulture].ToString();
                    if (!string.IsNullOrEmpty(tmpLanguagePackCulture))
                    {
                        currentLangPackCulture = tmpLanguagePackCulture;
                    }
                }

                // Each map line is a format pattern: {0} receives the language pack and {1}
                // receives -ie8 for IE 8, or nothing otherwise. For example, the line
                // app-{0}{1}.js with pack en becomes app-en-ie8.js under IE 8; these tags carry no
                // version query.
                var files = File.ReadAllLines(contentFileFullPath);

                sb.Append("\n");
                foreach (var file in files)
                {
                    AddScript(sb, pagePath, string.Format(Path.Combine(settings.PathPrefix, file), context.LanguagePack(), IsIE8() ? "-ie8" : string.Empty), false);
                }

                // A locale script is added only when the chosen culture differs from the default
                // language.
                if (Global.Localization.DefaultLanguage != currentLangPackCulture)
                {
                    //localization scripts added here - use language code and country code
                    var languageCodes = currentLangPackCulture.Split('-'); // e.g. en-US
                    var cultureLocalFile = string.Format("~/localization/scripts/locale/ext-lang-{0}.js",
                        languageCodes.Length > 1 ? languageCodes[0] + "_" + languageCodes[1] : languageCodes[0]); // e.g. ext-lang-en_US.js

                    //check if this simple lang code + country code combination exists
                    // e.g. for "fr-BE" and then use that i.e. ext-lang-fr_BE.js
                    // otherwise use first language code i.e. ext-fr.js
                    if (!File.Exists(HostingEnvironment.MapPath(cultureLocalFile)))
                    {
                        cultureLocalFile = string.Format("~/localization/scripts/locale/ext-lang-{0}.js", languageCodes[0]);
                    }

                    AddScript(sb, pagePath, cultureLocalFile, false);
                }

                foreach (var script in Scripts)
                {
                    AddScript(sb, pagePath, script, false);
                }

                // The error file's tag is wrapped in an HTML comment, so browsers do not load it,
                // yet it remains in the page source.
                if (!string.IsNullOrEmpty(localeFileName))
                {
                    sb.AppendLine("<!--");
                    AddScript(sb, pagePath, string.Format(Path.Combine(settings.PathPrefix, localeFileName), context.LanguagePack()), false);
                    sb.AppendLine("-->");
                }
            }
            else if (!string.IsNullOrEmpty(scriptProfile))
            {
                // Files listed by the configuration are physical paths. Removing the physical app
                // root makes them app-relative, e.g. C:\site\scripts\a.js with root C:\site\
                // becomes scripts\a.js, which AddScript writes as scripts/a.js. Order: library
                // files, then local files (or the IE 8 list), then virtual files as given, then
                // the profile's scripts.
                var config = ScriptConfiguration.LoadFromFile(Id,
                    HostingEnvironment.MapPath(scriptProfile), e);

                var basePath = HostingEnvironment.MapPath("~/");

                foreach (var library in config.LibraryFiles)
                {
                    foreach (var file in library.Value)
                    {
                        AddScript(sb, pagePath, file.Replace(basePath, ""), MinBoolValue);
                    }
                }

                if (!IsIE8())
                {
                    foreach (var file in config.LocalFiles)
                    {
                        AddScript(sb, pagePath, file.Replace(basePath, ""), MinBoolValue);
                    }
                }
                else
                {
                    foreach (var file in config.IE8LocalFiles)
                    {
                        AddScript(sb, pagePath, file.Replace(basePath, ""), MinBoolValue);
                    }
                }

                foreach (var file in config.VirtualFiles)
                {
                    AddScript(sb, pagePath, file, MinBoolValue);
                }

                foreach (var script in Scripts)
                {
                    AddScript(sb, pagePath, script, MinBoolValue);
                }
            }
            else
            {
                // a profile without a script profile has only its own scripts
                foreach (var script in Scripts)
                {
                    AddScript(sb, pagePath, script, MinBoolValue);
                }
            }

            // the preload scripts defined on action defnition should be after system scripts
            // but before scripts defined on Action Actions
            if (PageScripts != null)
            {
                foreach (var script in PageScripts)
                {
                    AddScript(sb, pagePath, script, MinBoolValue);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns two link tags, shortcut icon and icon, with the same page-relative href, or an
        /// empty string when no FavIcon attribute was read.
        /// </summary>
        public string GetFavIcon(string pagePath)
        {
            string fav = "";
            if (!string.IsNullOrEmpty(FavIcon))
            {
                fav = "<link rel='shortcut icon' href='{0}' type='image/x-icon' />\n" + "<link rel='icon' href='{0}' type='image/x-icon' />\n";
                fav = string.Format(fav, ToPageRelativeUrl(pagePath, FavIcon));
            }
            return fav;
        }

        /// <summary>
        /// RootLayout comes first if set, then each Var in file order. Non-URL values are written
        /// verbatim, so inline Var text must already be a JavaScript expression: a Var named max
        /// with text 10 gives var max=10;. URL values are made page-relative and quoted again, e.g.
        /// img/a.png at pagePath ../ gives var logo='../img/a.png';.
        /// </summary>
        public string GetVariables(string pagePath)
        {
            var sb = new System.Text.StringBuilder();

            if (rootLayout != null)
            {
                sb.AppendFormat("var RootLayout='{0}';\n", rootLayout);
            }

            foreach (var variable in Variables)
            {
                var value = variable.Value;
                if (variable.IsUrl)
                {
                    value = "'" + ToPageRelativeUrl(pagePath, value) + "'";
                }
                sb.AppendFormat("var {0}={1};\n", variable.Name, value);
            }

            return sb.ToString();
        }
    }
}
