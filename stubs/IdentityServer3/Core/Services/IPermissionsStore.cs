// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.IPermissionsStore.
using System.Collections.Generic;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Services
{
	public interface IPermissionsStore
	{
		Task<IEnumerable<Consent>> LoadAllAsync(string subject);

		Task RevokeAsync(string subject, string client);
	}
}
