/*
 * ASP.NET script web service that exposes dashboard operations to the browser. It forwards each
 * call, with the request's session context, to DashboardController, SLAController, CMController or
 * ObjectMatchingController. Most methods first call SessionAssert(500) so session data is
 * available, then wrap the outcome: a GenericResult with Code 0 on success, or an ErrorResult with
 * Code -1 carrying the exception message and, only when the request context has debugging enabled,
 * the stack trace. The methods that return a string use an empty string for success and the
 * exception message for failure. GetDashboard, GetSearchTargetObjects and GetDashboardTree also
 * write a performance log entry, timed from a start captured at the top of the method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Web;
using System.Web.Services;

using DataLayer;
using static DataLayer.Security.Authorization;

using HEAT.Form;
using HEAT.Form.Def;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.Permissions.Controllers;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using SaaS.Data.DataTypes;
using SaaS.WebUI.ConfigurationManagement;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.Services;
using SaaS.WebUI.SystemConfiguration;
using Shared;

using UnoWeb.JsonReadWrite;
using ServiceManager.Logging.Central;
using SaaS.WebUI.Context;
using SaaS.Licensing.Controllers;

namespace SaaS.WebUI.Dashboard
{
	/// <summary>
	/// ScriptService lets browser script call these web methods and exchange JSON. The class
	/// inherits the session context, AppUser and SessionAssert from AdminUiWebService.
	/// </summary>
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[System.Web.Script.Services.ScriptService]
	public class DashboardService : SaaS.WebUI.Services.AdminUiWebService
	{
        /// <summary>
        /// Dashboard's No parameter Constructor
        /// </summary>
        public DashboardService()
        {
        }

        /// <summary>
        /// Dashboard constructor
        /// </summary>
        public DashboardService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {

        }
        /// <summary>
        /// Returns one DashboardDefinition as the single element of Data; Full, WithParts and
        /// WithList are passed to getDashboard unchanged.
        /// </summary>
        [WebMethod(Description = "Return Dashboard definition", EnableSession = true)]
		public GenericResult GetDashboard(String Id, bool Full, bool WithParts, bool WithList)
        {
            // The start time is taken before SessionAssert, so the logged duration includes
            // session setup.
            var startPerformanceLog = DateTime.UtcNow;
            // Force session to be created (this allows us to access session information that would otherwise be null!
            this.SessionAssert(500);

            GenericResult result = null;
            try
            {
                DashboardDefinition item = DashboardController.getDashboard(Id, Full, WithParts, WithList, this.SessionContext);

                result = new GenericResult() { Code = 0, Data = new[] { item } };
            }
            catch (Exception x)
            {
                result = new ErrorResult()
                {
                    Code = -1,
                    Data = this.Context != null && this.Context.IsDebuggingEnabled ? new[] { x.StackTrace } : new Object[] { },
                    ErrorMessage = x.Message
                };
            }

            // Logging runs after the try/catch, so failed calls are timed too. Booleans format as
            // True or False, for example "Id = 7, Full = True, WithParts = False, WithList =
            // True".
            var httpContextCore = ContextConverter.Convert(this.SessionContext);
            var logParameters = String.Format("Id = {0}, Full = {1}, WithParts = {2}, WithList = {3}", Id, Full, WithParts, WithList);
            Logger.Instance.LogPerformance(httpContextCore, System.Web.HttpContext.Current.Request.UserHostAddress, startPerformanceLog, "DashbdSvc.GetDashboard", "", logParameters);

            return result;
        }
        [WebMethod]
        public List<SearchSource> GetSearchTargetObjects()
        {
            DateTime startPerformanceLog;
            // IsPerformanceLogEnabled reports whether logging is on and gives the start time
            // through its out parameter; the log is written only when it returns true.
            var isPerformanceLogEnabled = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out startPerformanceLog);
            this.SessionAssert(500);

            // Universal search is requested for the Knowledge licensed feature, and only its
            // SearchSources list is returned.
            var result = ObjectMatchingController.GetUniversalSearch(SessionContext, LicensedFeatures.Knowledge).SearchSources;

            if (isPerformanceLogEnabled)
            {
                var httpContextCore = ContextConverter.Convert(this.SessionContext);
                Logger.Instance.LogPerformance(httpContextCore, System.Web.HttpContext.Current.Request.UserHostAddress, startPerformanceLog, "DashbdSvc.GetSearchTargetObjects", "", "");
            }

            return result;
        }

		[WebMethod(Description = "Saves Personalization information ", EnableSession = false)]
		public GenericResult SaveDashboardPersonalization(String Id, String Definition)
		{
			this.SessionAssert(500);

			try
			{
				// PersistUserSettings receives the personalization text as sent; success returns
				// Code 0 with an empty Data array.
				DashboardController.PersistUserSettings(Id, Definition, this.SessionContext);

				return new GenericResult() { Code = 0, Data = new object[] { } };
			}
			catch (Exception x)
			{
				return new ErrorResult()
				{
					Code = -1,
					Data = this.Context != null && this.Context.IsDebuggingEnabled ? new[] { x.StackTrace } : new Object[] { },
					ErrorMessage = x.Message
				};
			}
		}

		[WebMethod(Description = "Update Dashboard Definition ", EnableSession = true)]
		public GenericResult UpdateDashboard(DashboardDefinition def)
		{
			this.SessionAssert(500);

			// We are adding a record so we would like to add again in case of MAV conflict.
			// Set the replay as true for incorrect record id.
			//
			ChangeLogger.SetTxIdInSessionContext(this.SessionContext);

			try
			{
				// Any non-null OwnerId is replaced by the calling user, so a client cannot save a
				// dashboard under another user's id; a null OwnerId is left null.
				def.OwnerId = def.OwnerId != null ? this.AppUser : null;

				// The trimmed name is used only for the duplicate lookup, and def.Name itself is
				// passed on unchanged. A null Name throws here and is returned as Code -1.
				string name = def.Name.Trim();

				string id = DashboardController.GetDashboardId(name, def.OwnerId, this.SessionContext);

				// A name counts as a duplicate only if the lookup for this name and owner finds a
				// different id. Saving "Ops" as dashboard A while B already has that name returns
				// Code -3, while re-saving A itself passes.
				if (!string.IsNullOrEmpty(id) && id != def.Id)
				{
					return new ErrorResult()
					{
						Code = -3,
						Data = new object[] { },
						ErrorMessage = S._S("Dashboard with the same name already exists: {0}.", name),
					};
				}

				// Data holds the value returned by UpdateDashboard as its single element.
				return new GenericResult { Code = 0, Data = new object[] { DashboardController.UpdateDashboard(def, this.AppUser, this.SessionContext) } };
			}
			catch (Exception x)
			{
				return new ErrorResult()
				{
					Code = -1,
					Data = this.Context != null && this.Context.IsDebuggingEnabled ? new[] { x.StackTrace } : new Object[] { },
					ErrorMessage = x.Message
				};
			}
		}

		[WebMethod(Description = "Update Favorite and default information ", EnableSession = true)]
		public string UpdateDashboardList(string Action, string Ids)
		{
			this.SessionAssert(500);
			try
			{
				// Action and Ids are forwarded as raw strings, and the controller interprets them.
				DashboardController.UpdateDashboardList(Action, Ids, this.SessionContext);
				return string.Empty;
			}
			catch (Exception x)
			{
				return x.Message;
			}
		}

		[WebMethod(Description = "Return hierarchical dashboards list", EnableSession = true)]
		public DashboardLists GetDashboardList()
		{
			this.SessionAssert(500);

			try
			{
				return DashboardController.getDashboardList(this.AppUser, this.SessionContext);
			}
			catch (Exception x)
			{
				// The error template is translated before the exception message is inserted, and
				// the returned object carries only ErrorMessage.
				return new DashboardLists { ErrorMessage = String.Format(S._S("Error getting list of Dashboards : '{0}' "), x.Message) };
			}
		}

		[WebMethod(Description = "Gets list of roles based on permission", EnableSession = true)]
		public List<string[]> GetDashboardScope()
		{
			// Both scope methods use the Publish.Dashboard module; this one keeps the
			// "(Universal)" role.
			return DashboardController.GetDashboardScope("Publish.Dashboard", false, this.SessionContext);
		}

		[WebMethod(Description = "Gets list of roles based on permission", EnableSession = true)]
		public List<string[]> GetDashboardScopeForDefault()
		{
			// Setting ForDefault to true drops the "(Universal)" role from the rows.
			return DashboardController.GetDashboardScope("Publish.Dashboard", true, this.SessionContext);
		}

		[WebMethod(Description = "Delete a dashboard if user has permission", EnableSession = true)]
		public string DeleteDashboard(string Id)
		{
			try
			{
				// We are adding a record so we would like to add again in case of MAV conflict.
				// Set the replay as true for incorrect record id.
				//
				ChangeLogger.SetTxIdInSessionContext(this.SessionContext);

				// The id is passed straight to the controller, and success is signalled by an
				// empty string.
				DashboardController.DeleteDashboard(Id, this.SessionContext);
				return string.Empty;
			}
			catch (Exception x)
			{
				return x.Message;
			}
		}

		[WebMethod(Description = "Return hierarchical dashboards list", EnableSession = true)]
		public GenericResult GetDashboardTree()
		{
            DateTime startPerformanceLog;
            // The enabled flag is ignored here, so the log entry below is written on every call
            // using the returned start time.
            Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out startPerformanceLog);
            this.SessionAssert(500);

            GenericResult result = null;

            try
            {
                List<TreeItem> items = DashboardController.getDashboardTree(this.AppUser, this.SessionContext);
                SystemPermissionSecurityRights dashboardRights = SystemPermissionController.GetObjectSecurityRight(SystemModule.Dashboard, this.SessionContext);
                // Data is positional: element 0 is the tree items and element 1 is the caller's
                // Dashboard module rights.
                result = new GenericResult() { Code = 0, Data = new Object[] { items, dashboardRights } };
            }
            catch (Exception x)
            {
                result = new ErrorResult()
                {
                    Code = -1,
                    Data = this.Context != null && this.Context.IsDebuggingEnabled ? new[] { x.StackTrace } : new Object[] { },
                    ErrorMessage = x.Message
                };
            }

            var httpContextCore = ContextConverter.Convert(this.SessionContext);
            Logger.Instance.LogPerformance(httpContextCore, System.Web.HttpContext.Current.Request.UserHostAddress, startPerformanceLog, "DashbdSvc.GetDashboardTree", "", "");

            return result;
		}

		[WebMethod]
		public List<string[]> GetSLAGridRows()
		{
			this.SessionAssert(500);
			// SLA, OLA and UC rows come from the matching SLAController method as lists of string
			// arrays.
			return SLAController.GetSLAGridRows(this.SessionContext);
		}

		[WebMethod]
		public List<string[]> GetOLAGridRows()
		{
			this.SessionAssert(500);
			return SLAController.GetOlaGridRows(this.SessionContext);
		}

		[WebMethod]
		public List<string[]> GetUCGridRows()
		{
			this.SessionAssert(500);
			return SLAController.GetUcGridRows(this.SessionContext);
		}

		[WebMethod]
		public GenericResult GetVarainceData(string varianceId, string objectName, string objectRecId, string objectId)
		{
			// The controller's GenericResult is returned as it is, without the try/catch wrapping
			// used by the methods above.
			return CMController.GetVarianceDashbaordGrid(varianceId, objectName, objectRecId, objectId, this.SessionContext);
		}

		[WebMethod]
		public List<DashboardListItem> GetFavoriteDashboards()
		{
			// Favorites are filtered from the calling user's full dashboard list.
			return DashboardController.GetFavoriteDashboards(AppUser, SessionContext);
		}
	}
}
