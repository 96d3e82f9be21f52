/*
 * Data contract for logging in with only an existing session cookie.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class SessionKeyLoginRequest
    {
        [DataMember]
        public string SessionCookie { get; set; }
    }
}
