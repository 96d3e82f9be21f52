/*
 * Contract for posting an LDAP authentication request tied to a session id.
 */
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface ITALdapAuthenticationHelper
    {
        bool PostTALdapAuthRequest(AuthRequestDto authrequestDto, string sessionId);
    }
}
