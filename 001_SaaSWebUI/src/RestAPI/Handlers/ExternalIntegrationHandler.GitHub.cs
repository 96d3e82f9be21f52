/*
 * External integration helpers for GitHub channel settings: a check of the Azure hub address,
 * fixed node and protocol getters, and a save that upserts one configuration row. The save
 * serializes the whole DTO and tries an update keyed by ConfigId. It inserts only when no row was
 * updated, and SetGitHubValues writes the same columns on both paths.
 */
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
            // Each call returns a fresh Node.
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
            // one row a configuration (by ConfigId, a new one gets its id here), the repository it is for and the whole payload
            if (string.IsNullOrEmpty(externalIntegrationDTO.ConfigId))
                externalIntegrationDTO.ConfigId = Guid.NewGuid().ToString("N").ToUpperInvariant();
            // Serialized after the id is assigned, so the stored payload carries the same ConfigId
            // as the row.
            string configuration = Newtonsoft.Json.JsonConvert.SerializeObject(externalIntegrationDTO);
            using (var connection = new Connection(context))
            {
                int updated;
                using (var update = new Update(ExternalConfigBO) { Connection = connection })
                {
                    SetGitHubValues(update, externalIntegrationDTO, configuration);
                    update.AddWhere(r => r.tf["ConfigId"] == externalIntegrationDTO.ConfigId);
                    updated = update.Execute();
                }
                // Zero rows updated means no row has this ConfigId yet, so one is inserted with a
                // new 32-character uppercase RecId.
                if (updated == 0)
                {
                    using (var insert = new Insert(ExternalConfigBO) { Connection = connection })
                    {
                        insert.SetValue("RecId", Guid.NewGuid().ToString("N").ToUpperInvariant());
                        insert.SetValue("ConfigId", externalIntegrationDTO.ConfigId);
                        SetGitHubValues(insert, externalIntegrationDTO, configuration);
                        insert.Execute();
                    }
                }
            }
        }

        private static void SetGitHubValues(InsertUpdate command, ExternalIntegrationDTO dto, string configuration)
        {
            // Name falls back to the repository name, and the channel to GitHub, when the DTO
            // leaves them null.
            command.SetValue("Name", dto.Name ?? dto.GitHubRepository?.Name);
            command.SetValue("ExternalChannel", dto.ExternalChannel ?? "GitHub");
            command.SetValue("SubAccount", dto.SubAccount);
            command.SetValue("RepositoryOwner", dto.GitHubRepository?.Owner);
            command.SetValue("RepositoryName", dto.GitHubRepository?.Name);
            command.SetValue("Configuration", configuration);
        }
    }
}
