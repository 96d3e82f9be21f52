/*
 * Serializable holder for a metadata project's id, display name and open flag.
 */
using System;

namespace SaaS.WebUI.AdminUI.Controllers
{
    [Serializable]
    public class MetadataProjectInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsOpen { get; set; }
    }
}
