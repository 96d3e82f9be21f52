/*
 * Data contract that carries only the session cookie for a roles call.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class RolesRequest
    {
        [DataMember]
        public string SessionCookie { get; set; }
    }
}
