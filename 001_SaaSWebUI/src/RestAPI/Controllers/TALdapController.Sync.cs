/*
 * Forwards an LDAP synchronization request through the integration helper, with the sync endpoint
 * path, and turns its answer into an HTTP response.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using DataLayer;
using ServiceManager.DirectoryService.LdapConnectionService;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public partial class TALdapController
    {
        /// <summary>
        /// Relative path handed to the helper along with the request.
        /// </summary>
        private const string _postLdapSync = "/api/Ldap/Sync";

        /// <summary>
        /// Hands the synchronization request to the trusted agent and answers with the agent's status.
        /// </summary>
        private IHttpActionResult ProcessLdapSync(ISessionContext sessionContext, LdapSyncRequestDto ldapSyncRequestDto)
        {
            var result = _taLdapIntegrationHelper.ProcessLdapSyncRequest(sessionContext, ldapSyncRequestDto, _postLdapSync);
            // A null result becomes a bodiless 400; otherwise the result's own status code is
            // used, with the result as body.
            if (result == null)
            {
                return ResponseMessage(Request.CreateResponse(HttpStatusCode.BadRequest));
            }
            return ResponseMessage(Request.CreateResponse(result.status, result));
        }
    }
}
