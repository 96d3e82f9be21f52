using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.Services
{
	using DataLayer;
	using SaaS.WebUI.AdminUI.Controllers;
	using Shared;
	using Shared.Utility;

	public class AdminUiWebService : AppWebService
	{
		public AdminUiWebService()
		{
			ApplyActiveMetadataProject(System.Web.HttpContext.Current == null ? null : SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current));
		}

		public AdminUiWebService(HttpContext httpContext) : base(httpContext)
		{
			ApplyActiveMetadataProject(httpContext);
		}

		// the metadata changes of the admin UI are recorded under the user's active metadata project (its cookie)
		private void ApplyActiveMetadataProject(HttpContext httpContext)
		{
			if (httpContext != null && SessionContext != null)
			{
				MetadataProjectController.ApplyCurrentMetadataProject(httpContext, SessionContext);
			}
		}
	}
}
