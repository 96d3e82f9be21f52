/*
 * Data contract returned from a roles call, with the auth status and the user's roles.
 */
using System.Runtime.Serialization;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class RolesResponse
    {
        [DataMember]
        public HttpAuthStatus Status { get; set; }

        [DataMember]
        public Roles Roles { get; set; }
    }
}
