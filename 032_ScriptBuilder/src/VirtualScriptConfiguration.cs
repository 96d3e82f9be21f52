/*
 * Configuration section for scripts; PageProfileScriptBuilder reads it under the name
 * "VirtualScriptProvider" to pick its cache folder, "Scripts" by default. It also holds a path
 * prefix, "~/Scripts/" by default, an enable switch that is on by default, and a minifier whose
 * empty default is the value Minify treats as no minification.
 */
using System.Configuration;

namespace ScriptBuilder
{
    public class VirtualScriptConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("cacheFolder", DefaultValue = "Scripts")]
        public string CacheFolder
        {
            get { return (string)this["cacheFolder"]; }
            set { this["cacheFolder"] = value; }
        }

        [ConfigurationProperty("pathPrefix", DefaultValue = "~/Scripts/")]
        public string PathPrefix
        {
            get { return (string)this["pathPrefix"]; }
            set { this["pathPrefix"] = value; }
        }

        [ConfigurationProperty("enable", DefaultValue = true)]
        public bool Enable
        {
            get { return (bool)this["enable"]; }
            set { this["enable"] = value; }
        }

        [ConfigurationProperty("minifier", DefaultValue = "")]
        public string Minifier
        {
            get { return (string)this["minifier"]; }
            set { this["minifier"] = value; }
        }
    }
}
