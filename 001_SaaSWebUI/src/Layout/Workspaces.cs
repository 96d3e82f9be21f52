/*
 * Builds the workspace lists a desktop role sees, plus helpers for the admin workspace tree.
 * WorkspaceList reads the role's window options metadata and filters it by module.
 * CreateWorkspaceList then turns each configured workspace into a Workspace, skipping hidden and
 * unlicensed ones and deriving an ID. FilterWorkspaceList strips admin-only entries and remaps the
 * employee workspace when needed. When no metadata workspaces exist, it falls back to an XML file
 * under ~/Data; lists are changed in place and the same instances are returned.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using SaaS.WebUI.Context;
using SaaS.WebUI.IoC;
using static SaaS.WebUI.Licensing.License;
using SaaS.WebUI.Management;
using DataLayer;
using DataLayer.Security;
using JsonReadWrite;
using IWorkspaceDefinitions = System.Collections.Generic.IReadOnlyList<HEAT.WebUI.Workspace.WorkspaceDefinition>;

namespace SaaS.WebUI.Layout
{
    public partial class Workspaces
    {
        /// <summary>
        /// Read once at type initialisation: a missing setting gives false, while a value that is
        /// not a boolean string throws during initialisation.
        /// </summary>
        static bool IsCheckPermissionsForWorkspaceEnabled = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CheckPermissionsForWorkspace"]);
        /// <summary>
        /// Check if custom workspace ID starts with any workspace from all workspace list.
        /// </summary>
        /// <param name="workspaceId">Current workspace ID</param>
        /// <param name="isWorkspaceFound">Is workspace found</param>
        /// <param name="rw">Role workspaces</param>
        /// <param name="customWorkspaceId">Custom workspace ID</param>
        /// <returns></returns>
        private static bool CheckCustomWorkspace(string workspaceId, bool isWorkspaceFound, RoleWorkspaces rw, string customWorkspaceId)
        {
            // The prefix search runs only when no match was found yet and the id carries the
            // custom prefix. The id then counts as found if it starts with the ID of any workspace
            // in AllWorkspaces.
            if (!isWorkspaceFound && workspaceId.StartsWith(customWorkspaceId))
            {
                foreach (var workspace in rw.AllWorkspaces)
                {
                    if (workspaceId.StartsWith(workspace.ID))
                    {
                        isWorkspaceFound = true;
                        break;
                    }
                }
            }

            return isWorkspaceFound;
        }

        /// <summary>
        /// Disable Default Permission Page by GC
        /// </summary>
        /// <param name="workspaces"></param>
        /// <param name="context"></param>
        public static void DisableDefaultPermissionByGC(AdminWorkspaces workspaces, ISessionContext context)
        {
            // Any exception, such as a value bool.Parse rejects or a null Tree, is swallowed and
            // the tree is left as it was.
            try
            {
                // The DefaultPermission node is kept only when the EnableEnhancedObjectPermission
                // constant exists and parses as true.
                var gc = DataLayer.GlobalConstants.getGlobalConstantByName("EnableEnhancedObjectPermission", context, true);
                if (gc != null && bool.Parse(gc.Value) == true) return;

                // Walks Administer, then UserAndPermissions, then removes DefaultPermission. The
                // null-conditional calls leave the tree unchanged when a level is missing, and
                // removing a node that was not found just returns false.
                AdminTreeNode administerTreeNode = workspaces.Tree.FirstOrDefault(x => x.id == "Administer");
                AdminTreeNode userAndPermissionsTreeNode = administerTreeNode?.children.FirstOrDefault(x => x.id == "UserAndPermissions");
                userAndPermissionsTreeNode?.children.Remove(userAndPermissionsTreeNode.children.FirstOrDefault(x => x.id == "DefaultPermission"));
            }
            catch (Exception)
            {
                //do nothing
            }
        }

        static string recentWorkspaceKey = "$RecentWorkspace$.";
        static int maxRecent = 20;

        public static RoleWorkspaces WorkspaceList(string desktopName, ISessionContext context)
        {
            RoleWorkspaces list = new RoleWorkspaces();
            // Without a window options entry, module filtering is skipped and control goes to the
            // file fallback.
            IRoleWindowOptions windowOptions = DataLayer.Meta.Readonly.Get<IRoleWindowOptions>(desktopName, context);
            if(windowOptions != null)
            {
                DataLayer.Modularization.ModuleMetaDataFilter.Instance.FilterRoleWindowOptions(windowOptions, context);
            }
            //remove any workspace that is not licensed
            string[] denied = Licensing.License.Controller.GetNotLicensedLayouts(context);
            // Both arrays go to CreateWorkspaceList, where a type listed as licensed is kept even
            // if it is also denied.
            string[] licensed = Licensing.License.Controller.GetLicensedLayouts(context);

            IWorkspaceDefinitions definitions = ApplicationConnector.Instance.WorkspaceDefinitions;
            // AllWorkspaces keeps every created workspace, Workspaces only those visible in the
            // main menu, and MobileWorkspaces the separate mobile configuration; the first two
            // share the same Workspace objects.
            if (windowOptions != null && windowOptions.Workspaces != null && windowOptions.Workspaces.Count > 0)
            {
                list.AllWorkspaces = new List<Workspace>();
                list.Workspaces = new List<Workspace>();
                list.MobileWorkspaces = new List<Workspace>();
                foreach (Workspace workspace in CreateWorkspaceList(windowOptions.Workspaces, denied, licensed, context))
                {
                    if (workspace.VisibleInMainMenu)
                    {
                        list.Workspaces.Add(workspace);
                    }
                    list.AllWorkspaces.Add(workspace);
                }
                // Mobile workspaces get the same hidden and licence checks, but
                // FilterWorkspaceList does not process them.
                var mwl = CreateWorkspaceList(windowOptions.MobileWorkspaces, denied, licensed, context);
                list.MobileWorkspaces.AddRange(mwl);
                return FilterWorkspaceList(list, context);
            }
            else if (File.Exists(HttpContext.Current.Server.MapPath("~/Data/" + desktopName + ".Workspaces.xml")))
            {
                // The XML list is used only when its JoinRule is replace; with any other rule the
                // method returns the RoleWorkspaces created at the top, unfiltered.
                XmlWorkspaceList wl = new XmlWorkspaceList(HttpContext.Current.Server.MapPath("~/Data/" + desktopName + ".Workspaces.xml"), ManagementInstance.GetConfiguration(context.ApplicationID()).Status);
                if (wl.JoinRule == "replace")
                {
                    return FilterWorkspaceList(wl.Workspaces, context);
                }
            }
            return list;
        }

        public static AdminWorkspaces AdminWorkspaceList(string roleName, ISessionContext context)
        {
            // Without a role file, the result is an AdminWorkspaces whose fields are all unset.
            if (File.Exists(HttpContext.Current.Server.MapPath("~/Data/" + roleName + ".Workspaces.xml")))
            {
                var ws = new XmlAdminWorkspaceList(HttpContext.Current.Server.MapPath("~/Data/" + roleName + ".Workspaces.xml"), context);
                return ws.AdminWorkspaces;
            }

            return new AdminWorkspaces();
        }

        /// <summary>
        /// Turns workspace configurations into Workspace models in input order, skipping those
        /// whose hidden expression evaluates true or whose type fails the licence check. A null
        /// input gives an empty list.
        /// </summary>
        private static List<Workspace> CreateWorkspaceList(IEnumerable<IWorkspaceConfig> workspaceConfigs, string[] denied, string[] licensed, ISessionContext context)
        {
            List<Workspace> workspaceList = new List<Workspace>();
            List<string> unSingleableWorkspaceIds = new List<string>();
            if (workspaceConfigs != null)
            {
                foreach (IWorkspaceConfig config in workspaceConfigs)
                {
                    // The expression result goes through Convert.ToBoolean, so it must be a
                    // boolean or a convertible value such as the strings true or false.
                    if (config.HiddenExpression != null && Convert.ToBoolean(DataLayer.ExpressionEvalContext.GetValue(config.HiddenExpression, null, null, context, null))) continue;
                    string ID = "";
                    string layoutName = "";
                    Dictionary<string, object> configuration;
                    // An empty or null jsonConfig yields an empty dictionary, so the later
                    // ContainsKey checks have a dictionary to test.
                    if (string.IsNullOrEmpty(config.jsonConfig))
                        configuration = new Dictionary<string, object>();
                    else
                        configuration = JsonObject.JsonToObject<Dictionary<string, object>>(config.jsonConfig);
                    string wt = config.workspaceType;

                    // A type is kept when nothing is denied, when it is not in denied, or when it
                    // is in licensed. Example: a type X in both denied and licensed is kept; X in
                    // denied only is dropped.
                    if (
                            (denied.Length == 0) ||
                            (Array.FindIndex(denied, r => r == wt) <= -1) ||
                            (Array.FindIndex(licensed, r => r == wt) >= 0)
                        )
                    {
                        // Object and change workspaces take their ID from objectRef and their
                        // layout from layout; the casts throw if a value is not a string. Calendar
                        // IDs are the type, a hash and the calendar name. Other IDs are the type,
                        // a hash and the title with spaces turned into hyphens, e.g. type Report
                        // and title Open Items give Report#Open-Items; a null tabTitle throws.
                        if (wt == "ObjectWorkspace" || wt == "ChangeWorkspace")
                        {
                            if (configuration.ContainsKey("layout"))
                            {
                                layoutName = (string)configuration["layout"];
                            }
                            if (configuration.ContainsKey("objectRef"))
                            {
                                ID = (string)configuration["objectRef"];
                            }
                        }
                        else if (wt == "CalendarWorkspace")
                        {
                            ID = config.workspaceType + "#" + (configuration.ContainsKey("calendarName") ? configuration["calendarName"]?.ToString() : null);
                        }
                        else
                        {
                            string title = config.tabTitle;
                            title = title.Replace(' ', '-');
                            ID = config.workspaceType + "#" + title;
                        }

                        // The first configuration of a type with a Single key gets the shared ID
                        // made of the type and a hash, and the type is recorded. Later Single
                        // configurations of that type keep their derived ID.
                        if (configuration.ContainsKey("Single") && !unSingleableWorkspaceIds.Contains(wt))
                        {
                            ID = wt + "#";
                            unSingleableWorkspaceIds.Add(wt);
                        }

                        // Behavior is always single, and RecentList, Default and Searchable are
                        // always false here; the rest comes from the tab settings and the parsed
                        // configuration.
                        Workspace workspace = new Workspace
                        {
                            ID = ID,
                            LayoutName = layoutName,
                            Name = config.tabTitle,
                            Profile = config.workspaceType,
                            RecentList = false,
                            Default = false,
                            VisibleInMainMenu = config.tabVisible,
                            Behavior = "single",
                            Searchable = false,
                            Closable = config.tabClosable,
                            Configuration = configuration,
                            HiddenExpression = config.HiddenExpression
                        };



                        // Module and Url must both be present and be strings. Url is resolved
                        // against the current request, which requires HttpContext.Current.
                        if (configuration.ContainsKey("Module") && configuration.ContainsKey("Url"))
                        {
                            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(HttpContext.Current);
                            workspace.Module = (string)configuration["Module"];
                            workspace.Link = UrlResolver.ResolveUrl(httpContext.Request, (string)configuration["Url"]);
                        }

                        workspaceList.Add(workspace);

                    }
                }
            }
            return workspaceList;
        }

        private static RoleWorkspaces FilterWorkspaceList(RoleWorkspaces list, ISessionContext context)
        {
            // remove admin workspaces from non-admin users
            if (!Authorization.CanRunAdminTool(context))
            {
                // Removal is done per list, so a shared admin-only workspace has to be removed
                // from each list separately.
                RemoveAdminOnlyWorkspaces(list.AllWorkspaces);
                RemoveAdminOnlyWorkspaces(list.Workspaces);
            }
            // If employee table is not defined, update the desktop to show employee using Profile link
            if (DataLayer.Meta.Readonly.Get<ITableMetaData>("Employee#", context) == null)
            {
                // When built from metadata, both lists hold the same Workspace objects, so the
                // second call finds the ID already changed and does nothing more.
                ProcessEmployee(list.AllWorkspaces);
                ProcessEmployee(list.Workspaces);
            }

            return list;

        }

        private static void ProcessEmployee(List<Workspace> workspaces)
        {
            if (workspaces != null)
            {
                for (int i = workspaces.Count - 1; i >= 0; i--)
                {
                    // Only an exact Employee# ID is remapped. Configuration must be non-null,
                    // which holds for workspaces made by CreateWorkspaceList.
                    if (workspaces[i].ID == "Employee#")
                    {
                        workspaces[i].ID = "Profile#Employee";
                        workspaces[i].Configuration["objectRef"] = "Profile#Employee";
                    }
                }
            }
        }

        private static void RemoveAdminOnlyWorkspaces(List<Workspace> workspaces)
        {
            if (workspaces != null)
            {
                // Iterating from the end lets RemoveAt drop items without shifting the indices
                // still to be visited.
                for (int i = workspaces.Count - 1; i >= 0; i--)
                {
                    if (workspaces[i].AdminRoleRequired)
                    {
                        workspaces.RemoveAt(i);
                    }
                }
            }
        }
        /// <summary>
        /// Check if link contatins the admin help information.
        /// </summary>
        /// <param name="helpLinks">Help links</param>
        /// <returns>
        /// True if link contains the admin help information, false otherwise
        /// </returns>
        public static bool IsLinkContainsAdminHelp(IReadOnlyList<IHelpLink> helpLinks)
        {
            // Only the first help link decides the result: it must be enabled and have a non-empty
            // URL.
            return helpLinks != null
            && helpLinks.Count > 0
            && helpLinks[0].HelpEnable
            && !string.IsNullOrEmpty(helpLinks[0].URL);
        }
    }

    /// <summary>
    /// Model for a workspace
    /// </summary>
    [Serializable]
    public class AdminWorkspace
    {
        public string ID;               // Name of the workspace
        public string Parent;           // If different than ID, the parent workspace
        public string LayoutName;
        public string Name;             // Displayed text
        public string Profile;
        public string Link;             // Link if not referring to a workspace, calls function
        public string InnerLink;
        public string TreeId;           // if set and different from ID, link to the node with this id in the tree
        public string ShowAs;
        public bool RecentList;
        public bool Default;            // Default display at load time
        public bool Force;              // if true, don't accept link to other workspace, ObjectWorkspace and Link only
        public bool Hidden;
        public Dictionary<string, string> InnerParams;
        public Dictionary<string, object> Configuration;
    }

    /// <summary>
    /// Model for the menus tree
    /// </summary>
    public class AdminTreeNode
    {
        public string id;               //not same id as workspaces
        public string text;
        public string cls;
        public bool leaf;
        public bool force;
        public bool hidden;
        /// <summary>
        /// DisableDefaultPermissionByGC finds nodes by id through these children lists, e.g.
        /// Administer, UserAndPermissions and DefaultPermission.
        /// </summary>
        public List<AdminTreeNode> children;
    }
    
}

namespace SaaS.WebUI.Layout {
    /// <summary>
    /// Wraps the recent workspace list in one object with a single property.
    /// </summary>
    public class RecentWorkspaceInfo {
        public List<RecentWorkspace> RecentWorkspaces { get; set; }
    }
}
