using System.Threading.Tasks;
using DataLayer;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Interfaces
{
	public interface IExternalIntegrationHandler
	{
		/// <summary>
		/// This method formats and update into config ext table
		/// </summary>
		/// <param name="context"></param>
		/// <param name="externalIntegrationDTO"></param>
		/// <param name="logger"></param>
		/// <returns></returns>     
		Task UpdateExternalConfigData(ISessionContext context, ExternalIntegrationDTO externalIntegrationDTO, LogAccess logger);

		Task ValidateAzureHubUrlAsync(ISessionContext context, string azureHubUrl);

		Node GetNode();

		string GetProtocol();

		void SaveGitHubConfigurations(ISessionContext context, ExternalIntegrationDTO externalIntegrationDTO);
	}
}
