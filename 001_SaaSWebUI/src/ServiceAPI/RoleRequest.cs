/*
 * Data contract for a role call, with the session cookie and the role asked for.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class RoleRequest
    {
        [DataMember]
        public string SessionCookie { get; set; }

        [DataMember]
        public string Role { get; set; }
    }
}
