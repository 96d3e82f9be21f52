/*
 * Serializable tree node for a selector; nodes nest through the children list, which starts empty
 * rather than null, next to a label and leaf and expanded flags.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.Access
{
    [Serializable]
    public class TreeViewSelectorElement
    {
        public string RecId { get; set; }

        public string text { get; set; }

        public bool leaf { get; set; }

        public bool expanded { get; set; }

        public List<TreeViewSelectorElement> children { get; set; } = new List<TreeViewSelectorElement>();
    }
}
