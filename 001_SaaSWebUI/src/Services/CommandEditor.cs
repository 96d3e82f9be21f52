/*
 * Script-callable web service that returns business object table data for the command editor,
 * after first requiring a valid session.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Xml.Xsl;
using DataLayer;
using DataLayer.Scripts;
using ServiceManager.Logging;
using SaaS.WebUI;

namespace SaaS.WebUI.Services
{
	/// <summary>
	/// Command Editor Service
	/// </summary>
	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[System.Web.Script.Services.ScriptService]
	public class CommandEditor : AppWebService
	{
        public CommandEditor()
        {
        }

        public CommandEditor(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        /// <summary>
		/// Return list of business objects
		/// </summary>
		/// <returns></returns>
		[WebMethod(Description = "Return list of business objects", EnableSession = false)]
		public List<string[]> GetBusinessObjects()
		{
			// Runs before any metadata access, so an invalid session stops the call before the
			// table list is read.
			SessionAssert(500);

			// The list comes straight from MetadataUtils for the caller's SessionContext, with no
			// filtering or sorting here.
			return MetadataUtils.GetUserTableNames(SessionContext);
		}
	}
}
