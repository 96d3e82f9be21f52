/*
 * Accepts a GitHub integration configuration from the client portal and saves it through the
 * external integration handler. It refuses to create one when the account data for the repository
 * already reports a connected status. The action builds a credential dictionary from the payload
 * and validates the Azure hub URL. It then asks an ExternalIntegrationService, backed by the
 * application's external channel cache, for the existing account configuration. When nothing is
 * connected yet, it fills a node from the handler with the payload's tower settings, applies
 * defaults for protocol and UseHttps, saves, and returns the ConfigId.
 */
using Autofac;
using SaaS.WebUI.RestAPI.Interfaces;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using DataLayer;
using ServiceManager.Platform.Shared.ExceptionHandling;
using SaaS.WebUI.RestAPI.Model;
using static SaaS.Shared.Constants.Constants;
using ServiceManager.Logging;
using ServiceManager.ServiceManagerCache.ManagerCacheProvider;
using ExternalIntegrationManager;
using ExternalIntegrationConstants;
using System.Net;
using AppServerProvider.Shared;
using SaaS.WebUI.RestAPI.Container;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public partial class ExternalIntegrationsController : ApiController
    {
        /// <summary>
        /// Static, so the container is fetched once when the type initializes and shared by every
        /// controller instance; the instance fields below resolve their services from it whenever a
        /// controller is created.
        /// </summary>
        private static IContainer s_container = IoCBuilder.GetContainer();
        private readonly LogAccess _logAccess = new LogAccess();
        private readonly IExternalIntegrationHandler _integrationHandler = s_container.Resolve<IExternalIntegrationHandler>();
        private readonly IApiTelemetry _apiTelemetry = s_container.Resolve<IApiTelemetry>();
        /// <summary>
        /// Used to update GitHub configurations
        /// </summary>
        [HttpPost]
        [Route("api/rest/externalconfigurations/postgithubconfigurations")]
        public async Task<IHttpActionResult> UpdateGitHubConfigurations(ExternalIntegrationDTO gitHubPayload)
        {
            // Set to the error code on the conflict and failure paths and passed to the error
            // result built in the catches.
            int ErrorMsgid = 0;
            string Message = string.Empty;
            Dictionary<string, string> channelCredentials = new Dictionary<string, string>();
            ISessionContext sessionContext = null;
            var httpStatusCode = HttpStatusCode.OK;
            try
            {
                sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

                // These keys identify the repository, tower, bot and GitHub app that the lookup
                // below checks. A null payload, or a missing GitHubRepository or
                // IntegratedTowerSettings, throws here and ends in the general catch with a 500.
                channelCredentials = new Dictionary<string, string>()
                {
                    {"subaccount", gitHubPayload.SubAccount },
                    {"repositoryOwner", gitHubPayload.GitHubRepository.Owner},
                    {"repositoryName", gitHubPayload.GitHubRepository.Name},
                    {"teamIdentifier",gitHubPayload.IntegratedTowerSettings.TowerId },
                    {"botIdentifier",gitHubPayload.BotIdentifier },
                    {"githubAppID", gitHubPayload.GitHubAppId},
                };
                // Awaited before any lookup or save, so an invalid hub URL stops the request;
                // whatever the handler throws lands in one of the catches.
                await _integrationHandler.ValidateAzureHubUrlAsync(sessionContext, gitHubPayload.AzureHubUrl).ConfigureAwait(false);
                IExternalChannelCacheProvider externalChannelCacheProvider = CacheProvider.ExternalIntegrationCacheProvider(sessionContext.ApplicationID());
                IExternalIntegrationService externalIntegrationService = new ExternalIntegrationService(sessionContext, externalChannelCacheProvider, _apiTelemetry);
                // The result is dynamic, so the connectionStatus comparison below is bound at run
                // time.
                dynamic externalAccountConfigurationData = externalIntegrationService.GetExternalAccountConfigurationData(channelCredentials);
                // A configuration that already reports Connected is refused. The request is logged
                // as a constraint violation and answered with 409 Conflict carrying the
                // GenericException message, and nothing is saved.
                if (ExternalIntegrationConstants.ConnectionStatus.Connected == externalAccountConfigurationData.connectionStatus)
                {
                    ErrorMsgid = ISMErrorConstants.ConstraintViolation;
                    httpStatusCode = HttpStatusCode.Conflict;
                    GenericException exceptionBuider = new GenericException(sessionContext.ApplicationID(), sessionContext.SessionID(), sessionContext.IncidentID(), SubSystemIds.ClientPortalRestapi, ErrorMsgid, new string[] { "Cannot Create" });
                    _logAccess.LogError(ErrorConstants.ExternalIntegrationsController_UpdateGitHubConfigurations, SubSystemIds.ClientPortalRestapi, GetLoggingContext(sessionContext, gitHubPayload.ConfigId, gitHubPayload.ExternalChannel), exceptionBuider, $"Repository: {gitHubPayload.GitHubRepository.Name} is already Configured");
                    return this.Content(System.Net.HttpStatusCode.Conflict, exceptionBuider.Message);
                }

                Node node = _integrationHandler.GetNode();
                // A blank node name in the tower settings falls back to the payload's top-level
                // NodeName.
                node.IntegratedTowerSettings.NodeName = string.IsNullOrEmpty(gitHubPayload.IntegratedTowerSettings.NodeName) ? gitHubPayload.NodeName : gitHubPayload.IntegratedTowerSettings.NodeName;
                node.IntegratedTowerSettings.PreferGlobalBotMap = gitHubPayload.IntegratedTowerSettings.PreferGlobalBotMap;
                node.IntegratedTowerSettings.PreferGlobalGrantsConfig = gitHubPayload.IntegratedTowerSettings.PreferGlobalGrantsConfig;
                node.IntegratedTowerSettings.PreferGlobalVariables = gitHubPayload.IntegratedTowerSettings.PreferGlobalVariables;
                node.IntegratedTowerSettings.TeamMembershipAll = gitHubPayload.IntegratedTowerSettings.TeamMembershipAll;
                node.IntegratedTowerSettings.TeamManagementPermissions = gitHubPayload.IntegratedTowerSettings.TeamManagementPermissions;
                node.IntegratedTowerSettings.PreferGlobalWorkflows = gitHubPayload.IntegratedTowerSettings.PreferGlobalWorkflows;
                node.IntegratedTowerSettings.PreferGlobalWorkspaces = gitHubPayload.IntegratedTowerSettings.PreferGlobalWorkspaces;
                // The filled node is attached to the payload so the save below persists it with
                // the rest of the configuration.
                gitHubPayload.Node = node;
                // A null or empty protocol is replaced by the handler's default; a supplied one is
                // kept.
                gitHubPayload.Protocol = string.IsNullOrEmpty(gitHubPayload.Protocol) ? _integrationHandler.GetProtocol() : gitHubPayload.Protocol;
                //Default UseHttps configurations to False
                gitHubPayload.UseHttps = gitHubPayload.UseHttps ?? false;
                _integrationHandler.SaveGitHubConfigurations(sessionContext, gitHubPayload);
                _logAccess.LogInfo(ErrorConstants.ExternalIntegrationsController_UpdateGitHubConfigurations, SubSystemIds.ClientPortalRestapi, GetLoggingContext(sessionContext, gitHubPayload.ConfigId, gitHubPayload.ExternalChannel), $"External integration channel account configurations are successfully updated for Configid :{gitHubPayload.ConfigId}");
                // The success body is only {"ConfigId": ...}, returned with 200 OK.
                Dictionary<string, string> response = new Dictionary<string, string>()
                {
                    {"ConfigId", gitHubPayload.ConfigId }
                };
                return Ok(response);
            }
            catch (GenericException ex)
            {
                // A null ErrorNumber maps to the internal server error code; otherwise the
                // exception's number string is parsed. The exception's message is passed on, or a
                // default message when it is empty.
                ErrorMsgid = ex.ErrorNumber == null ? ISMErrorConstants.InternalSeverError : int.Parse(ex.ErrorNumber);
                Message = string.IsNullOrEmpty(ex.Message) ? "Unable to Update GitHub Configurations" : ex.Message;
                // Logging falls back to an empty DTO so a null payload does not break the log
                // call.
                var loggedPayload = gitHubPayload ?? new ExternalIntegrationDTO();
                _logAccess.LogError(ErrorConstants.ExternalIntegrationsController_UpdateGitHubConfigurations, SubSystemIds.ClientPortalRestapi, GetLoggingContext(sessionContext, loggedPayload.ConfigId, loggedPayload.ExternalChannel), ex, "ExternalIntegrationsController - Exception occurred in method UpdateGitHubConfigurations");
                return CreateHttpActionCustomExceptionResult(Message, ErrorMsgid);
            }
            catch (Exception e)
            {
                // Any other failure is reported as an internal server error with a 500 status.
                ErrorMsgid = ISMErrorConstants.InternalSeverError;
                var loggedPayload = gitHubPayload ?? new ExternalIntegrationDTO();
                _logAccess.LogError(ErrorConstants.ExternalIntegrationsController_UpdateGitHubConfigurations, SubSystemIds.ClientPortalRestapi, GetLoggingContext(sessionContext, loggedPayload.ConfigId, loggedPayload.ExternalChannel), e, "ExternalIntegrationsController - Exception occurred in method UpdateGitHubConfigurations");
                return CreateHttpActionCustomExceptionResult(Message, ErrorMsgid, HttpStatusCode.InternalServerError);
            }
        }
    }
}
