/*
 * Builds the cache file names that PageProfileScriptBuilder writes and lists in the profile map,
 * each from a sanitized profile id, the version after a "v", and a fixed suffix. The version is
 * inserted as given, without sanitizing.
 */
namespace ScriptBuilder
{
    public static class ScriptNameUtil
    {
        public const string DefaultResourceVersion = "1";

        // Placeholders filled by the page: {0} language pack, {1} browser suffix ("-ie8" or empty).
        public const string LanguagePackPlaceholder = "{0}";
        public const string BrowserSuffixPlaceholder = "{1}";

        public static string GetProfileMapName(string profileId, string version)
        {
            return string.Format("{0}.v{1}.map", Sanitize(profileId), version);
        }

        public static string GetLibraryBundleName(string profileId, string libraryName, string version)
        {
            return string.Format("{0}.{1}.v{2}.js", Sanitize(profileId), Sanitize(libraryName), version);
        }

        public static string GetLocalBundleName(string profileId, string version, bool ie8)
        {
            return string.Format("{0}.local.v{1}{2}.js", Sanitize(profileId), version, ie8 ? "-ie8" : string.Empty);
        }

        public static string GetLocalBundlePattern(string profileId, string version)
        {
            // The placeholder is appended after string.Format, so the braces of "{1}" stay literal
            // instead of being read as a format item.
            return string.Format("{0}.local.v{1}", Sanitize(profileId), version) + BrowserSuffixPlaceholder + ".js";
        }

        public static string GetVirtualBundleName(string profileId, string version)
        {
            return string.Format("{0}.virtual.v{1}.js", Sanitize(profileId), version);
        }

        public static string GetErrorFileName(string profileId, string version)
        {
            return string.Format("{0}.v{1}.errors.js", Sanitize(profileId), version);
        }

        /// <summary>
        /// Null or empty gives "default"; every character other than a letter, digit, '.', '_' or
        /// '-' becomes '_', so profile "My Profile" with version "2" gives "My_Profile.v2.map".
        /// </summary>
        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "default";
            var chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '.' && chars[i] != '_' && chars[i] != '-')
                    chars[i] = '_';
            }
            return new string(chars);
        }
    }
}
