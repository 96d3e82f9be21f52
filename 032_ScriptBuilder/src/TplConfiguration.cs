/*
 * Configuration section for layout templates: without settings the cache folder is "Layout",
 * caching is on and the minifier is empty.
 */
using System.Configuration;

namespace ScriptBuilder
{
    public class TplConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("cacheFolder", DefaultValue = "Layout")]
        public string CacheFolder
        {
            get { return (string)this["cacheFolder"]; }
            set { this["cacheFolder"] = value; }
        }

        [ConfigurationProperty("cache", DefaultValue = true)]
        public bool Cache
        {
            get { return (bool)this["cache"]; }
            set { this["cache"] = value; }
        }

        [ConfigurationProperty("minifier", DefaultValue = "")]
        public string Minifier
        {
            get { return (string)this["minifier"]; }
            set { this["minifier"] = value; }
        }
    }
}
