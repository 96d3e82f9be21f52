/*
 * Configuration collection of themes keyed by name, readable by position or by name; each new
 * entry is created as a ThemeElement and keyed by its Name.
 */
using System.Configuration;

namespace ScriptBuilder
{
    public class ThemeList : ConfigurationElementCollection
    {
        public ThemeElement this[int index] => (ThemeElement)BaseGet(index);

        public new ThemeElement this[string name] => (ThemeElement)BaseGet(name);

        protected override ConfigurationElement CreateNewElement()
        {
            return new ThemeElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ThemeElement)element).Name;
        }
    }
}
