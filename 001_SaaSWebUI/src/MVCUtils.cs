using System.Web.Http;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using Microsoft.AspNet.OData.Extensions;

namespace SaaS.WebUI
{
	public static class MVCUtils
	{
		private static bool _modulesSupportEnabled;

		public static void EnableModulesSupport()
		{
			if (_modulesSupportEnabled)
			{
				return;
			}

			_modulesSupportEnabled = true;
			ViewEngines.Engines.Clear();
			var razor = new RazorViewEngine();
			// the program's views live in ~/MVC/Views (the controllers name ~/MVC/Views/Account/... themselves)
			razor.ViewLocationFormats = razor.MasterLocationFormats = razor.PartialViewLocationFormats =
				new[] { "~/MVC/Views/{1}/{0}.cshtml", "~/MVC/Views/Shared/{0}.cshtml" };
			ViewEngines.Engines.Add(razor);
		}

		public static void RegisterODataRoutes(HttpConfiguration configuration)
		{
			configuration.Select().Expand().Filter().OrderBy().MaxTop(null).Count();
		}

		public static void RegisterGlobalFilters(GlobalFilterCollection filters)
		{
			filters.Add(new HandleErrorAttribute());
		}

		public static void RegisterRoutes(RouteCollection routes)
		{
			// entry points at any depth, including those registered in web.config whose URL is not a file
			// (e.g. ~/AdminUI/handlers/DataImportUpload.asmx, ~/RunWorkspaceLink.go): without this the Default
			// route takes them as {controller}/{action} and MVC answers 404
			routes.IgnoreRoute("{*entryPoint}", new { entryPoint = @".*\.(axd|asmx|ashx|aspx|svc|go)(/.*)?" });

			routes.MapRoute(
				name: "Default",
				url: "{controller}/{action}/{id}",
				defaults: new { action = "Index", id = UrlParameter.Optional });
		}

		public static void RegisterBundles(BundleCollection bundles)
		{
			BundleTable.EnableOptimizations = !System.Web.HttpContext.Current?.IsDebuggingEnabled ?? true;
		}

		public static void Configure(HttpConfiguration configuration)
		{
			configuration.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly;
		}
	}
}
