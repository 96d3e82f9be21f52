/*
 * Data contract returned from a role call, with the auth status, the session cookie and the
 * session security token.
 */
using System.Runtime.Serialization;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class RoleResponse
    {
        [DataMember]
        public HttpAuthStatus Status { get; set; }

        [DataMember]
        public string SessionCookie { get; set; }

        [DataMember]
        public string SessionSecurityToken { get; set; }
    }
}
