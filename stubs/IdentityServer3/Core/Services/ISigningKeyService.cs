// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.ISigningKeyService.
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace IdentityServer3.Core.Services
{
	public interface ISigningKeyService
	{
		Task<X509Certificate2> GetSigningKeyAsync();

		Task<IEnumerable<X509Certificate2>> GetPublicKeysAsync();

		Task<string> GetKidAsync(X509Certificate2 certificate);
	}
}
