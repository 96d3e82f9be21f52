/*
 * Reads, edits, clones, deletes and reorders the workspace tabs stored on each role's window
 * options, for both the desktop and the mobile lists. The two Load methods flatten workspaces into
 * string-array rows whose column layout depends on workspace type. Every write method fetches the
 * writable RoleWindowOptions, changes its list in memory, and then calls
 * UpdateWorkspaceAndChangeLogForRole. That call persists the record and writes a change log entry
 * holding before and after snapshots. Tab titles act as keys within one list, so add and update
 * refuse duplicates.
 */
using DataLayer;
using static DataLayer.Meta;
using DataLayer.Modularization;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.StandardizedMetadata;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SaaS.WebUI.AdminUI.Controllers
{
	internal static partial class UserInterfaceController
	{
		public static List<string[]> LoadUserInterfacesByRole(ISessionContext session)
		{
			List<string> disabledDashboards = ModuleMetaDataFilter.Instance.GetDisabledDashboards(session).ToList();
			List<string[]> result = new List<string[]>();
			// The counter runs across all roles and is used for both the id and order columns, so
			// two roles with two tabs each give "1" to "4".
			int tempOrderIndex = 0;
			foreach (IRoleWindowOptions rwo in Readonly.GetAll<IRoleWindowOptions>(session, null))
			{
				foreach (IWorkspaceConfig wc in rwo.Workspaces)
				{
					// The display name depends only on the role, yet it is looked up again for
					// each workspace.
					string roleDisplayName = UserInterfaceController.GetRoleDisplayName(rwo.RoleID, session);
					Dictionary<string, object> dictionary = JsonReadWrite.JsonObject.JsonToDictionary(wc.jsonConfig);
					tempOrderIndex++;
					string id = tempOrderIndex.ToString(CultureInfo.InvariantCulture);
					string orderIndex = tempOrderIndex.ToString(CultureInfo.InvariantCulture);
					string visibility = wc.tabVisible ? "Visible" : "Unvisible";
					string objectRef;
					string defaultSearchId;
					switch (wc.workspaceType)
					{
					case "ObjectWorkspace":
					{
						// Object workspaces need "layout" and "objectRef" in their JSON; the
						// dictionary indexer throws KeyNotFoundException if either key is missing.
						string layout = dictionary["layout"].ToString();
						objectRef = dictionary["objectRef"].ToString();
						defaultSearchId = (dictionary.ContainsKey("defaultSearchId") ? dictionary["defaultSearchId"].ToString() : string.Empty);
						// Only object rows have a tenth column, the default search id, which is
						// empty when absent.
						string[] row = new string[10]
						{
							id,
							orderIndex,
							wc.tabTitle,
							"Object Workspace",
							layout,
							objectRef,
							rwo.RoleID,
							roleDisplayName,
							visibility,
							defaultSearchId
						};
						result.Add(row);
						break;
					}
					case "dashboard":
					{
						// A dashboard is dropped when its tab title exactly matches a disabled
						// dashboard name. The counter has already advanced, so later rows skip a
						// number.
						bool isDisabled = disabledDashboards.Any((string dd) => dd.Equals(wc.tabTitle));
						string tags;
						if (!isDisabled)
						{
							tags = dictionary["tags"].ToString();
							string[] row;
							// The fifth column carries the tags, and the object reference column
							// is null.
							row = new string[9]
							{
								id,
								orderIndex,
								wc.tabTitle,
								"Dashboard",
								tags,
								null,
								rwo.RoleID,
								roleDisplayName,
								visibility
							};
							result.Add(row);
						}
						break;
					}
					default:
					{
						// Other workspace types tolerate missing keys and leave those columns
						// null.
						objectRef = (dictionary.ContainsKey("objectRef") ? dictionary["objectRef"].ToString() : null);
						string tags = dictionary.ContainsKey("tags") ? dictionary["tags"].ToString() : null;
						string[] row = new string[9]
						{
							id,
							orderIndex,
							wc.tabTitle,
							wc.workspaceType,
							tags,
							objectRef,
							rwo.RoleID,
							roleDisplayName,
							visibility
						};
						result.Add(row);
						break;
					}
					}
				}
			}
			return result;
		}
		public static List<string[]> LoadMobileInterfacesByRole(ISessionContext session)
		{
			List<string[]> result = new List<string[]>();
			int tempOrderIndex = 0;
			// Roles with no mobile list are skipped, and only object workspaces are listed; the
			// counter works as in the desktop method.
			foreach (IRoleWindowOptions roleOptions in from rwo in Readonly.GetAll<IRoleWindowOptions>(session, null)
				where rwo.MobileWorkspaces != null
				select rwo)
			{
				string roleDisplayName = UserInterfaceController.GetRoleDisplayName(roleOptions.RoleID, session);
				foreach (IWorkspaceConfig workspace in from wc in roleOptions.MobileWorkspaces
					where wc.workspaceType == "ObjectWorkspace"
					select wc)
				{
					tempOrderIndex++;
					string id = tempOrderIndex.ToString(CultureInfo.InvariantCulture);
					string orderIndex = tempOrderIndex.ToString(CultureInfo.InvariantCulture);
					Dictionary<string, object> dictionary = JsonReadWrite.JsonObject.JsonToDictionary(workspace.jsonConfig);
					string layout = dictionary["layout"].ToString();
					string objectRef = dictionary["objectRef"].ToString();
					// Mobile rows add an eleventh column, the object name, which must be present
					// in the JSON.
					string objectName = dictionary["objectName"].ToString();
					string defaultSearchId = dictionary.ContainsKey("defaultSearchId") ? dictionary["defaultSearchId"].ToString() : string.Empty;
					string[] row = new string[11]
					{
						id,
						orderIndex,
						workspace.tabTitle,
						"Object Workspace",
						layout,
						objectRef,
						roleOptions.RoleID,
						roleDisplayName,
						workspace.tabVisible ? "Visible" : "Unvisible",
						defaultSearchId,
						objectName
					};
					result.Add(row);
				}
			}
			return result;
		}
		public static IWorkspaceConfig GetWorkspaceConfig(string roleId, string tabTitle, bool isMobile, ISessionContext session)
		{
			IRoleWindowOptions rwo = Readonly.Get<IRoleWindowOptions>(roleId, session, null);
			// Gives the first tab in the chosen list with that title, or null if none matches.
			return (from wc in isMobile ? rwo.MobileWorkspaces : rwo.Workspaces
				where wc.tabTitle == tabTitle
				select wc).FirstOrDefault<IWorkspaceConfig>();
		}
		public static void UpdateWorkspaceConfig(string roleId, string tabTitle, WorkspaceConfig wc, bool isMobile, ISessionContext session)
		{
			bool found = false;
			RoleWindowOptions roleWindowOptions = DataLayer.Meta.Writable.Get<RoleWindowOptions>(roleId, session, null);
			List<WorkspaceConfig> workspaces = isMobile ? roleWindowOptions.MobileWorkspaces : roleWindowOptions.Workspaces;
			// Because the loop finishes before anything is saved, a duplicate title throws and
			// nothing is persisted. Keeping the same title is allowed, because the first branch
			// matches the old tab before the duplicate test.
			for (int i = 0; i < workspaces.Count; i++)
			{
				if (workspaces[i].tabTitle == tabTitle)
				{
					workspaces[i] = wc;
					found = true;
				}
				else if (workspaces[i].tabTitle == wc.tabTitle)
				{
					// Renaming tab "A" to "B" throws here if another tab is already titled "B".
					throw new ApplicationException("Tab title must be unique");
				}
			}
			if (found)
			{
				UserInterfaceController.UpdateWorkspaceAndChangeLogForRole(roleId, roleWindowOptions, session);
				return;
			}
			throw new ApplicationException("Tab to update wasn't found");
		}
		public static void AddNewWorkspaceConfig(string roleId, WorkspaceConfig wc, bool isMobile, ISessionContext session)
		{
			RoleWindowOptions roleWindowOptions = DataLayer.Meta.Writable.Get<RoleWindowOptions>(roleId, session, null);
			// Only the mobile list is created on demand; the desktop list is used as fetched.
			if (isMobile && roleWindowOptions.MobileWorkspaces == null)
			{
				roleWindowOptions.MobileWorkspaces = new List<WorkspaceConfig>();
			}
			List<WorkspaceConfig> workspaces = isMobile ? roleWindowOptions.MobileWorkspaces : roleWindowOptions.Workspaces;
			if (workspaces.Any((WorkspaceConfig t) => t.tabTitle == wc.tabTitle))
			{
				throw new ApplicationException("Tab title must be unique");
			}
			workspaces.Add(wc);
			UserInterfaceController.UpdateWorkspaceAndChangeLogForRole(roleId, roleWindowOptions, session);
		}
		private static void UpdateWorkspaceAndChangeLogForRole(string roleId, RoleWindowOptions rwo, ISessionContext session)
		{
			// Both snapshots and the update share one connection. The old XML must be read before
			// Update runs, or both snapshots would show the new state.
			using (Connection connection = new Connection(session))
			{
				AppDesignRoleController appDesignRoleController = new AppDesignRoleController();
				System.Xml.Linq.XElement oldXml = DataLayer.MetadataStandardizer.NativeToStandard(appDesignRoleController.GetRoleWritable(roleId, session, connection));
				DataLayer.Meta.Writable.Update<RoleWindowOptions>(rwo, session, connection);
				System.Xml.Linq.XElement newXml = DataLayer.MetadataStandardizer.NativeToStandard(appDesignRoleController.GetRoleWritable(roleId, session, connection));
				DataLayer.ChangeLogState[] changeLogs = new DataLayer.ChangeLogState[]
				{
					new DataLayer.ChangeLogState
					{
						// Each save is logged as an update ("U") of the role, even when a tab was
						// added or deleted.
						ToLog = true,
						OpType = "U",
						ObjectId = roleId,
						ObjectType = MetadataType.Role.ToString(),
						OldXml = oldXml,
						NewXml = newXml
					}
				};
				ChangeLogger.LogChangeLog(session, connection, changeLogs);
			}
		}
		public static void DeleteWorkspaceConfig(string roleId, string tabTitle, bool isMobile, ISessionContext session)
		{
			RoleWindowOptions roleWindowOptions = DataLayer.Meta.Writable.Get<RoleWindowOptions>(roleId, session, null);
			List<WorkspaceConfig> workspaces = isMobile ? roleWindowOptions.MobileWorkspaces : roleWindowOptions.Workspaces;
			// When the mobile list is null, nothing is removed and the role is still saved and
			// logged.
			if (workspaces != null)
			{
				WorkspaceConfig workspaceConfig = workspaces.FirstOrDefault((WorkspaceConfig t) => t.tabTitle == tabTitle);
				if (workspaceConfig != null)
				{
					workspaces.Remove(workspaceConfig);
				}
				else
				{
					throw new ApplicationException("Workspace is not found");
				}
			}
			UserInterfaceController.UpdateWorkspaceAndChangeLogForRole(roleId, roleWindowOptions, session);
		}
		public static WorkspaceConfig GetClonedWorkspaceConfig(string roleId, string tabTitle, ISessionContext session)
		{
			WorkspaceConfig workspaceConfig = null;
			// The base title for the clone: cloning "Home" gives "NewTopLevelTab_ClonedFromHome".
			string newTitle = string.Format(CultureInfo.InvariantCulture, "NewTopLevelTab_ClonedFrom{0}", new object[]
			{
				tabTitle
			});
			HashSet<string> existingClonedTitles = new HashSet<string>();
			RoleWindowOptions roleWindowOptions = DataLayer.Meta.Writable.Get<RoleWindowOptions>(roleId, session, null);
			// Only the desktop list is searched, both for the source tab and for titles already
			// taken.
			foreach (WorkspaceConfig workspace in roleWindowOptions.Workspaces)
			{
				if (workspace.tabTitle == tabTitle)
				{
					workspaceConfig = workspace;
				}
				else if (workspace.tabTitle.IndexOf(newTitle) == 0)
				{
					existingClonedTitles.Add(workspace.tabTitle);
				}
			}
			// Once any title starts with the base, a numeric suffix from _2 upwards is tried until
			// no tab has that exact title. With only the base title taken, the result is "…_2"; if
			// "…_2" is taken as well, it is "…_3".
			if (existingClonedTitles.Count > 0)
			{
				bool titleTaken = true;
				int suffix = 2;
				string candidateTitle = newTitle;
				while (titleTaken)
				{
					candidateTitle = newTitle + "_" + suffix;
					titleTaken = false;
					foreach (WorkspaceConfig workspace in roleWindowOptions.Workspaces)
					{
						titleTaken = (titleTaken || workspace.tabTitle == candidateTitle);
					}
					suffix++;
				}
				newTitle = candidateTitle;
			}
			if (workspaceConfig == null)
			{
				throw new ApplicationException("Workspace is not found");
			}
			// The fetched config itself is retitled and returned. Nothing is saved here, so the
			// caller must add it, for example through AddNewWorkspaceConfig.
			workspaceConfig.tabTitle = newTitle;
			if (workspaceConfig.workspaceType == "ObjectWorkspace")
			{
				Dictionary<string, object> dictionary = JsonReadWrite.JsonObject.JsonToDictionary(workspaceConfig.jsonConfig);
				// An object workspace clone keeps its other settings but loses its object, layout
				// and display, so these must be chosen again.
				dictionary["layout"] = string.Empty;
				dictionary["objectName"] = string.Empty;
				if (dictionary.ContainsKey("display"))
				{
					dictionary.Remove("display");
				}
				dictionary["objectRef"] = string.Empty;
				workspaceConfig.jsonConfig = JsonReadWrite.JsonObject.DictionaryToJson(dictionary);
			}
			return workspaceConfig;
		}
		public static void SaveUserInterfacesOrder(string RoleID, List<OrderedUserInterface> userInterfaces, bool isMobile, ISessionContext session)
		{
			RoleWindowOptions roleWindowOptions = DataLayer.Meta.Writable.Get<RoleWindowOptions>(RoleID, session, null);
			int orderedIndex = 0;
			List<WorkspaceConfig> orderedWorkspaces = new List<WorkspaceConfig>();
			// The input is sorted by orderIndex, so the k-th slot to be reordered receives the
			// k-th tab in that order.
			userInterfaces.Sort((OrderedUserInterface x, OrderedUserInterface y) => x.orderIndex - y.orderIndex);
			List<WorkspaceConfig> workspaces = isMobile ? roleWindowOptions.MobileWorkspaces : roleWindowOptions.Workspaces;
			foreach (WorkspaceConfig wc in workspaces)
			{
				List<OrderedUserInterface> matches;
				// A tab counts as reordered only if its title appears exactly once in the input;
				// any other tab keeps its position.
				bool isOrdered = ((matches = (from ui in userInterfaces
					where ui.tabTitle == wc.tabTitle
					select ui).ToList<OrderedUserInterface>()) != null && matches.Count == 1);
				if (isOrdered)
				{
					// The slot is filled with the next tab from the sorted input, not with the
					// current tab. With [A, B, C] and input B:1, A:2, slots A and B receive B then
					// A, and C stays, giving [B, A, C]. SingleOrDefault throws if the list holds
					// two tabs with that title.
					string titleOfAdding = userInterfaces[orderedIndex].tabTitle;
					WorkspaceConfig workspaceConfig = workspaces.SingleOrDefault((WorkspaceConfig w) => w.tabTitle == titleOfAdding);
					if (workspaceConfig != null)
					{
						orderedWorkspaces.Add(workspaceConfig);
						orderedIndex++;
					}
				}
				else
				{
					orderedWorkspaces.Add(wc);
				}
			}
			// An input title not found in the list leaves a slot unfilled, so the counts differ
			// and nothing is saved.
			if (workspaces.Count != orderedWorkspaces.Count)
			{
				throw new ApplicationException("Unable to save order. Please refresh page and try again");
			}
			if (isMobile)
			{
				roleWindowOptions.MobileWorkspaces = orderedWorkspaces;
			}
			else
			{
				roleWindowOptions.Workspaces = orderedWorkspaces;
			}
			UserInterfaceController.UpdateWorkspaceAndChangeLogForRole(RoleID, roleWindowOptions, session);
		}
	}
}
