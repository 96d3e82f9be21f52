/*
 * Data contract that carries the API key for an API-key login request.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class APIKeyLoginRequest
    {
        [DataMember]
        public string APIKey { get; set; }
    }
}
