/*
 * Serializable flat row for one action in a list of all actions: its id, name, type, group names,
 * role ids in one string, and who created and last modified it, and when.
 */
using System;

namespace SaaS.WebUI.Action
{
    [Serializable]
    public class AllActionListItem
    {
        public Guid ActionId { get; set; }

        public string Name { get; set; }

        public string Original { get; set; }

        public string Type { get; set; }

        public string GroupName { get; set; }

        public string PureGroupName { get; set; }

        public string RoleIds { get; set; }

        public string CreatedBy { get; set; }

        public DateTime? CreatedDateTime { get; set; }

        public string ModifiedBy { get; set; }

        public DateTime? ModifiedDateTime { get; set; }
    }
}
