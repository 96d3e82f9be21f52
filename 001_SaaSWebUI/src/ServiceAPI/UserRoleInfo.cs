/*
 * Data contract that holds a user's roles as one string.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class UserRoleInfo
    {
        [DataMember]
        public string Roles { get; set; }
    }
}
