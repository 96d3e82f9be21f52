/*
 * Two action results render the forgot-password and reset-password pages through IViewServiceEx.
 * Each one passes OIDCStreamActionResult a deferred delegate that calls the view service with its
 * model. The view service is therefore called only when the base class runs the delegate, not when
 * the result is built. The constructors reject a null view service or model.
 */
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using IdentityServer3.Core.Validation;
using System;
using System.Web;
using IdentityServer3.Core.Logging;
using IdentityServer3.Core.Events;
using IdentityServer3.Core.ViewModels;
using System.Net.Http;
using System.Web.Http;
using Microsoft.Owin;
using SaaS.WebUI.IdentityServer.ViewModels;
using System.Web.Mvc;
using System.Net.Http.Formatting;
using IdentityServer3.Core;
using SaaS.WebUI.IdentityServer;
using Microsoft.AspNetCore.Http;
using AppServer.Common;
using Miscellaneous;
using ServiceManager.DataLayer.Contract;
using DataLayer;
using DataLayer.Security;
using DataLayer.SPHelper;

namespace SaaS.WebUI.IdentityServer
{
	internal class ForgotPasswordActionResult : OIDCStreamActionResult
	{
		/// <summary>
		/// The lambda captures viewSvc and model and does nothing yet, so it does not fail if they
		/// are null.
		/// </summary>
		public ForgotPasswordActionResult(IViewServiceEx viewSvc, ForgotPasswordViewModel model)
			: base(async () => await viewSvc.ForgotPassword(model))
		{
			// These checks run after the base constructor but before any rendering, so null
			// arguments fail when the result is built.
			if (viewSvc == null) throw new ArgumentNullException("viewSvc");
			if (model == null) throw new ArgumentNullException("model");
		}
	}

	internal class ResetPasswordActionResult : OIDCStreamActionResult
	{
		public ResetPasswordActionResult(IViewServiceEx viewSvc, ResetPasswordViewModel model)
			: base(async () => await viewSvc.ResetPassword(model))
		{
			if (viewSvc == null) throw new ArgumentNullException("viewSvc");
			if (model == null) throw new ArgumentNullException("model");
		}
	}
}
