/*
 * Builds a page profile's JavaScript bundles into the script cache folder. BuildScripts loads the
 * profile through ScriptConfiguration, joins and optionally minifies each file list through
 * Bundle, and saves every bundle, then the profile map, under names from ScriptNameUtil. Read
 * failures don't stop a build: they are collected in Errors, which BuildErrorFile writes as a
 * commented script. Both methods name their files with Version, so it has to be set before
 * building and kept the same for the error file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web.Hosting;
using HEAT.WebUI;
using HEAT.WebUI.Cache;
using Microsoft.AspNetCore.Http;

namespace ScriptBuilder
{
    // Bundles the scripts of a page profile into the script cache folder and writes the profile map
    // (one bundle name a line; {0} = language pack, {1} = browser suffix) that PageProfile reads.
    public class PageProfileScriptBuilder
    {
        private readonly string profileId;
        private readonly string profilePath;
        private readonly BaseEnvironment environment;
        private readonly HttpContext httpContext;

        public PageProfileScriptBuilder(string profileId, string profilePath, BaseEnvironment environment, HttpContext httpContext)
        {
            this.profileId = profileId;
            this.profilePath = profilePath;
            this.environment = environment;
            this.httpContext = httpContext;
        }

        /// <summary>
        /// Messages accumulate across calls; nothing here clears the list, so a second build adds
        /// to the first build's errors.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        public string Version { get; set; } = ScriptNameUtil.DefaultResourceVersion;

        public void BuildScripts(string minifier)
        {
            var folder = GetCacheFolder();
            ScriptConfiguration config;
            try
            {
                config = ScriptConfiguration.LoadFromFile(profileId, profilePath, environment);
            }
            catch (Exception ex)
            {
                Errors.Add(ex.Message);
                // A failed load still writes an empty map for this version, listing no bundle.
                folder.SaveFile(ScriptNameUtil.GetProfileMapName(profileId, Version), string.Empty);
                return;
            }

            var map = new List<string>();
            // Each library becomes its own bundle and its own map line, in the dictionary's
            // enumeration order.
            foreach (var library in config.LibraryFiles)
            {
                var name = ScriptNameUtil.GetLibraryBundleName(profileId, library.Key, Version);
                folder.SaveFile(name, Bundle(library.Value, ReadPhysicalFile, minifier));
                map.Add(name);
            }

            // Both local bundles are written even when their lists are empty.
            folder.SaveFile(ScriptNameUtil.GetLocalBundleName(profileId, Version, false), Bundle(config.LocalFiles, ReadPhysicalFile, minifier));
            folder.SaveFile(ScriptNameUtil.GetLocalBundleName(profileId, Version, true), Bundle(config.IE8LocalFiles, ReadPhysicalFile, minifier));
            // The map gets a pattern rather than either name: for profile "Main" and version "1"
            // it holds "Main.local.v1{1}.js", where the page puts "-ie8" or nothing.
            map.Add(ScriptNameUtil.GetLocalBundlePattern(profileId, Version));

            // The virtual bundle and its map line exist only when the profile lists virtual files.
            if (config.VirtualFiles.Count > 0)
            {
                var name = ScriptNameUtil.GetVirtualBundleName(profileId, Version);
                folder.SaveFile(name, Bundle(config.VirtualFiles, ReadVirtualFile, minifier));
                map.Add(name);
            }

            folder.SaveFile(ScriptNameUtil.GetProfileMapName(profileId, Version), string.Join(Environment.NewLine, map));
        }

        public string BuildErrorFile()
        {
            var name = ScriptNameUtil.GetErrorFileName(profileId, Version);
            var sb = new StringBuilder();
            foreach (var error in Errors)
                sb.Append("// ").AppendLine(error.Replace('\r', ' ').Replace('\n', ' '));
            GetCacheFolder().SaveFile(name, sb.ToString());
            return name;
        }

        private static CacheFolder GetCacheFolder()
        {
            // Without a VirtualScriptProvider section the folder name falls back to "Scripts", the
            // section's own default.
            var settings = (VirtualScriptConfiguration)ConfigurationManager.GetSection("VirtualScriptProvider");
            return SaaS.WebUI.Global.CacheController[settings != null ? settings.CacheFolder : "Scripts"];
        }

        /// <summary>
        /// Joins the readable files in order; a file whose read throws or returns null is skipped
        /// and noted in Errors, so one bad file leaves the rest of the bundle intact.
        /// </summary>
        private string Bundle(IEnumerable<string> files, Func<string, string> read, string minifier)
        {
            var sb = new StringBuilder();
            foreach (var file in files)
            {
                string content;
                try
                {
                    content = read(file);
                }
                catch (Exception ex)
                {
                    Errors.Add(string.Format("{0}: {1}", file, ex.Message));
                    continue;
                }
                if (content == null)
                {
                    Errors.Add(string.Format("Script file is not found: {0}", file));
                    continue;
                }
                sb.AppendLine(Minify(content, minifier));
                // A separate semicolon line after every file keeps a file that ends without one
                // from running into the next file's first statement.
                sb.AppendLine(";");
            }
            return sb.ToString();
        }

        private static string ReadPhysicalFile(string path)
        {
            // Null for a missing file lets Bundle report it as not found instead of failing.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private static string ReadVirtualFile(string virtualPath)
        {
            var provider = HostingEnvironment.VirtualPathProvider;
            // Virtual paths are read through the hosting VirtualPathProvider; no provider or no
            // such file gives null.
            if (provider == null || !provider.FileExists(virtualPath))
                return null;
            using (var stream = provider.GetFile(virtualPath).Open())
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        // Without a minifier the file is kept as is; otherwise blank lines and trailing blanks are dropped.
        private static string Minify(string content, string minifier)
        {
            // The name "none" counts as no minifier in any letter case.
            if (string.IsNullOrEmpty(minifier) || string.Equals(minifier, "none", StringComparison.OrdinalIgnoreCase))
                return content;
            var sb = new StringBuilder(content.Length);
            // Splitting on LF and trimming each line's end also drops CR, so "a \r\n\r\nb" becomes
            // "a\nb\n".
            foreach (var line in content.Split('\n'))
            {
                var trimmed = line.TrimEnd();
                if (trimmed.Length > 0)
                    sb.Append(trimmed).Append('\n');
            }
            return sb.ToString();
        }
    }
}
