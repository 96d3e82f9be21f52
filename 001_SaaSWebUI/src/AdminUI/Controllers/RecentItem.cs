/*
 * Carries one recent item's id, display name, types, an extra parameter, and its last modification
 * as text and as a DateTime.
 */
using System;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public class RecentItem
    {
        public string Id {get; set;}
        public string DisplayName {get; set;}
        public string LastModDate {get; set;}
        public DateTime LastModDateTime {get; set;}
        public string ExParam {get; set;}
        public string Type { get; set; }
        public string ObjectType { get; set; }
    }
}
