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
		}

		public AdminUiWebService(HttpContext httpContext) : base(httpContext)
		{
		}
	}
}
