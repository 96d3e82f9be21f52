/*
 * Serializable workspace entry: id, name, description, URI, and its configuration kept as a JSON
 * string.
 */
using System;

namespace HEAT.WebUI.Workspace
{
    [Serializable]
    public class WorkspaceDefinition
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string URI { get; set; }

        public string JSONConfiguration { get; set; }
    }
}
