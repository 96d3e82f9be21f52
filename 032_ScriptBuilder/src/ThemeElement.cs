/*
 * One theme in configuration: a required name that also serves as the collection key, and a path
 * that defaults to an empty string.
 */
using System.Configuration;

namespace ScriptBuilder
{
    public class ThemeElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("path", DefaultValue = "")]
        public string Path
        {
            get { return (string)this["path"]; }
            set { this["path"] = value; }
        }
    }
}
