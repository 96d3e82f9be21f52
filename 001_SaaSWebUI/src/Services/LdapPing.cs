/*
 * Admin-side web service whose single method, Ping, takes no input, returns nothing and has an
 * empty body, so a call only passes through the endpoint and its AdminUiWebService base.
 */
using SaaS.WebUI;
using SaaS.WebUI.Utilities.Api;
using System.ComponentModel;
using System.Web.Script.Services;
using System.Web.Services;
using System.Web.UI;

namespace SaaS.WebUI.Services
{
	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[ScriptService]
	public class LdapPing : AdminUiWebService
	{
		public LdapPing()
		{
		}
		public LdapPing(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

		[WebMethod]
		public void Ping()
		{
		}
	}
}
