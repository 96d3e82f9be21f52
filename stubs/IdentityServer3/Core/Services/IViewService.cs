// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Services.IViewService.
using System.IO;
using System.Threading.Tasks;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Validation;
using IdentityServer3.Core.ViewModels;

namespace IdentityServer3.Core.Services
{
	public interface IViewService
	{
		Task<Stream> Login(LoginViewModel model, SignInMessage message);

		Task<Stream> Logout(LogoutViewModel model, SignOutMessage message);

		Task<Stream> LoggedOut(LoggedOutViewModel model, SignOutMessage message);

		Task<Stream> Consent(ConsentViewModel model, ValidatedAuthorizeRequest authorizeRequest);

		Task<Stream> ClientPermissions(ClientPermissionsViewModel model);

		Task<Stream> Error(ErrorViewModel model);
	}
}
