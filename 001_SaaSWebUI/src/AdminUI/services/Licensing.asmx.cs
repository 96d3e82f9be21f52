using System.Web.Script.Services;
using System.Web.Services;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.AdminUI.services
{
	/// <summary>
	///  Licensing
	/// </summary>
	[ScriptService]
	public class Licensing : AppWebService
	{
		/// <summary>
		/// Creates a new instance of the <see cref="T:Licensing" /> class.
		/// </summary>
		public Licensing()
		{
		}

		public Licensing(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
		{
		}

		/// <summary>
		/// Returns information about this licensing status for the current session context
		/// </summary>
		/// <returns>The license info</returns>
		[WebMethod]
		public LicensingStatus GetLicenseStatus()
		{
			SessionAssert();
			AdminRightsAssert();

			return License.Controller.GetLicenseStatus(SessionContext);
		}

		/// <summary>
		/// Resets the license in cache
		/// </summary>
		[WebMethod]
		public void ResetLicense()
		{
			SessionAssert();
			AdminRightsAssert();
			License.Reset();
		}
	}
}
