using ServiceManager.Logging;
using System.ComponentModel;
using System.Web.Script.Services;
using System.Web.Services;
using SaaS.WebUI.AdminUI.Controllers;

namespace SaaS.WebUI.AdminUI.services
{
	/// <summary>
	/// Webservice for Admin Release Tool methods
	/// </summary>
	[WebService(Namespace = "SaaS.WebUI.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[ScriptService]
	public class ReleaseTool : SaaS.WebUI.Services.AdminUiWebService
	{
		private LogAccess logAccess = new LogAccess();

		public ReleaseTool()
		{
		}

		public ReleaseTool(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
		{
		}

		/// <summary>Assign all Transaction Sets for the current Project to the selected Package </summary>
		/// <param name="projectId">ProjectId to assign</param>
		/// <param name="packageName">Package to assign</param>
		[WebMethod(Description = "Assign all Transaction Sets for the current Project to the selected Package")]
		public void AssignTxSetsFromProjectToPackage(string projectId, string packageName) {
			SessionAssert();
			AdminRightsAssert();

			var sessionContext = SessionContext;
			try
			{
				new ReleaseToolController().AssignTxSetsFromProjectToPackage(projectId, packageName, sessionContext);
			}
			catch (System.Exception ex)
			{
				logAccess.LogError(SubSystemID.APPSERVER_WEB, LoggingContext.FromSessionContext(sessionContext), ex, "Error assigning Transaction Sets from Project to Package.");
				throw;
			}
		}

		/// <summary>Assign all Transaction Sets for the current Project to the selected New Project </summary>
		/// <param name="packageName">Package to assign</param>
		/// <param name="projectName">Project to assign</param>
		[WebMethod(Description = "Assign all Transaction Sets for the current Project to the selected New Project")]
		public void AssignTxSetsFromProjectToProject(string packageName, string projectName)
		{
			SessionAssert();
			AdminRightsAssert();

			var sessionContext = SessionContext;
			try
			{
				new ReleaseToolController().AssignTxSetsFromProjectToProject(packageName, projectName, sessionContext);
			}
			catch (System.Exception ex)
			{
				logAccess.LogError(LogLevel.ERROR.ToString(), SubSystemID.APPSERVER_WEB, LoggingContext.FromSessionContext(sessionContext), ex, "Error assigning Transaction Sets from Project to Package.");
				throw;
			}
		}

		/// <summary>Assign the parent Transaction Set for the current Transaction Detail to the selected Package </summary>
		/// <param name="txDetailId">TransactionDetailId to assign</param>
		/// <param name="packageName">Package to assign</param>
		[WebMethod(Description = "Assign the parent Transaction Set for the current Transaction Detail to the selected Package")]
		public void AssignTxSetsFromTxDetailToPackage(string txDetailId, string packageName)
		{
			SessionAssert();
			AdminRightsAssert();

			var sessionContext = SessionContext;
			try
			{
				new ReleaseToolController().AssignTxSetsFromTxDetailToPackage(txDetailId, packageName, sessionContext);
			}
			catch (System.Exception ex)
			{
				logAccess.LogError(SubSystemID.APPSERVER_WEB, LoggingContext.FromSessionContext(sessionContext), ex, "Error assigning Transaction Sets from Transaction Detail to Package.");
				throw;
			}
		}

		/// <summary>Assign the parent Transaction Set for the current Transaction Detail to the selected Project </summary>
		/// <param name="txDetailId">TransactionDetailId to assign</param>
		/// <param name="projectName">Project to assign</param>
		[WebMethod(Description = "Assign the parent Transaction Set for the current Transaction Detail to the selected Project")]
		public void AssignTxSetsFromTxDetailToProject(string txDetailId, string projectName)
		{
			SessionAssert();
			AdminRightsAssert();

			var sessionContext = SessionContext;
			try
			{
				new ReleaseToolController().AssignTxSetsFromTxDetailToProject(txDetailId, projectName, sessionContext);
			}
			catch (System.Exception ex)
			{
				logAccess.LogError(SubSystemID.APPSERVER_WEB, LoggingContext.FromSessionContext(sessionContext), ex, "Error assigning Transaction Sets from Transaction Detail to Package.");
				throw;
			}
		}
	}
}
