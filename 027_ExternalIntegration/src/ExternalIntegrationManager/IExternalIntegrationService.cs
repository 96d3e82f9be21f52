/*
 * Contract for looking up a repository's integration configuration status from channel
 * credentials.
 */
using System.Collections.Generic;

namespace ExternalIntegrationManager
{
    public interface IExternalIntegrationService
    {
        dynamic GetExternalAccountConfigurationData(Dictionary<string, string> channelCredentials);
    }
}
