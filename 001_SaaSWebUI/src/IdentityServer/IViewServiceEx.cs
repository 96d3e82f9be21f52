/*
 * Extends IdentityServer3's view service with forgot-password and reset-password views, each
 * produced from its view model as a stream.
 */
using System.IO;
using System.Threading.Tasks;
using IdentityServer3.Core.Services;
using SaaS.WebUI.IdentityServer.ViewModels;

namespace SaaS.WebUI.IdentityServer
{
    public interface IViewServiceEx : IViewService
    {
        Task<Stream> ForgotPassword(ForgotPasswordViewModel model);

        Task<Stream> ResetPassword(ResetPasswordViewModel model);
    }
}
