/*
 * Serializable description of a UI switch entry: id, name, description, and its URI and
 * configuration URI.
 */
using System;

namespace HEAT.WebUI.UISwitch
{
    [Serializable]
    public class UISwitchDefinition
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string URI { get; set; }

        public string ConfigurationURI { get; set; }
    }
}
