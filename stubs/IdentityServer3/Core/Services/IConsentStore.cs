// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.IConsentStore.
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface IConsentStore : IPermissionsStore
	{
		Task<Consent> LoadAsync(string subject, string client);

		Task UpdateAsync(Consent consent);
	}
}
