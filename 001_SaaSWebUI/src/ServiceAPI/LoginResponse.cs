/*
 * Data contract returned from a login, with the auth status, the user's roles, a session cookie, a
 * connection string and an error message, each a serialized data member.
 */
using System.Runtime.Serialization;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class LoginResponse
    {
        [DataMember]
        public HttpAuthStatus Status { get; set; }

        [DataMember]
        public Roles Roles { get; set; }

        [DataMember]
        public string SessionCookie { get; set; }

        [DataMember]
        public string ConnectionString { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
