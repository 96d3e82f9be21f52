/*
 * Publishes the inherited ServiceAPI.Integration operations as a script-callable web service under
 * the SaaS.Services namespace, adding no members of its own.
 */
namespace SaaS.WebUI.Services
{
	using System.Web;
	using System.Web.Services;
	using System.Web.Script.Serialization;
	using System.Web.Script.Services;
    using DataLayer;
	using SaaS.WebUI.AdminUI.Controllers;
	using SaaS.WebUI.ServiceAPI;
	using HEAT.ActionShared;
	using HEAT.BrandingSettings;
	using Microsoft.Web.Administration;
	using Newtonsoft.Json;
	using ServiceManager.ObjectMatching.Contract;
	using ServiceManager.Shared.Configuration;

	/// <summary>
	/// Summary description for Integration
	/// </summary>
	[ScriptService]
	[WebService(Namespace = "SaaS.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[System.ComponentModel.ToolboxItem(false)]
	public class Integration : ServiceAPI.Integration
	{
		public Integration()
		{
		}

		/// <summary>
		/// Only forwards the request context to the base class; the parameterless constructor adds
		/// nothing either.
		/// </summary>
		public Integration(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
		{
		}
	}
}
