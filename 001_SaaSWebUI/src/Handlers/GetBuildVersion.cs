/*
 * Returns the build version from ManagementUtils as plain text; the handler holds no state, so
 * ASP.NET may reuse one instance.
 */
using System.Web;
using System.Web.Services;
using SaaS.WebUI.Management;

namespace SaaS.WebUI.Handlers
{
	[WebService]
	[WebServiceBinding(ConformsTo=WsiProfiles.BasicProfile1_1)]
	public class GetBuildVersion : IHttpHandler
	{
		public void ProcessRequest (HttpContext context)
		{
			context.Response.ContentType = "text/plain";
			context.Response.Write(ManagementUtils.GetBuildVersion());
		}

		public bool IsReusable
		{
			get
			{
				return true;
			}
		}
	}
}
