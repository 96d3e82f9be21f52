// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.IEventService.
using System.Threading.Tasks;

namespace IdentityServer3.Core.Services
{
	public interface IEventService
	{
		Task RaiseAsync(object evt);
	}
}
