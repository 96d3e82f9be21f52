/*
 * An action list entry that holds nested entries; its constructor sets NodeStyle to "group", and
 * Items starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Action
{
    [Serializable]
    public class ActionGroup : ActionListItem
    {
        public ActionGroup()
        {
            NodeStyle = "group";
        }

        public string pureGroupName { get; set; }

        public List<ActionListItem> Items { get; set; } = new List<ActionListItem>();
    }
}
