/*
 * Data contract for a login call, with user name, password, tenant ID and role, each serialized as
 * a data member.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class LoginRequest
    {
        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string TenantID { get; set; }

        [DataMember]
        public string Role { get; set; }
    }
}
