/*
 * Reads a workspace XML file into two lists for the given tenant status. AllWorkspaces holds every
 * entry whose requireTenantStatus matches or is absent. Workspaces holds the subset that is also
 * Visible and passes visibilityRequireTenantStatus. The root's JoinRule attribute, when present,
 * replaces the default in JoinRule.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SaaS.WebUI.Layout
{
    class XmlWorkspaceList 
    {
        public RoleWorkspaces Workspaces;
        public string JoinRule = "replace";

        public XmlWorkspaceList(string Filename, string tenantStatus)
        {
            var doc = XDocument.Load(Filename);
            if (doc.Root.Attribute("JoinRule") != null)
                JoinRule = doc.Root.Attribute("JoinRule").Value;
            var tt = doc.Root.Elements("Workspace");
            var workspaces = new List<Workspace>();
            var allWorkspaces = new List<Workspace>();
            foreach (var w in tt)
            {
                // Absent attributes take the defaults shown: Behavior "single", Profile
                // "ObjectWorkspace", Closable true, other flags false. A boolean attribute that is
                // not true/false makes Boolean.Parse throw, and a missing Id throws when its Value
                // is read.
                var workspace = new Workspace
                {
                    ID = w.Attribute("Id").Value,
                    LayoutName = w.Attribute("LayoutName") != null ? w.Attribute("LayoutName").Value : "",
                    Name = w.Attribute("Name") != null ? w.Attribute("Name").Value : "Unnamed",
                    Link = w.Attribute("Link") != null ? w.Attribute("Link").Value : null,
                    Behavior = w.Attribute("Behavior") != null ? w.Attribute("Behavior").Value : "single",
                    Profile = w.Attribute("Profile") != null ? w.Attribute("Profile").Value : "ObjectWorkspace",
                    RecentList = w.Attribute("RecentList") != null ? Boolean.Parse(w.Attribute("RecentList").Value) : false,
                    Default = w.Attribute("Default") != null ? Boolean.Parse(w.Attribute("Default").Value) : false,
                    Visible = w.Attribute("Visible") != null ? Boolean.Parse(w.Attribute("Visible").Value) : false,
                    VisibleInMainMenu = w.Attribute("VisibleInMainMenu") != null ? Boolean.Parse(w.Attribute("VisibleInMainMenu").Value) : false,
                    Closable = w.Attribute("Closable") != null ? Boolean.Parse(w.Attribute("Closable").Value) : true,
                    Searchable = w.Attribute("Searchable") != null ? Boolean.Parse(w.Attribute("Searchable").Value) : false,
                    AdminRoleRequired = w.Attribute("AdminRoleRequired") != null ? Boolean.Parse(w.Attribute("AdminRoleRequired").Value) : false
                };
                var cnt = w.Element("Configuration");
                if (cnt != null)
                {
                    workspace.Configuration = new Dictionary<string, object>();
                    foreach (var attribute in cnt.Attributes())
                        workspace.Configuration.Add(attribute.Name.LocalName, attribute.Value);
                }
                // Status comparison ignores case: for tenant status "Active", a
                // requireTenantStatus of "active" keeps the entry, while "Trial" drops it from
                // both lists.
                if (workspace.Configuration != null && workspace.Configuration.ContainsKey("requireTenantStatus"))
                {
                    if (String.Equals(workspace.Configuration["requireTenantStatus"].ToString(), tenantStatus, StringComparison.OrdinalIgnoreCase))
                        allWorkspaces.Add(workspace);
                }
                else
                    allWorkspaces.Add(workspace);
                // The IndexOf test keeps a workspace dropped by the tenant-status filter out of
                // Workspaces, so Workspaces is always a subset of AllWorkspaces.
                if (allWorkspaces.IndexOf(workspace) != -1 && workspace.Visible)
                {
                    if (workspace.Configuration != null && workspace.Configuration.ContainsKey("visibilityRequireTenantStatus"))
                    {
                        if (String.Equals(workspace.Configuration["visibilityRequireTenantStatus"].ToString(), tenantStatus, StringComparison.OrdinalIgnoreCase))
                            workspaces.Add(workspace);
                    }
                    else
                        workspaces.Add(workspace);
                }
            }
            // Both lists keep file order and hold the same Workspace instances.
            Workspaces = new RoleWorkspaces
            {
                AllWorkspaces = allWorkspaces,
                Workspaces = workspaces
            };
        }
    }
}
