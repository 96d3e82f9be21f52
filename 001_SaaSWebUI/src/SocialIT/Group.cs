/*
 * Describes a social group as GroupController reads it: its row fields, plus member ids and
 * whether the asking user is among them.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.SocialIT
{
    [Serializable]
    public class Group
    {
        public string RecId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string OwnerId { get; set; }

        public bool IsSystem { get; set; }

        public List<string> MemberIds { get; set; }

        public bool IsMember { get; set; }
    }
}
