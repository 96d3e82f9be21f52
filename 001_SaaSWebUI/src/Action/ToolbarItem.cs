/*
 * Serializable node of a toolbar tree. Its Items list starts empty rather than null, so child
 * items can be added without a null check.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Action
{
    [Serializable]
    public class ToolbarItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string ActionId { get; set; }

        public string Icon { get; set; }

        public bool IsGroup { get; set; }

        public List<ToolbarItem> Items { get; set; } = new List<ToolbarItem>();
    }
}
