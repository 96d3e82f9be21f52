/*
 * Holds an entity's id, definition text and last modification time.
 */
using System;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public class EntityDefinition
    {
        public string id;
        public string definition;
        public DateTime lastModified;
    }
}
