/*
 * Serves the forgot-password and reset-password pages of the IdentityServer login flow. Each
 * action first stores the request's OWIN context in Context, because the render helpers and
 * IsLocalReturnUrl read it. A forgot-password post checks the minimum password age and then
 * requests a one-time password. A reset post changes the password using the temporary one, signs
 * the user in, copies cookies to the response and redirects. Most services are resolved from the
 * Ninject kernel, and only the view service is injected.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using IdentityServer3.Core.Events;
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using IdentityServer3.Core.ViewModels;
using Microsoft.Owin;
using DataLayer;
using ServiceManager.DataLayer.Contract;
using System.Security.Claims;
using System.Web.Configuration;
using SaaS.WebUI.Services;
using AppServer.Common;
using IdentityServer3.Core.Logging;
using Microsoft.AspNetCore.Http;
using Miscellaneous;
using DataLayer.Security;
using SaaS.WebUI.IdentityServer.ViewModels;
using ServiceManager.Authentication.Sso.Contract;
using Newtonsoft.Json;
using ServiceManager.AppService.Contract;
using AppServer.CacheNotifications;
using SaaS.WebUI.Models;
using Ninject;
using HttpContext = System.Web.HttpContext;

namespace SaaS.WebUI.IdentityServer
{
	/// <summary>
	/// Bound from the forgot-password form. Either field on its own is enough to pass the empty
	/// check.
	/// </summary>
	public class ForgotPasswordParams
	{
		public string Username { get; set; }
		public string Email { get; set; }
	}

	public class ResetPasswordParams
	{
		public string TempPassword { get; set; }
		public string NewPassword { get; set; }
		public string ConfirmPassword { get; set; }
		/// <summary>
		/// Kept as a string and parsed later. Text that is not a number becomes an offset of 0.
		/// </summary>
		public string TimeZoneOffset { get; set; }
		public string TimeZoneName { get; set; }
	}

	/// <summary>
	/// Web API controller for the forgot password and reset password pages
	/// </summary>
	public class OIDCController : ApiController
	{
		/// <summary>
		/// Set at the start of every action. A helper called before that assignment would find it
		/// null.
		/// </summary>
		private IOwinContext Context;

		private IViewServiceEx ViewService;
		private IOIDCAccountService AccountService;
		private IOIDCAuthorize Authorize;
		private IOIDCConfigService ConfigService;
		private IOIDCSecurity Security;
		private IContextConverterInstance ContextConverterInstance;

		public OIDCController(IViewServiceEx viewService)
		{
			ViewService = viewService;
			AccountService = NinjectUtils.Kernel.Get<IOIDCAccountService>();
			Authorize = NinjectUtils.Kernel.Get<IOIDCAuthorize>();
			ConfigService = NinjectUtils.Kernel.Get<IOIDCConfigService>();
			Security = NinjectUtils.Kernel.Get<IOIDCSecurity>();

			ContextConverterInstance = NinjectUtils.Kernel.Get<IContextConverterInstance>();
		}

		[HttpGet]
		public Task<IHttpActionResult> ForgotPassword(
			string signin = null,
			string message = null)
		{
			Context = Request.GetOwinContext();
			// Any message from the query string fills the page's info slot.
			return Task.FromResult(RenderForgotPasswordPage(signin, null, null, message, null, null));
		}

		[HttpPost]
		[OIDCValidateAntiForgeryToken]
		public Task<IHttpActionResult> ForgotPassword(
			string signin,
			ForgotPasswordParams model)
		{
			Context = Request.GetOwinContext();

			string infoMsg = null;
			string errorMsg = null;
			// When both fields are empty, the form is shown again with an error and no service is
			// called.
			if (string.IsNullOrEmpty(model.Username) && string.IsNullOrEmpty(model.Email))
			{
				return Task.FromResult(RenderForgotPasswordPage(signin, Security.UsernameOrEmailRequired(), null, null, null, null));
			}

			try
			{
				ISessionContext sessionContext = AccountService.GetCurrentSessionContext(HttpContext.Current.Items);

				string ismTenantId = null;
				SignInMessage data = Security.GetSignInMessage(Context);
				// The tenant comes from the OpenID client in the sign-in message. If no tenant is
				// mapped to that client, it is resolved from the request items.
				ismTenantId = ConfigService.GetISMTenantForOpenIDClient(data.ClientId);

				if (ismTenantId == null)
					ismTenantId = AccountService.ResolveTenantId(HttpContext.Current.Items);

				// The minimum password age check decides whether a one-time password is requested
				// at all. If it fails, only the age error is shown.
				if (Security.CheckForMinimumPasswordAgeCondition(model.Username, model.Email, ismTenantId, sessionContext))
				{
					OneTimePasswordRequestStatus status = Security.OneTimePasswordRequest(model.Username, model.Email, ismTenantId, sessionContext);
					string forgotPasswordMessage = Security.OneTimePasswordRequestMessage(status);
					if (status == OneTimePasswordRequestStatus.Success)
					{
						infoMsg = forgotPasswordMessage;
					}
					else
					{
						errorMsg = forgotPasswordMessage;
					}
				}
				else
				{
					errorMsg = Security.MinimumPasswordAgeErrorMessage();
				}
			}
			catch (Exception)
			{
				errorMsg = S._S("Unexpected Error");
			}
			// The third argument fills the successMsg parameter, so a successful request shows as
			// a success message. The entered username and email are filled back into the form.
			return Task.FromResult(RenderForgotPasswordPage(signin, errorMsg, infoMsg, null, model.Username, model.Email));
		}

		[HttpGet]
		public Task<IHttpActionResult> ResetPassword(
			string loginId,
			string tenantId,
			string returnUrl)
		{
			Context = Request.GetOwinContext();
			// Only renders the form. The login and tenant ids are used by the matching POST.
			return Task.FromResult(RenderResetPasswordPage(returnUrl));
		}


		[HttpPost]
		[OIDCValidateAntiForgeryToken]
		public Task<IHttpActionResult> ResetPassword(
			string loginId,
			string tenantId,
			string returnUrl,
			ResetPasswordParams model)
		{
			Context = Request.GetOwinContext();

			string errorMsg = null;

			try
			{
				Microsoft.AspNetCore.Http.HttpContext appEnv = ContextConverterInstance.Convert(HttpContext.Current);

				// Changes the password by checking the temporary password and the new and
				// confirmed passwords for this login and tenant.
				SecurityController.ChangePasswordAndClearTempOneResult result = Security.ChangePasswordAndClearTempOne(
					tenantId,
					loginId,
					model.TempPassword,
					model.NewPassword,
					model.ConfirmPassword);

				if (result == SecurityController.ChangePasswordAndClearTempOneResult.Success)
				{
					// Login First
					bool isAnonymous;
					// Sign-in happens after the password change has succeeded. A failure here
					// reports that the change worked, and the password stays changed.
					try
					{
						int timezoneOffset = 0;
						// A failed parse leaves the offset at 0. A missing zone name defaults to
						// "UTC".
						int.TryParse(model.TimeZoneOffset, out timezoneOffset);
						string timezoneName = model.TimeZoneName ?? "UTC";
						List<DataLayer.HttpCookie> sendCookies = OIDCHelper.GetSendCookies(HttpContext.Current, ContextConverterInstance);
						// Uses the application path stored in the request items, or else resolves
						// the site root "~/".
						string currentApplicationPath = (string)HttpContext.Current.Items[ContextConst.ApplicationPath] ?? UrlResolver.ResolveUrl(appEnv.Request, "~/");

						Authorize.AuthorizeForUI(
							loginId,
							model.NewPassword,
							tenantId,
							timezoneOffset,
							timezoneName,
							HttpContext.Current,
							sendCookies,
							currentApplicationPath,
							out isAnonymous);
					}
					catch (Exception ex)
					{
						errorMsg = S._S("Change password action is successful. Error in login: {0}", ex.Message);
						return Task.FromResult(RenderResetPasswordPage(returnUrl, errorMsg));
					}

					//update response cookie
					OIDCHelper.UpdateResponseCookies(HttpContext.Current, ContextConverterInstance);

					// Any return URL that is not absolute or does not match the IdentityServer
					// host is replaced by the IdentityServer base URL.
					if (!IsLocalReturnUrl(returnUrl))
					{
						returnUrl = Context.Environment.GetIdentityServerBaseUrl();
					}

					// Then Subject to Show DocuSign or not
					string docusignServiceURL = WebConfigurationManager.AppSettings["DocuSignServiceURL"];
					// When a EULA acceptance is required and no DocuSign service URL is
					// configured, the user goes to /Account/Login with the encoded return URL,
					// built against the IdentityServer host. Otherwise the user goes straight to
					// the return URL.
					if (AccountService.IsEulaAcceptanceRequired(tenantId, new CurrentRequest(appEnv.Request).SessionContext) && string.IsNullOrEmpty(docusignServiceURL))
					{
						string redirect = "/Account/Login?returnUrl=" + HttpUtility.UrlEncode(returnUrl);
						Uri uri = new Uri(new Uri(Context.Environment.GetIdentityServerHost()), redirect);
						return Task.FromResult((IHttpActionResult)Redirect(uri));
					}
					else
					{
						return Task.FromResult((IHttpActionResult)Redirect(returnUrl));
					}
				}
				else
				{
					// Builds the error text from the failure result, the tenant and the new
					// password.
					errorMsg = Security.ChangePasswordAndClearTempOneMessage(result, tenantId, model.NewPassword);
				}
			}
			catch (Exception)
			{
				errorMsg = S._S("Unexpected Error");
			}
			return Task.FromResult(RenderResetPasswordPage(returnUrl, errorMsg));
		}

		/// <summary>
		/// A relative or empty URL fails the absolute parse and counts as not local. Otherwise
		/// scheme, host and port are compared without regard to case, so a different port or scheme
		/// does not match.
		/// </summary>
		private bool IsLocalReturnUrl(string returnUrl)
		{
			Uri target;
			if (string.IsNullOrEmpty(returnUrl) || !Uri.TryCreate(returnUrl, UriKind.Absolute, out target))
				return false;
			Uri host = new Uri(Context.Environment.GetIdentityServerHost());
			return Uri.Compare(target, host, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
		}

		/// <summary>
		/// A fresh anti-forgery token is made on every render under the name
		/// X-RequestVerificationToken, and the POST actions carry OIDCValidateAntiForgeryToken. The
		/// login link appends signin as given, with no encoding.
		/// </summary>
		private IHttpActionResult RenderForgotPasswordPage(string signin, string errorMsg = null, string successMsg = null, string infoMsg = null, string userName = null, string email = null)
		{
			string antiForgeryToken = OIDCValidateAntiForgeryToken.GenerateAntiForgeryTokenForForm(HttpContext.Current);
			var model = new ForgotPasswordViewModel
			{
				SiteName = OIDCConfig.GetSiteName(),
				LoginUrl = Context.Environment.GetIdentityServerBaseUrl() + "Login?signin=" + signin,
				FormUrl = Request.RequestUri.ToString(),
				ErrorMessage = errorMsg,
				SuccessMessage = successMsg,
				InfoMessage = infoMsg,
				AntiForgery = new AntiForgeryTokenViewModel()
				{
					Name = "X-RequestVerificationToken",
					Value = antiForgeryToken
				},
				Username = userName,
				Email = email
			};

			return new ForgotPasswordActionResult(ViewService, model);
		}

		/// <summary>
		/// ReturnUrl goes back into the form so the POST gets it again.
		/// </summary>
		private IHttpActionResult RenderResetPasswordPage(string returnUrl, string errorMsg = null)
		{
			string antiForgeryToken = OIDCValidateAntiForgeryToken.GenerateAntiForgeryTokenForForm(HttpContext.Current);
			var model = new ResetPasswordViewModel
			{
				SiteName = OIDCConfig.GetSiteName(),
				FormUrl = Request.RequestUri.ToString(),
				ErrorMessage = errorMsg,
				AntiForgery = new AntiForgeryTokenViewModel()
				{
					Name = "X-RequestVerificationToken",
					Value = antiForgeryToken
				},
				ReturnUrl = returnUrl
			};

			return new ResetPasswordActionResult(ViewService, model);
		}
	}
}
