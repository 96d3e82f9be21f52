// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.ITransientDataRepository.
using System.Collections.Generic;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface ITransientDataRepository<T> where T : ITokenMetadata
	{
		Task StoreAsync(string key, T value);

		Task<T> GetAsync(string key);

		Task RemoveAsync(string key);

		Task<IEnumerable<ITokenMetadata>> GetAllAsync(string subject);

		Task RevokeAsync(string subject, string client);
	}
}
