/*
 * Login request data contract that adds the client's version string to the fields of LoginRequest.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class ClientLoginRequest : LoginRequest
    {
        [DataMember]
        public string ClientVersion { get; set; }
    }
}
