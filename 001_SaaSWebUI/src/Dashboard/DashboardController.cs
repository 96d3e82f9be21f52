/*
 * Server-side dashboard queries for the web service layer: the roles a dashboard may be published
 * to, the distinct dashboard group names, a dashboard's default role list and the caller's
 * favorite dashboards. Each method that reads the database opens a Connection from the session
 * context in a using block, so the connection is released when the method returns or throws. Role
 * scope reads the current role's publish rights for a module and turns the matching
 * NameDisplayPair roles into string arrays. Group names are read from the Frs_def_dashboards table
 * and translated afterwards when the session is not on the default language pack.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

using DataLayer;
using DataLayer.Config;
using DataLayer.Providers;
using static DataLayer.Security.Authorization;
using HEAT.Form;
using HEAT.Form.Def;
using HEAT.Form.Parsers;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.Permissions.Controllers;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Config;
using SaaS.ConfigurationManagement.Models;
using SaaS.Exceptions;
using SaaS.Licensing.Controllers;
using SaaS.Localization.Infrastructure;
using SaaS.Queue;
using SaaS.Shared.Exceptions;
using SaaS.Tasks.Client;
using SaaS.Tasks.Client.Logic.Admin;
using SaaS.Telemetry.Controllers;
using SaaS.Telemetry.Models;
using SaaS.WebUI.ConfigurationManagement;
using SaaS.WebUI.Knowledge;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.Services;
using SaaS.WebUI.SystemConfiguration;
using ServiceCatalog;
using ServiceCatalog.Models;
using Shared;
using UnoWeb.State;

namespace SaaS.WebUI.Dashboard
{
    public partial class DashboardController
    {
        private const SystemModule DASHBOARDMODULE = SystemModule.Dashboard;

        /// <summary>
        /// Builds the rows of roles a dashboard may be published to, based on the current role's
        /// rights on ModuleName. An "all" entry in the module's item rights yields every role;
        /// otherwise only the listed roles are returned. A missing rights table or a missing module
        /// entry yields an empty list.
        /// </summary>
        public static List<string[]> GetDashboardScope(string ModuleName, bool ForDefault, ISessionContext SessionContext)
        {
            var dashboardScopeRows = new List<string[]>();
            var jss = new JavaScriptSerializer();
            string currentRole = SessionContext.CurrentRole();
            string lp = SessionContext.LanguagePack();
            var permittedRoles = new List<NameDisplayPair>();
            using (new Connection(SessionContext))
            {
                //Get all role names and their display values
                var allRoles = GetAllRoleNames(SessionContext, lp);

                //Get something call 'Role Permission Data' -> which can be used to get module rights.
                var dashboardRoleInfo = ObjectPermissionsHelper.GetRolePermissionData(currentRole, SessionContext);

                // TryGetValue replaces this new instance through its out parameter, and the value
                // is only read when TryGetValue succeeds.
                IModuleRightsMetaData dashboardRights = new ModuleRightsMetaData();

                //Checking a role's module rights.
                if (dashboardRoleInfo.policy.PublishRights != null && dashboardRoleInfo.policy.PublishRights.TryGetValue(ModuleName, out dashboardRights))
                {
                    //Checking the module contains all roles permissions.
                    if (dashboardRights.ItemRights.ContainsKey("all"))
                    {
                        foreach (NameDisplayPair role in allRoles)
                        {
                            // Default Dashboard is not permitted for assignment
                            if (ForDefault && role.Name == "(Universal)")
                            {
                                continue;
                            }

                            dashboardScopeRows.Add(role.toStringArray());
                        }

                        // Returning here skips the permittedRoles loop below, which stays empty on
                        // this path.
                        return dashboardScopeRows;
                    }
                    else
                    {
                        //Looping roles who has module rights
                        foreach (string roleId in dashboardRights.ItemRights.Keys)
                        {
                            // Only role ids whose right equals SecurityRight.notSet are collected;
                            // an id with no match in allRoles is dropped because Find returns
                            // null.
                            if (dashboardRights.ItemRights[roleId].Equals(SecurityRight.notSet))
                            {
                                var permittedRole = allRoles.Find(s => s.Name == roleId);

                                if (permittedRole != null)
                                {
                                    permittedRoles.Add(permittedRole);
                                }
                            }
                        }
                    }
                }

                // Reached when the module has no rights entry, in which case permittedRoles is
                // empty and the list is empty, or after the role-by-role branch has run.
                foreach (NameDisplayPair role in permittedRoles)
                {
                    dashboardScopeRows.Add(role.toStringArray());
                }

                return dashboardScopeRows;
            }
        }

        /// <summary>
        /// Returns the distinct, non-empty GroupName values of saved dashboards, sorted by the
        /// stored name, with Id holding the stored name and Name its display text.
        /// </summary>
        public static List<DashboardCategoryItem> getGroups(ISessionContext context)
        {
            var groups = new List<DashboardCategoryItem>();

            using (var con = new Connection(context))
            {
                var query = new Query { Distinct = true };
                query.AddTable(new Query.Table("Frs_def_dashboards"));

                query.AddFields("GroupName");

                query.AddOrderBy(r => r.tf["GroupName"]);

                query.Connection = con;

                foreach (var d in query)
                {
                    // Null and empty group names are skipped, so dashboards without a group never
                    // produce a blank entry.
                    if (!d.tf["GroupName"].IsNull() && d.tf["GroupName"].GetString() != string.Empty)
                    {
                        var name = d.tf["GroupName"].GetString();
                        groups.Add(new DashboardCategoryItem
                        {
                            Id = name,
                            Name = name
                        });
                    }
                }
            }

            // Translation runs after the connection closes and changes only Name. Id keeps the
            // stored value for matching, and the list keeps the order of the untranslated names.
            if (!context.IsDefaultLanguagePack())
            {
                for (var i = 0; i < groups.Count; i++)
                {
                    groups[i].Name = S._S(groups[i].Name);
                }
            }

            return groups;
        }

        /// <summary>
        /// Opens a connection for the call and hands it to the overload that takes a Connection;
        /// the connection is disposed once that overload returns.
        /// </summary>
        public static string GetDefaultRoleList(string Id, ISessionContext context)
        {
            using (var con = new Connection(context))
            {
                return GetDefaultRoleList(Id, con);
            }
        }

        internal static List<DashboardListItem> GetFavoriteDashboards(string user, ISessionContext sessionContext)
        {
            // Filters the caller's full dashboard list to entries whose Favorite text is "YES" in
            // any letter case, such as "Yes" or "yes".
            return getDashboardList(user, sessionContext).DBListItem.FindAll(r => r.Favorite.ToUpper() == "YES");
        }
    }
}
