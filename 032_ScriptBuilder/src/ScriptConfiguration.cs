/*
 * Reads one profile of a script profile XML file into lists of physical script paths (per library,
 * local and IE8) and a list of virtual paths. LoadFromFile walks the profile's child elements in
 * document order; Expand substitutes $(Variable) references and ToPhysicalPath resolves the
 * result. TPL reuses Expand for its templates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using System.Xml.Linq;
using HEAT.WebUI;

namespace ScriptBuilder
{
    // Script profile file:
    // <ScriptProfiles>
    //   <Profile Id="...">
    //     <Library Name="..."><Script Path="~/..." /></Library>
    //     <Script Path="~/..." IE8Path="~/..." />
    //     <Virtual Path="~/..." />
    //   </Profile>
    // </ScriptProfiles>
    // A file without <Profile> elements is one profile. Paths may use $(Variable) from the environment.
    public class ScriptConfiguration
    {
        /// <summary>
        /// Group 1 holds the variable name, made of word characters only.
        /// </summary>
        private static readonly Regex VariablePattern = new Regex(@"\$\((\w+)\)", RegexOptions.Compiled);

        public string ProfileId { get; private set; }

        /// <summary>
        /// Library names compare without case, so Name="core" and Name="Core" fill one list.
        /// </summary>
        public Dictionary<string, List<string>> LibraryFiles { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public List<string> LocalFiles { get; } = new List<string>();

        public List<string> IE8LocalFiles { get; } = new List<string>();

        public List<string> VirtualFiles { get; } = new List<string>();

        public static ScriptConfiguration LoadFromFile(string profileId, string path, BaseEnvironment environment)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new FileNotFoundException("Script profile file is not found", path);

            var document = XDocument.Load(path);
            var profiles = document.Root.Elements("Profile").ToList();
            // With no Profile element the root itself is the profile and profileId isn't checked;
            // otherwise the first Profile whose Id matches without case wins.
            var profile = profiles.Count == 0
                ? document.Root
                : profiles.FirstOrDefault(p => string.Equals((string)p.Attribute("Id"), profileId, StringComparison.OrdinalIgnoreCase));
            // A file that has profiles but none matching raises ArgumentException naming the
            // profile and the file.
            if (profile == null)
                throw new ArgumentException(string.Format("Script profile \"{0}\" is not defined in {1}", profileId, path), nameof(profileId));

            var baseDirectory = Path.GetDirectoryName(path);
            var config = new ScriptConfiguration { ProfileId = profileId };
            // Elements other than Library, Script and Virtual are ignored.
            foreach (var element in profile.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "Library":
                        // A Library without Name uses the empty key, and repeated Library elements
                        // with one name append to the same list.
                        var name = (string)element.Attribute("Name") ?? string.Empty;
                        List<string> files;
                        if (!config.LibraryFiles.TryGetValue(name, out files))
                            config.LibraryFiles[name] = files = new List<string>();
                        files.AddRange(element.Elements("Script")
                            .Select(s => ToPhysicalPath(Expand((string)s.Attribute("Path"), environment), baseDirectory))
                            .Where(f => f != null));
                        break;
                    case "Script":
                        var local = ToPhysicalPath(Expand((string)element.Attribute("Path"), environment), baseDirectory);
                        // Without IE8Path the IE8 list gets the normal path, so the IE8 bundle
                        // carries the same file.
                        var ie8 = ToPhysicalPath(Expand((string)element.Attribute("IE8Path"), environment), baseDirectory) ?? local;
                        if (local != null)
                            config.LocalFiles.Add(local);
                        if (ie8 != null)
                            config.IE8LocalFiles.Add(ie8);
                        break;
                    case "Virtual":
                        // Virtual paths are expanded but not mapped to disk; they stay virtual for
                        // the VirtualPathProvider.
                        var virtualPath = Expand((string)element.Attribute("Path"), environment);
                        if (!string.IsNullOrEmpty(virtualPath))
                            config.VirtualFiles.Add(virtualPath);
                        break;
                }
            }
            return config;
        }

        public static string Expand(string value, BaseEnvironment environment)
        {
            if (string.IsNullOrEmpty(value) || environment == null)
                return value;
            // Each $(Name) becomes the environment's value, and a null value keeps the reference
            // as written; with Skin = "blue", "$(Skin)/a.js" gives "blue/a.js".
            return VariablePattern.Replace(value, m => environment[m.Groups[1].Value] ?? m.Value);
        }

        private static string ToPhysicalPath(string path, string baseDirectory)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            // Paths starting with "~" are mapped from the application root by HostingEnvironment;
            // rooted paths stay; others are taken from the profile file's folder, so "js/a.js"
            // beside a file in C:\cfg gives C:\cfg\js\a.js.
            if (path.StartsWith("~", StringComparison.Ordinal))
                return HostingEnvironment.MapPath(path);
            return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(baseDirectory, path));
        }
    }
}
