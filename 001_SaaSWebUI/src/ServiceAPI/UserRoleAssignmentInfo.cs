/*
 * Data contract that pairs a user's RecId with a string of role RecIds to assign.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class UserRoleAssignmentInfo
    {
        [DataMember]
        public string UserRecId { get; set; }

        [DataMember]
        public string RoleRecIds { get; set; }
    }
}
