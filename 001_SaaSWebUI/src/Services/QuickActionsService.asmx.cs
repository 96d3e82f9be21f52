/*
 * Serves script-callable web methods for a quick-action designer: listing, loading, saving,
 * toggling and deleting actions, plus lookups for fields, objects, address books, reports,
 * integrations, WSDL documents and saved toolbar layouts. Most methods call SessionAssert first
 * and then pass the request, with SessionContext, to QuickActionsController or another controller.
 * Methods that change data check SystemPermissionController rights against the action's OwnerId
 * before writing. Several of them set a change-log transaction id on SessionContext before the
 * write. The one piece of static state is EnableInternalIP, which decides whether the two WSDL
 * methods check the target address before fetching it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using DataLayer;
using DataLayer.ChannelObjectException;
using DataLayer.DbEntity;
using static DataLayer.ExpressionFunction;
using static DataLayer.Security.Authorization;
using HEAT.Form;
using HEAT.ObjectMatching.Controllers;
using HEAT.Permissions.Controllers;
using HEAT.Permissions.Models;
using HEAT.ServiceHelpers;
using HEAT.ServiceHelpers.WebService;
using HEAT.ServicesIntegration;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using HEAT.Config.Service.Data.Controllers;

using SaaS.BusinessRules;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.App;
using SaaS.WebUI.Action;
using SaaS.WebUI.CustomExtension;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.Report;
using SaaS.WebUI.RemoteControl.models;
using SaaS.WebUI.RemoteControl.services;
using ServiceManager.Logging;
using System.Configuration;
using Newtonsoft.Json.Linq;

namespace SaaS.WebUI.Services
{
	[System.ComponentModel.ToolboxItem(false)]
	[System.Web.Script.Services.ScriptService]
	public partial class QuickActionsService : AdminUiWebService
	{
		/// <summary>
		/// Read once, when the class is first used. A missing setting comes through as null and
		/// converts to false, so the address checks in ParseWSDL run unless the setting says
		/// "true". A value that is neither true nor false throws while the type initializes.
		/// </summary>
		private static bool EnableInternalIP = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableInternalIP"]);
		public QuickActionsService()
		{
		}
		/// <summary>
		/// Hands an ASP.NET Core HttpContext to AdminUiWebService; the parameterless constructor
		/// relies on the base default.
		/// </summary>
		public QuickActionsService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
		{
			
		}

		[WebMethod(Description = "Return executable workspace action groups with nested actions")]
		public List<ActionListItem> GetQuickActionsListForEdit(string sTableRef, string showmode, bool isWorkspace, string actionId)
		{
			SessionAssert();
			// Both flags before AppUser are fixed to true, and actionId is passed through to the
			// controller.
			return QuickActionsController.GetQuickActionsList(sTableRef, showmode, isWorkspace, this.AppUser, true, true, SessionContext, actionId);
		}

		[WebMethod]
		public List<object[]> GetWorkflowsForExecuteQuickAction(string tableRef)
		{
			SessionAssert();
			return QuickActionsController.GetWorkflowsForExecuteQuickAction(tableRef, SessionContext);
		}

		[WebMethod]
		public List<ObjectToolbarItemDef> GetPrivateQuickActionToolbar(string tableRef, string type)
		{
			SessionAssert();
			return QuickActionsController.GetPrivateQuickActionToolbar(tableRef, type, this.AppUser, SessionContext);
		}

		[WebMethod]
		public List<object[]> GetQuickActionScopes()
		{
			SessionAssert();
			// The "Publish.QuickAction" key selects which role scopes are listed.
			List<QuickActionsController.RoleScopeData> scopes = QuickActionsController.GetQuickActionScopes("Publish.QuickAction", SessionContext);
			List<object[]> result = new List<object[]>();

			// Flattens each scope into a plain [id, role, enabled] array for the script client; no
			// scopes gives an empty list.
			foreach (QuickActionsController.RoleScopeData scope in scopes)
			{
				result.Add(new object[] {scope.id, scope.role, scope.enabled});
			}

			return result;
		}

		[WebMethod]
		public List<string[]> GetQuickActionCategories(string tableRef)
		{
			SessionAssert();
			return QuickActionsController.GetQuickActionCategories(tableRef, SessionContext);
		}

		
		[WebMethod(Description = "")]
		public IEnumerable<object[]> GetChildObjects(string tableRef)
		{
			SessionAssert();
			// The false flag here is also passed by GetManyToXRelationshipObjects and
			// GetAllObjects.
			return QuickActionsController.GetChildObjects(tableRef, false, SessionContext);
		}

		[WebMethod(Description = "")]
		public IEnumerable<object[]> GetManyToXRelationshipObjects(string tableRef)
		{
			SessionAssert();
			return QuickActionsController.GetManyToXRelationshipObjects(tableRef, false, SessionContext);
		}


		[WebMethod(Description = "")]
		public IEnumerable<object[]> GetAllObjects()
		{
			SessionAssert();
			return QuickActionsController.GetAllObjects(false, SessionContext);
		}

		[WebMethod(Description = "")]
		public IEnumerable<object[]> GetChildObjectsForUpdate(string tableRef)
		{
			SessionAssert();
			return QuickActionsController.GetChildObjectsForUpdate(tableRef, SessionContext);
		}
								
		[WebMethod]
		public object GetActionDefinition(string actionId)
		{
            SessionAssert();
            // Returned as object, so the serializer writes the runtime metadata type.
            QuickActionMetaData actionMeta = QuickActionsController.GetActionDefinition(actionId, SessionContext);
            return actionMeta;
        }

		[WebMethod(Description = "Get action definition by id")]
		public object GetActionTransDefinition(string ActionId)
		{
			this.SessionAssert();
            return QuickActionsController.GetActionTransDefinition(ActionId, this.SessionContext);
		}

		[WebMethod]
		public object DeleteAction(string actionId)
		{
            SessionAssert();
            // The definition is loaded first because the delete permission depends on its OwnerId.
            QuickActionMetaData actionMeta = QuickActionsController.GetActionDefinition(actionId, SessionContext);
			if (!SystemPermissionController.CanDeleteObject(SystemModule.QuickAction, SessionContext, actionMeta.OwnerId))
			{
				throw new Exception(S._S("You are not allowed to delete this Action."));
			}
			// Sets the transaction id before the delete, so the change log records the removal
			// under it.
			ChangeLogger.SetTxIdInSessionContext(SessionContext);

			try
			{
                QuickActionsController.DeleteAction(actionId, SessionContext);
			}
			catch (UserInterfaceException ex)
			{
				// Only UserInterfaceException becomes an error response the client can show; any
				// other exception still propagates to the caller.
				return new QuickActionErrorResponse() { ErrorCode = ErrorCode.UserInterfaceError, Message = ex.Message };
			}
			// Returns the group name so the client knows which action group to refresh.
			return new { GroupName = actionMeta.GroupName};
		}

		[WebMethod]
		public object getBusinessRuleDefinition(string tableRef, string ruleName)
		{
			SessionAssert();

			// The connection lives only for this lookup in the "Frs_def_businessrules" store.
			// SaveBusinessRuleDef also calls this method, so SessionAssert runs a second time on
			// that path.
			using (IConnection Conn = new Connection(SessionContext))
				return BusinessRule.FindBusinessRule(Conn, SessionContext, tableRef, ruleName, "Frs_def_businessrules");
		}

		[WebMethod]
		public List<AllActionListItem> getAllQuickActionsByType(string tableRef, string type)
		{
			SessionAssert();
			return QuickActionsController.GetAllQuickActionsByType(tableRef, type, this.SessionContext);
		}

		[WebMethod]
		public object ToggleAction(string actionId)
		{
			SessionAssert();
			ChangeLogger.SetTxIdInSessionContext(SessionContext);
			QuickActionMetaData action = QuickActionsController.GetActionDefinition(actionId, SessionContext);
			SystemPermissionSecurityRights objPerm = SystemPermissionController.GetObjectSecurityRight(SystemModule.QuickAction, SessionContext, action.OwnerId);
			// Any one of Edit, Delete or GlobalEdit is enough to toggle; only a user with none of
			// the three is refused.
			if (!objPerm.Edit && !objPerm.Delete && !objPerm.GlobalEdit)
			{
				throw new Exception(S._S("You are not allowed to perform this operation."));
			}
			bool enabled = QuickActionsController.ToggleAction(actionId, SessionContext);
			// Reloaded after the toggle so that name and lastModified reflect the stored state and
			// not the copy read before.
			action = QuickActionsController.GetActionDefinition(actionId, SessionContext);
			return new
			{
				id = actionId,
				name = action.GroupName,
				enabled,
				lastModified = action.LastModified
			};
		}

		[WebMethod]
		public List<object[]> GetObjectQuickActions(string sTableRef)
		{
			SessionAssert();
			return QuickActionsController.GetObjectQuickActions(sTableRef, this.AppUser, SessionContext, true, false);
		}

		[WebMethod]
		public List<Array> GetAttachmentObjects(string tableRef)
		{
			SessionAssert();

			List<Array> objList = QuickActionsController.GetAttachmentObjects(tableRef, string.Empty, 0, SessionContext);
			// Sorts by element 4 as an integer ascending, then by element 2 as a string. For
			// example, rows with element 4 equal to 1, "B" and 0, "Z" and 1, "A" come out as
			// 0/"Z", 1/"A", 1/"B". A non-numeric element 4 makes Convert.ToInt32 throw.
			objList.Sort(delegate (Array a1, Array a2)
			{
				if (Convert.ToInt32(a1.GetValue(4)) > Convert.ToInt32(a2.GetValue(4)))
					return 1;
				if (Convert.ToInt32(a1.GetValue(4)) < Convert.ToInt32(a2.GetValue(4)))
					return -1;
				return a1.GetValue(2).ToString().CompareTo(a2.GetValue(2).ToString());
			});

			return objList;
		}
		
		[WebMethod]
		public GridMetaData GetObjectDefaultGridColumns(string objectId)
		{
			SessionAssert();
			// The cast expects the lookup to return a GridMetaData; a null result passes through
			// the cast unchanged.
			return (GridMetaData)MetadataUtils.FindByTableRef<IGridMetaData>(objectId, this.SessionContext, null, null);			
		}	

		[WebMethod]
		public List<Array> GetObjectEditableFields(string tableRef)
		{
			SessionAssert();
			return QuickActionsController.GetObjectEditableFields(tableRef, SessionContext);
		}

		[WebMethod]
		public List<Array> GetObjectEditableFieldsEx(string tableRef)
		{
			SessionAssert();
			return QuickActionsController.GetObjectEditableFieldsEx(tableRef, SessionContext);
		}

		[WebMethod]
		public object GetObjectEditableFieldsTree(string tableRef, string mainTableRef, string relationshipPath)
		{
			SessionAssert();
			// Field metadata is loaded even when tableRef is empty, but the designer tree is only
			// built for a non-empty tableRef and is null otherwise.
			List<Array> objData = QuickActionsController.GetObjectEditableFields(tableRef, SessionContext);
			FieldsTreeData objTreeData = string.IsNullOrEmpty(tableRef) ? null : DesignerController.GetFieldsTreeData(tableRef, string.Empty, SessionContext);

			object mainTableFields = null;
			object parentTableFields = null;
			if (!string.IsNullOrEmpty(relationshipPath))
			{
				// relationshipPath is a '|'-separated chain of "table.field" segments, reversed so
				// that the last segment is read first. For "A.x|B.y" the list becomes ["B.y",
				// "A.x"]. mainTable is then "B" and field "y" gives the "top" fields against
				// mainTableRef, while "A.x" gives field "x" for the "parent" level between B and
				// tableRef.
				List<string> relationshipPathList = new List<string>(relationshipPath.Split('|').Reverse());
				// Each segment used must contain a '.', or items[1] throws. Segments beyond the
				// first two are ignored.
				var items = relationshipPathList[0].Split('.');
				string mainTable = items[0];
				mainTableFields = FillFieldTreeData.GetTableDesignerFields(mainTableRef, mainTable, items[1], "top", SessionContext);
				if (relationshipPathList.Count() > 1)
				{
					items = relationshipPathList[1].Split('.');
					parentTableFields = FillFieldTreeData.GetTableDesignerFields(mainTable, tableRef, items[1], "parent", SessionContext);
				}
			}
			return new
			{
				FieldMetaData = objData,
				FieldTreeData = objTreeData,
				MainTableData = mainTableFields,
				ParentTableData = parentTableFields
			};
		}


		[WebMethod]
		public List<Array> GetObjectFields(string tableRef)
		{
			SessionAssert();
			return QuickActionsController.GetObjectFields(tableRef, SessionContext);
		}
						
		[WebMethod]
		public Object GetAddressBookDefaultData(string tableRef,string formDefName,string controlName)
		{
			SessionAssert();

			// Users, teams and groups are searched with a null value, which gives the unfiltered
			// default lists for the address book.
			Hashtable ht = new Hashtable
			{
				{"Tables", QuickActionsController.GetObjectEmailFields(tableRef, SessionContext)},
				{"Users", QuickActionsController.FindAddressBookUsers(null, SessionContext)},
				{"Teams", QuickActionsController.FindAddressBookTeams(null, SessionContext)},
				{"Groups", QuickActionsController.FindAddressBookContactGroups(null, SessionContext)},
			};

			// Custom objects are merged only when both formDefName and controlName are given.
			// Hashtable.Add throws if a custom key repeats one already present, such as "Users".
			if (formDefName != null && controlName != null)
			{
				Hashtable objects = (Hashtable)QuickActionsController.FindCustomObjectsContext(formDefName, controlName, SessionContext);
				foreach (DictionaryEntry entry in objects)
				{
					ht.Add(entry.Key, entry.Value);
				}
			}
			return ht;
		}

		[WebMethod]
		public Object FindAddressBookData(string entity, string[] columns, string value, string what)
		{
			SessionAssert();
			if (string.IsNullOrEmpty(what))
				throw new ArgumentNullException("what");
			// Matching ignores case through ToLowerInvariant. entity and columns are only used by
			// the default branch, which searches a custom object.
			switch (what.ToLowerInvariant())
			{
				case "users":
					return QuickActionsController.FindAddressBookUsers(value, SessionContext);
				case "teams":
					return QuickActionsController.FindAddressBookTeams(value, SessionContext);
				case "groups":
					return QuickActionsController.FindAddressBookContactGroups(value, SessionContext);
				default:
					return QuickActionsController.FindAddressBookCustomObject(entity, columns, value, SessionContext);
			}
		}

		[WebMethod(Description = "Returns parsed WSDL")]
		public List<Array> ParseWSDL(string wsdl)
		{
			// The config-URL check runs on the raw string, before any expression is resolved and
			// whatever EnableInternalIP says.
			if (SSRFHelper.IsConfigURL(wsdl)) 
			{
				throw new System.Net.WebException("Config service url is not accessible");
			}

			if(!EnableInternalIP)
			{
				// A string that is not an absolute URI is treated as an expression, resolved to a
				// URL, and then given the tenant host unless the tenant id must stay in the URL.
				// When EnableInternalIP is true this whole block is skipped, and wsdl reaches the
				// controller as given.
				if (!System.Uri.IsWellFormedUriString(wsdl, UriKind.Absolute))
				{
					wsdl = WebServiceHelper.ResolveStaticExpression(wsdl, this.SessionContext);
					if (!GlobalSettings.RequireTenantIdInURL)
						wsdl = WebServiceHelper.ProcessTenantHost(wsdl, this.SessionContext);
				}

				// new Uri throws UriFormatException if the resolved string is still not an
				// absolute URI.
				Uri uri = new Uri(wsdl);
				// Checks the authority, which is the host plus any non-default port, so a request
				// to an address SSRFHelper.IsInternalIP flags is refused before anything is
				// fetched.
				if (SSRFHelper.IsInternalIP(uri.Authority))
				{
					throw new Exception("Internal IP is not accessible");
				}
			}
			
			// The session check comes after the URL checks, so an unusable URL is refused before
			// the session is validated.
			SessionAssert();
			return QuickActionsController.ParseWSDL(wsdl, SessionContext);
		}

		[WebMethod(Description = "Returns parsed WSDL")]
		public List<Array> ParseWSDLUseBasicAuth(string wsdl, string userId, string password, string domainName)
		{
			if (SSRFHelper.IsConfigURL(wsdl))
			{
				throw new System.Net.WebException("Config service url is not accessible");
			}

			if (!EnableInternalIP)
			{
				if (!System.Uri.IsWellFormedUriString(wsdl, UriKind.Absolute))
				{
					wsdl = WebServiceHelper.ResolveStaticExpression(wsdl, this.SessionContext);
					if (!GlobalSettings.RequireTenantIdInURL)
						wsdl = WebServiceHelper.ProcessTenantHost(wsdl, this.SessionContext);
				}

				Uri uri = new Uri(wsdl);
				if (SSRFHelper.IsInternalIP(uri.Authority))
				{
					throw new Exception("Internal IP is not accessible");
				}
			}

			SessionAssert();

			return QuickActionsController.ParseWSDLUseBasicAuth(wsdl, userId, password, domainName, SessionContext);
		}
		
		[WebMethod(EnableSession = false)]
		public FormServiceController.SearchObjectData GetObjectSearchData(string tableLinkName)
		{
			SessionAssert();
			return FormService.GetObjectSearchDataImpl(SessionContext, tableLinkName, null, true);
		}

		[WebMethod(EnableSession = false)]
		public FormServiceController.SearchObjectData GetObjectDataForSearchAndLink(string tableLinkName)
		{
			SessionAssert();
			return FormService.GetObjectSearchDataImpl(SessionContext, tableLinkName, null, false);
		}
		
		[WebMethod(EnableSession = false)]
		public List<QAReport> GetReports(string mode)
		{
			// Only the exact, case-sensitive value "run" selects run reports; any other mode,
			// including null, selects print reports.
			return ReportHelper.GetReports(mode == "run" ? ReportType.Run : ReportType.Print, SessionContext);
		}

		[WebMethod(EnableSession = false)]
		public List<RptParameterValue> GetReportParameters(string Name)
		{
			SessionAssert();
			return ReportHelper.GetQAParameters(Name, this.SessionContext);
		}

		[WebMethod]
		public List<DropdownItem> GetIntegrationSchedules()
		{
			using (Connection conn = new Connection(SessionContext))
			{
				return IntegrationController.GetSchedules(conn);				
			}
		}

		[WebMethod]
		public List<ConnectionInfo> GetIntegrationConnections(string connectionType)
		{
			// Connections are fetched by type with the session's context.
			List<ConnectionInfo> connections = IntegrationController.getConnections(SessionContext, connectionType);

			foreach (var conn in connections)
			{
				// The password is cleared on every returned connection so stored passwords are not
				// serialized back to the browser.
				conn.Password = string.Empty;
			}

			return connections;
		}

		/// <summary>
		/// Saves personalized toolbart layout for specific ObjectRecord View
		/// </summary>
		/// <param name="tableRef"> Object Reference (Unique ID)</param>
		/// <param name="layoutName"> Workspace Layout Name</param>
		/// <param name="viewName"> Workspace View Name</param>
		/// <param name="tabIndex"> Detail Tab Index (or -1)</param>
		/// <param name="type"> toolbar type(form|detail|grid)</param>
		/// <param name="itemsConfigJson"></param>
		/// <exception cref="Exception"></exception>
		[WebMethod]
		public void SaveViewToolbarLayout(string tableRef, string layoutName, string viewName, int tabIndex, string type, string itemsConfigJson)
		{
			string componentId = string.Empty;
			// Lower-casing lets "Form" or "GRID" match the "form" comparison below; a null type
			// throws here.
			type = type.ToLower();
			if (tabIndex >= 0)
			{
				ILayoutMetaData layout = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(layoutName, SessionContext);
				if (layout == null)
					throw new Exception(S._S("GetDetailTabToolbar: business object layout not found: {0}", layoutName));
				var panelDef = LayoutDef.GetLayoutPanelDef(layout, viewName, tabIndex);
				if (panelDef.ChildPanel == null)
					throw new Exception(S._S("GetDetailTabToolbar: child tab {0} is not found in view {1} in layout {2}", tabIndex, viewName, layoutName));
				// A detail-tab toolbar is keyed by the tab's parent view table, the type, the
				// layout and the object. For example, type "detail" gives
				// "ParentRef:detailToolbar:LayoutName:tableRef".
				componentId = string.Format("{0}:{1}Toolbar:{2}:{3}", panelDef.ChildPanelParentView.TableRef, type, layoutName, tableRef);
			}
			else
			{
				ILayoutMetaData layout = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(layoutName, SessionContext);
				IListViewMetaData listView = WorkspaceDef.FindDefaultListView(layout);
				if (type == "form")
				{
					IFormViewMetaData formView = null;
					if (viewName == null)
					{
						formView = WorkspaceDef.FindFormViewByObjectId(layout, listView, tableRef, false, SessionContext);
					}
					else
					{
						// With an explicit viewName, the last view with that name wins, because
						// the loop has no break. That view must be a form view, or the cast
						// throws.
						foreach (IViewMetaData view in layout.Views)
						{
							if (view.Name == viewName)
								formView = (IFormViewMetaData)view;
						}
					}
					
					// Form and grid keys end with a trailing colon and no object part:
					// "tableRef:formToolbar:MainFormName:" or "tableRef:gridToolbar:GridName:".
					// Any type other than "form" takes the grid branch.
					componentId = string.Format("{0}:{1}Toolbar:{2}:", tableRef, type, formView.MainFormName);
				}
				else
				{
					componentId = string.Format("{0}:{1}Toolbar:{2}:", tableRef, type, listView.GridName);
				}
			}
			// Stores the JSON string as-is under the key built above.
			StateManager.SaveComponentState(SessionContext, componentId, itemsConfigJson);
		}

		[WebMethod]
		public ObjectToolbarRefData GetViewToolbarLayout(string tableRef, string layoutName, string viewName, int tabIndex, string type)
		{
			ObjectToolbarRefData result = new ObjectToolbarRefData();
			type = type.ToLower();
			try
			{
				if (tabIndex >= 0)
				{
					// A detail tab's toolbar comes from the layout and tab index alone; tableRef
					// and type are not used on this path.
					result.toolbarDef = ObjectToolbarDef.GetDetailTabToolbar(layoutName, viewName, tabIndex, null, SessionContext);
				}
				else
				{
					ILayoutMetaData layout = null;
					if(!string.IsNullOrEmpty(layoutName))
						layout = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(layoutName, SessionContext);

					if (layout == null)
					{
						// A missing layout or default list view returns an empty result rather
						// than an error.
						return result;
					}
					IListViewMetaData listViewMetaData = WorkspaceDef.FindDefaultListView(layout);
					if (listViewMetaData == null)
					{
						return result;
					}

					if (type == "form")
					{
						IFormViewMetaData view = null;
						if (viewName == null)
						{
							view = WorkspaceDef.FindFormViewByObjectId(layout, listViewMetaData, tableRef, false, SessionContext);
						}
						else
						{
							foreach (IViewMetaData item in layout.Views)
							{
								if (item.Name == viewName)
								{
									view = (IFormViewMetaData)item;
								}
							}
						}
						result.toolbarDef = WorkspaceDef.GetFormToolbarDefinition(view, listViewMetaData, SessionContext);
					}
					// Only "form" and "grid" fill toolbarDef; any other type leaves it unset.
					if (type == "grid")
					{

						result.toolbarDef = WorkspaceDef.GetGridToolbarDefinition(listViewMetaData, layout.TableRef, SessionContext);
					}
				}
			}
			catch (Exception)
			{
				//return empty definition
				;
			}

			// Because every exception is caught, the caller always gets a result, with toolbarDef
			// unset if anything failed.
			return result;
		}

		[WebMethod(Description = "Save a rappid UI diagram for a specific quick action")]
		public QuickActionMetaData SaveQuickActionDiagramDef(string diagramDef,
			string actionId)
		{
			this.SessionAssert();
			// Each diagram call opens its own connection and disposes it when the diagram service
			// returns.
			using (Connection conn = new Connection(SessionContext))
			{
				QuickActionsDiagramService qad = new QuickActionsDiagramService(this.SessionContext, conn);
				return qad.SaveQuickActionDiagramDef(diagramDef, actionId);
			}
		}

		[WebMethod(Description = "Retrieve serialized rappid UI diagram for a specific quick action ")]
		public string GetActionDiagram(string actionId)
		{
			this.SessionAssert();
			using (Connection conn = new Connection(SessionContext))
			{
				QuickActionsDiagramService qad = new QuickActionsDiagramService(this.SessionContext, conn);
				return qad.GetQuickActionDiagram(actionId);
			}
		}

		[WebMethod]
		public object SaveQuickActionDefinition(string jsonDef, string otherTableRef)
		{			
			SessionAssert();

			ChangeLogger.SetTxIdInSessionContext(SessionContext);
			// The JSON is turned into the action config, its translations and any attachments
			// marked for deletion.
			QuickActionsController.ConfigWrapper _def = QuickActionsController.DeserializeAction(jsonDef, otherTableRef, SessionContext);

			// Template items first get their group name mapped back to the stored name and their
			// GroupName translations filled in.
			if(_def.config.ActionType == "TemplateItem")
			{
				HandleGroupName(_def);
			}
			
			QuickActionMetaData c = _def.config;
			// SpecifyKind only relabels the value as UTC; the clock time itself is not converted.
			c.LastModified = DateTime.SpecifyKind(c.LastModified, DateTimeKind.Utc);
			SystemActionDef.GetRuntimeInstance(c);

			// An action counts as new when its Id is null, empty or the string form of Guid.Empty.
			bool isNew = string.IsNullOrEmpty(c.Id) || c.Id ==  Guid.Empty.ToString();
				if (isNew)
				{
					if (!SystemPermissionController.CanCreateObject(SystemModule.QuickAction, SessionContext))
					{
						throw new UserInterfaceException(S._E("You are not allowed to Create New Quickaction."));
					}
				}
				else
				{
					// For an update, rights are taken from the stored action's owner; the
					// null-conditional gives a null owner if the stored action is not found. Here
					// Delete rights alone are not enough, unlike in ToggleAction.
					SystemPermissionSecurityRights rights = SystemPermissionController.GetObjectSecurityRight(SystemModule.QuickAction, SessionContext, QuickActionsController.GetActionDefinition(c.Id, SessionContext)?.OwnerId);
					if (!rights.Edit && !rights.GlobalEdit)
					{
						throw new Exception(S._S("You are not allowed to perform this operation."));
					}
				}

				// Publishing rights for the chosen role scopes are checked on both create and
				// update.
				if (!QuickActionsController.CheckActionPublishPermissions(c.RoleScopes, SessionContext))
				{
					throw new Exception(S._S("You are not allowed to publish to selected roles."));
				}

				// Template items and internal actions skip the name check; a true result from
				// CheckActionNameUniqueness means another action already uses the name.
				if (!(c is ITemplateItemActionMetaData)) {
					if (!c.IsInternal && QuickActionsController.CheckActionNameUniqueness(c, SessionContext, null))
					{
						throw new UserInterfaceException(S._E("There is already action with name {0}. Please change the name.", c.Name));
					}
				}
				if (isNew)
				{
                    // The owner is set only on create, so an update keeps whatever OwnerId the
                    // incoming config carries.
                    c.OwnerId = this.AppUser;
                    QuickActionsController.CreateQuickAction(c, otherTableRef, SessionContext);
				}
				else
				{
					if (c.CreatedDateTime.HasValue)
			{
						c.CreatedDateTime = DateTime.SpecifyKind(c.CreatedDateTime.Value, DateTimeKind.Utc);
			}

					QuickActionsController.UpdateQuickAction(c, otherTableRef, SessionContext);
				}

				// Translations are saved after the create or update, under c.Id.
				QuickActionsController.SaveTranslations(c.Id.ToString(), _def.translations, SessionContext);

				// Attachments removed in the editor are deleted only after the action itself has
				// been saved.
				if (_def.deletedFiles != null)
					_def.deletedFiles.ForEach(r => QuickActionsController.DeleteEmailAttachment(r, SessionContext));				
							
				return new { Id = c.Id, GroupName = c.GroupName };
			}

			/// <summary>
			/// For a non-en-US user, the submitted GroupName is the localized label. It is matched
			/// against Item2 of the category tuples and swapped for Item1, and the label is kept in
			/// nonEnglishGroupName. For example, culture "de-DE" with GroupName "Allgemein" and
			/// tuple ("General", "Allgemein") gives GroupName "General" and nonEnglishGroupName
			/// "Allgemein". With no match, GroupName stays as sent and nonEnglishGroupName stays
			/// null.
			/// </summary>
			private void HandleGroupName(QuickActionsController.ConfigWrapper cfg)
			{
				string groupNameText = "GroupName";
				string nonEnglishGroupName = null;
				// The session's language pack name is the culture compared with "en-US"
				// throughout.
				string cultureName = SessionContext.LanguagePack();
				if (cultureName != "en-US")
				{
					List<int> notTranslated = new List<int>();
					List<Tuple<string, string>> activeCategories = QuickActionsController.GetQuickActionCategoriesWithTranslations(cfg.config.TableRef, SessionContext);
					string id = cfg.config.GroupName;

					foreach (Tuple<string, string> tute in activeCategories)
					{
						if (tute.Item2 == id)
						{
							cfg.config.GroupName = tute.Item1;
							nonEnglishGroupName = tute.Item2;
							break;
						}
					}
				}
				FieldTranslation transHolder = cfg.translations.FirstOrDefault(x => x.FieldName == groupNameText);

				if (cultureName != "en-US")
				{

					Translation enTrans = new Translation()
					{
						Culture = "en-US",
						Value = cfg.config.GroupName
					};

					Translation foreignTrans = new Translation()
					{
						Culture = cultureName,
						Value = nonEnglishGroupName
					};

					// With no existing GroupName entry, a new one is added holding the en-US value
					// and the user's culture value.
					if (transHolder == null)
					{
						FieldTranslation newHolder = new FieldTranslation()
						{
							FieldName = groupNameText,
							Translations = new List<Translation>()
						{
							enTrans, foreignTrans
						}
						};
						cfg.translations.Add(newHolder);
					}
					else
					{
						// Missing cultures are added first, and then both values are overwritten,
						// so existing translations are also replaced with the mapped names.
						if (!transHolder.Translations.Any(x => x.Culture == "en-US"))
							transHolder.Translations.Add(enTrans);
						if (!transHolder.Translations.Any(x => x.Culture == cultureName))
							transHolder.Translations.Add(foreignTrans);
						enTrans = transHolder.Translations.FirstOrDefault(x => x.Culture == "en-US");
						enTrans.Value = cfg.config.GroupName;
						foreignTrans = transHolder.Translations.FirstOrDefault(x => x.Culture == cultureName);
						foreignTrans.Value = nonEnglishGroupName;
					}
				}
				else
				{
					// For en-US, an existing GroupName entry is left alone. Otherwise a new one is
					// created with the same cultures as the first translation entry and null
					// values, or with no cultures if there are no entries.
					if (transHolder == null)
					{
						FieldTranslation enFieldNameTrans = cfg.translations.FirstOrDefault();
						FieldTranslation newHolder = new FieldTranslation()
						{
							FieldName = groupNameText,
							Translations = new List<Translation>()
                        };

						if (enFieldNameTrans != null)
                        foreach (Translation t in enFieldNameTrans.Translations)
						{
							newHolder.Translations.Add(new Translation()
							{
								Culture = t.Culture,
								Value = null
							});
						}

						cfg.translations.Add(newHolder);
					}
				}
			}

			[WebMethod]
			public object SaveBusinessRuleDef(Dictionary<string, object> jsonDef, string otherTableRef)
			{
				SessionAssert();

				// jsonDef["config"] must be a dictionary, or the cast throws.
				Dictionary<string, object> config = (Dictionary<string, object>)jsonDef["config"];
				if (config.ContainsKey("ActionType") && (string)config["ActionType"] == "Composite")
				{
					if (config.ContainsKey("actions"))
					{
						// Each SendEmail sub-action of a composite is replaced in place in the
						// same array that config holds, so the change reaches jsonDef without
						// reassigning it. otherTableRef serves as both table arguments.
						object[] items = config["actions"] as object[];
						if (items != null)
						{
							for (int i = 0; i < items.Length; i++)
							{
								var obj = (Dictionary<string, object>)items[i];
								if (obj.ContainsKey("ActionType") && obj["ActionType"].Equals("SendEmail"))
								{
									items[i] = ActionController.ParseEmailExpressions(otherTableRef, otherTableRef, obj, this.SessionContext);
								}
							}
						}
					}
				}
				else if (config.ContainsKey("ActionType") && config["ActionType"].Equals("SendEmail"))
				{
					// A single SendEmail action is replaced as a whole in jsonDef before it is
					// serialized.
					jsonDef["config"] = ActionController.ParseEmailExpressions(otherTableRef, otherTableRef, config, this.SessionContext);
				}

				// The edited dictionary is serialized back to JSON and then passes through the
				// same DeserializeAction as SaveQuickActionDefinition.
				QuickActionsController.ConfigWrapper _def = QuickActionsController.DeserializeAction(JsonConvert.SerializeObject(jsonDef, new KeyValuePairConverter()), otherTableRef, SessionContext);
				
				QuickActionMetaData a = _def.config;
				a.LastModified = DateTime.SpecifyKind(a.LastModified, DateTimeKind.Utc);

				//update rule definition
				string tableRef = _def.businessRuleConfig.tableRef;
				string ruleName = _def.businessRuleConfig.ruleName;
				// The rule is only updated when both tableRef and ruleName are present and the
				// rule is found; otherwise the parsed action is just returned.
				if (!string.IsNullOrEmpty(tableRef) && !string.IsNullOrEmpty(ruleName))
				{
					BusinessRuleDef rule = getBusinessRuleDefinition(tableRef, ruleName) as BusinessRuleDef;
					if (rule != null)
					{
						// The parsed action replaces the rule's action definition before the rule
						// is stored.
						rule.ActionDefinition = a;
						//update user data in session context
						BusinessRule.UpdateUserBusinessRule(SessionContext, rule);
					}
				}

				return new { Id = a.Id, GroupName = a.GroupName };
			}

			[WebMethod(Description="Return possible field's values or functions list")]
			public List<Array> GetFieldsValuesList(string ObjectId, string Field, string FieldValue)
			{						
				SessionAssert();

				// A value starting with "$" asks for functions rather than field values, evaluated
				// in the search context.
				if (FieldValue.StartsWith("$"))
				{
					return SearchController.GetFunctionsList(ObjectId, Field, FieldValue, EvalContext.Search);					
				}

				// Field values are capped at 500 results.
				return SearchController.GetFieldsValuesList(ObjectId, Field, FieldValue, SessionContext, null, true, null, 500);
			}

			/// <summary>
			/// Orders link rows by their first element as a string. If either element is null, it
			/// returns 0 when both are null and 1 otherwise.
			/// </summary>
			private static int CompareArrays(Array x, Array y)
			{
				string objectRefOfX = (string)x.GetValue(0), objectRefOfY = (string)y.GetValue(0);
				if (objectRefOfX == null || objectRefOfY == null)
					return (objectRefOfX == objectRefOfY ? 0 : 1);
                return objectRefOfX.CompareTo(objectRefOfY);
            }

			[WebMethod(Description = "Return possible link field's values or functions list")]
			public List<Array> GetLinkFieldValuesList(string ObjectId, string Field, string FieldValue)
			{
				int maxResults = 100;
				SessionAssert();
				// The field must be a link field: its Link gives the linked table and that table's
				// id field.
				var fieldMetadata = DataLayer.TableExtension.FindObjectField(DataLayer.Meta.Readonly.Get<ITableMetaData>(ObjectId, SessionContext), Field);
				string linkTableRef = fieldMetadata.Link.LinkTableRef;
				string idField = fieldMetadata.Link.LinkIdFieldRef;
				ITableMetaData linkTable = DataLayer.Meta.Readonly.Get<ITableMetaData>(linkTableRef, SessionContext);
				var isFullTextIndexed = ServiceControllerBase.IsTableFullTextIndexed(linkTable, SessionContext);
				var displayField = linkTable.DisplayFieldRef;
				var additionalFieldToSearch = "";
				var searchFirstOnly = false;
				if (!isFullTextIndexed)
				{
					// for fast query let's run search on first prefix-indexed col alway, and field to search with '=='
					additionalFieldToSearch = displayField;
					searchFirstOnly = true;
				}

				LinkFieldController lfc = new LinkFieldController(this.SessionContext);
				AutocompleteResultData prompts = lfc.GetLinkFieldPrompts(ObjectId,
																		 linkTableRef, 
																		 FieldValue, 
																		 maxResults, 
																		 searchFirstOnly,
																		 additionalFieldToSearch, 
																		 false, 
																		 idField, 
																		 null);
				
				if (prompts.totalRows == 0)
				{
					return new List<Array>();
				}

				string keyRef = prompts.keyRef;
				string keyOverride = keyRef;
				string base1 = "";
				bool isDisplayField = false;

				// Chooses which column becomes the displayed label. Among the returned fields
				// other than the key, the table's display field is preferred, then the first
				// non-key field, and the key itself is used only when there is at most one field.
				// For example, with key "RecId", fields [RecId, Code, Name] and display field
				// "Name", base1 becomes "Code", the loop then stops at "Name", and the label is
				// Name.
				if (prompts.metaData.Count > 1)
				{
					foreach (TypedDisplayField item in prompts.metaData)
					{
						if (item.FieldRef != keyRef)
						{
							if (string.IsNullOrEmpty(base1))
								base1 = item.FieldRef;
							if (item.FieldRef == displayField)
							{
								isDisplayField = true;
								break;
							}
						}
					}
				}
				if (isDisplayField)
				{
					keyOverride = displayField;
				}
				else if (!string.IsNullOrEmpty(base1))
				{
					keyOverride = base1;
				}
				
				Dictionary<string, string> data = new Dictionary<string, string>();
				int linksCount = 0;
				foreach (Dictionary<string, object> row in (List<Dictionary<string, object>>)prompts.data)
				{
					// Caps the rows at maxResults even if the controller returns more.
					if (linksCount >= maxResults)
						break;

					linksCount++;
					// Builds key-to-label pairs; Dictionary.Add throws if the same key value
					// appears twice.
					data.Add(row[keyRef].ToString(), row[keyOverride].ToString());
				}

				List<Array> metaD = data.Select(item => new[] {item.Key, item.Value}).Cast<Array>().ToList();
				// The sort uses element 0, so pairs come back ordered by key, not by label.
				metaD.Sort(CompareArrays);

				return metaD;
			}

			[WebMethod(Description = "Return IPCm voice application names")]
			public object GetVoiceApplications()
			{
				SessionAssert();
				// Returns the voice application names with no further processing.
				return QuickActionsController.GetVoiceApplications(this.SessionContext);
			}

			[WebMethod (Description = "checks for valid remote control credentials")]
			public RemoteControlValidationResult ValidateRemoteControlCredentials ()
			{
				SessionAssert();
				// Passes the controller's validation result straight back to the client.
				RemoteControlValidationResult remoteControlValidationResult = RemoteControlController.ValidateRemoteControlCredentials (this.SessionContext);
				return remoteControlValidationResult;
			}

			[WebMethod(Description = "Get List of Saved Searches for a particular ID")]
            public SearchList GetSavedSearchList(string ObjectId)
            {                                
                // Returns the saved-search list for the given object id as the search controller
                // builds it.
                return SearchController.GetSearchList(ObjectId, this.SessionContext);
			}
			[WebMethod(Description = "Returns UI data Merge Records QA")]
			public List<string> GetMergeActionUIData(string id1, string id2)
			{
				SessionAssert();
				
				string cIName;
				List<string> cINames = new List<string>();
				
				// Names are looked up through GetCIName and returned in argument order, [id1,
				// id2].
				string OriginalChangeIdName = GetCIName(SessionContext, id1);
				cIName = OriginalChangeIdName;			
				cINames.Add(cIName);
				string FirstDuplicateChangeIdName = GetCIName(SessionContext, id2);
				cIName = FirstDuplicateChangeIdName;
				cINames.Add(cIName);
				return cINames;
			}
	}
}
