// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.IClientStore.
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface IClientStore
	{
		Task<Client> FindClientByIdAsync(string clientId);
	}
}
