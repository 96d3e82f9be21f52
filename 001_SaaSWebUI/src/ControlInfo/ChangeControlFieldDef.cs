/*
 * A serializable description of one change-control field or group. The six-argument constructor
 * sets the group name, type, name, display name, label and group flag, and leaves Select and
 * DefaultSelection false. The parameterless one leaves every property at its default, so an
 * instance can be filled through its setters.
 */
using System;

namespace SaaS.WebUI.ControlInfo
{
    [Serializable]
    public class ChangeControlFieldDef
    {
        public ChangeControlFieldDef()
        {
        }

        public ChangeControlFieldDef(string groupName, string type, string name, string displayName, string label, bool isGroup = false)
        {
            GroupName = groupName;
            Type = type;
            Name = name;
            DisplayName = displayName;
            Label = label;
            IsGroup = isGroup;
        }

        public string GroupName { get; set; }

        public string Type { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Label { get; set; }

        public bool IsGroup { get; set; }

        public bool Select { get; set; }

        public bool DefaultSelection { get; set; }
    }
}
