/*
 * Configuration section for CSS: cache folder "Css" and path prefix "~/Css/" by default, plus a
 * collection of themes, each added as a theme element and keyed by name through ThemeList.
 */
using System.Configuration;

namespace ScriptBuilder
{
    public class VirtualCssConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("cacheFolder", DefaultValue = "Css")]
        public string CacheFolder
        {
            get { return (string)this["cacheFolder"]; }
            set { this["cacheFolder"] = value; }
        }

        [ConfigurationProperty("pathPrefix", DefaultValue = "~/Css/")]
        public string PathPrefix
        {
            get { return (string)this["pathPrefix"]; }
            set { this["pathPrefix"] = value; }
        }

        [ConfigurationProperty("themes", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(ThemeList), AddItemName = "theme")]
        public ThemeList Themes
        {
            get { return (ThemeList)this["themes"]; }
        }
    }
}
