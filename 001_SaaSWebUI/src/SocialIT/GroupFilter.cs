/*
 * Serializable set of group filter criteria: a name, a member id and an only-mine flag.
 */
using System;

namespace SaaS.WebUI.SocialIT
{
    [Serializable]
    public class GroupFilter
    {
        public string ByName { get; set; }

        public string ByMemberId { get; set; }

        public bool OnlyMine { get; set; }
    }
}
