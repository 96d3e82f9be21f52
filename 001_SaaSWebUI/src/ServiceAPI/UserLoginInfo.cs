/*
 * Data contract of a user's login details: user name, password, tenant ID and role, each
 * serialized.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class UserLoginInfo
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string UserPassword { get; set; }

        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public string Role { get; set; }
    }
}
