using System;
using System.Threading.Tasks;
using DataLayer;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public partial class ExternalIntegrationHandler
    {
        private const string DefaultProtocol = "https";

        /// <summary>
        /// Accepts only an absolute http(s) address of the Azure hub.
        /// </summary>
        public Task ValidateAzureHubUrlAsync(ISessionContext context, string azureHubUrl)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(azureHubUrl) || !Uri.TryCreate(azureHubUrl, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                throw new ArgumentException(S._S("The Azure hub URL is not a valid http(s) address."), nameof(azureHubUrl));
            }
            return Task.CompletedTask;
        }

        public Node GetNode()
        {
            return new Node();
        }

        public string GetProtocol()
        {
            return DefaultProtocol;
        }

        /// <summary>
        /// Stores the channel account configuration in the external integration configuration object.
        /// </summary>
        public void SaveGitHubConfigurations(ISessionContext context, ExternalIntegrationDTO externalIntegrationDTO)
        {
            throw new NotImplementedException();
        }
    }
}
