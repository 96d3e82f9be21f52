/*
 * Builds the admin UI's workspace list and navigation tree from an XML file for the current
 * session's tenant. The constructor reads each Workspace element, drops entries excluded by an app
 * setting, tenant status or a feature flag, and may rename the Employee entry. It moves the
 * default workspace to the front, then assembles the tree in repeated passes that attach children
 * through IncludeChild. UpdateClassesAndLeafFlag adds CSS classes and leaf flags, and both results
 * are stored in AdminWorkspaces.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Management;
using SaaS.WebUI.MetadataValidation;

namespace SaaS.WebUI.Layout
{
    class XmlAdminWorkspaceList
    {
        /// <summary>
        /// Stays null when the XML document has no root element.
        /// </summary>
        public AdminWorkspaces AdminWorkspaces;
        private const string RequiresFeatureFlag = "requiresFeatureFlag";

        /// <summary>
        /// Searches depth-first, in list order, for the first node whose id equals the workspace's
        /// Parent, and appends a new child there. It returns false when that parent is not in the
        /// tree yet, so the caller retries on a later pass.
        /// </summary>
        private bool IncludeChild(IEnumerable<AdminTreeNode> parents, AdminWorkspace workspace)
        {
            foreach (AdminTreeNode parent in parents)
            {
                if (parent.id == workspace.Parent)
                {
                    parent.children.Add(new AdminTreeNode
                    {
                        id = workspace.TreeId,
                        force = workspace.Force,
                        text = workspace.Name,
                        hidden = workspace.Hidden,
                        children = new List<AdminTreeNode>()
                    });
                    return true;
                }
                if (IncludeChild(parent.children, workspace))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Nodes without a class get "level{n}" for their depth, and childless nodes become leaves.
        /// Roots already carry their TreeId as class, so a child directly under a root gets
        /// "level1", its child "level2".
        /// </summary>
        private void UpdateClassesAndLeafFlag(IEnumerable<AdminTreeNode> items, int level)
        {
            foreach (AdminTreeNode item in items)
            {
                if (String.IsNullOrWhiteSpace(item.cls))
                    item.cls = String.Format("level{0}", level);
                if (item.children.Count == 0)
                    item.leaf = true;
                else
                    UpdateClassesAndLeafFlag(item.children, level + 1);
            }
        }

        private static void ProcessEmployee(AdminWorkspace workspace, bool process)
        {
            if (workspace.ID == "Employee#" & process)
            {
                workspace.ID = "Profile#Employee";
                workspace.TreeId = "Profile#Employee";
                workspace.Configuration["objectRef"] = "Profile#Employee";
            }
        }

        public XmlAdminWorkspaceList(string filename, ISessionContext context)
        {
            var doc = XDocument.Load(filename);
            if (doc.Root == null)
                return;
            // Without a JoinRule attribute the rule is "replace". The Employee rename applies only
            // under that rule, and only when no table metadata named "Employee#" exists.
            var joinrule = doc.Root.Attribute("JoinRule") != null ? doc.Root.Attribute("JoinRule").Value : "replace";
            var processEmployee = joinrule.Equals("replace", StringComparison.InvariantCultureIgnoreCase) &&
                                  Meta.Readonly.Get<ITableMetaData>("Employee#", context, null) == null;
            var tenantStatus = ManagementInstance.GetConfiguration(context.ApplicationID()).Status;
            var tenantRecordId = ManagementInstance.GetConfiguration(context.ApplicationID()).TenantRecordID;
            var tt = doc.Root.Elements("Workspace");
            var r = new List<AdminWorkspace>();
            var tree = new List<AdminTreeNode>();

            bool showOnPremiseAppSetup;
            // A missing or unparsable setting leaves this false, which skips the OnPremiseAppSetup
            // entry.
            bool.TryParse(ConfigurationManager.AppSettings["ShowOnPremiseAppSetup"], out showOnPremiseAppSetup);

            foreach (var w in tt)
            {
                // Id and TreeId are required; absent optional attributes take the defaults shown.
                // A boolean attribute whose value is not true/false makes Boolean.Parse throw.
                var workspace = new AdminWorkspace
                {
                    ID = w.Attribute("Id").Value,
                    TreeId = w.Attribute("TreeId").Value,
                    Parent = w.Attribute("Parent") != null ? w.Attribute("Parent").Value : null,
                    ShowAs = w.Attribute("ShowAs") != null ? w.Attribute("ShowAs").Value : null,
                    LayoutName = w.Attribute("LayoutName") != null ? w.Attribute("LayoutName").Value : "",
                    Name = w.Attribute("Name") != null ? w.Attribute("Name").Value : "Unnamed",
                    Profile = w.Attribute("Profile") != null ? w.Attribute("Profile").Value : "ObjectWorkspace",
                    Link = w.Attribute("Link") != null ? w.Attribute("Link").Value : null,
                    InnerLink = w.Attribute("InnerLink") != null ? w.Attribute("InnerLink").Value : null,
                    RecentList = w.Attribute("RecentList") != null && Boolean.Parse(w.Attribute("RecentList").Value),
                    Default = w.Attribute("Default") != null && Boolean.Parse(w.Attribute("Default").Value),
                    Force = w.Attribute("Force") != null && Boolean.Parse(w.Attribute("Force").Value),
                    Hidden = w.Attribute("Hidden") != null && Boolean.Parse(w.Attribute("Hidden").Value)
                };
                if (workspace.TreeId == "OnPremiseAppSetup" && !showOnPremiseAppSetup)
                    continue;

                //To Hide EPMIntegration menu if meta revision is not compatible. Else, it will break configuration
                if (workspace.TreeId == "EPMIntegration")
                {
                    var metaCompatibilityImplementer = new AppServerMetaCompatibilityImplementer();

                    int metaRevision = metaCompatibilityImplementer.GetMetaRevision(tenantRecordId);
                    // A revision from 1 to 661 hides the entry; 0 or below, or 662 and up, keeps
                    // Hidden as read from the XML.
                    if (metaRevision > 0 && metaRevision < 662)
                        workspace.Hidden = true;

                }

                var cnt = w.Element("Configuration");
                if (cnt != null)
                {
                    workspace.Configuration = new Dictionary<string, object>();
                    foreach (var attribute in cnt.Attributes())
                        workspace.Configuration.Add(attribute.Name.LocalName, attribute.Value);
                }

                var inner = w.Element("InnerParams");
                if (inner != null)
                {
                    workspace.InnerParams = new Dictionary<string, string>();
                    foreach (var attribute in inner.Attributes())
                        workspace.InnerParams.Add(attribute.Name.LocalName, attribute.Value);
                }

                // Runs after Configuration is filled, so objectRef lands in it. It also runs
                // before the duplicate check, so the renamed TreeId is the one checked.
                ProcessEmployee(workspace, processEmployee);

                // A workspace without a Configuration element is always kept. Otherwise any
                // requireTenantStatus must match, compared case-insensitively, and its feature
                // flag must be enabled.
                if (workspace.Configuration != null)
                {
                    if ((!workspace.Configuration.ContainsKey("requireTenantStatus") ||
                        String.Equals(workspace.Configuration["requireTenantStatus"].ToString(), tenantStatus, StringComparison.OrdinalIgnoreCase))
                        && IsWorkspaceFeatureEnabled(workspace, context))
                        r.Add(workspace);
                }
                else
                    r.Add(workspace);
            }
            // Only the first Default workspace moves to index 0; later Default entries stay in
            // place.
            var defaultOne = r.FirstOrDefault(workspace => workspace.Default);
            if (defaultOne != null && r.IndexOf(defaultOne) != 0)
            {
                r.Remove(defaultOne);
                r.Insert(0, defaultOne);
            }
            var touched = new List<string>();
            bool iter = true;
            int iterCount = 0;
            var parents = (from workspace in r
                           where !String.IsNullOrWhiteSpace(workspace.Parent)
                           select workspace.Parent).Distinct().ToList();
            var ids = (from workspace in r
                       select workspace.TreeId).Distinct().ToList();
            // The tree links children to parents by TreeId, so any repeated TreeId aborts the
            // load.
            if (ids.Count != r.Count)
                throw new UserInterfaceException(S._E("Duplicate workspace ID for Admin UI"));
            // Each pass adds roots and attaches children whose parent node is already in the tree;
            // touched makes later passes skip attached entries. A child listed after its parent
            // attaches in the same pass; one listed earlier waits for a later pass.
            while (iter)
            {
                foreach (var workspace in r)
                {
                    var id = workspace.TreeId;
                    if (touched.Contains(id))
                        continue;
                    if (String.IsNullOrWhiteSpace(workspace.Parent))
                    {
                        tree.Add(new AdminTreeNode
                        {
                            id = id,
                            text = workspace.Name,
                            cls = workspace.TreeId,
                            hidden = workspace.Hidden,
                            children = new List<AdminTreeNode>()
                        });
                        touched.Add(id);
                        continue;
                    }
                    if (parents.Contains(workspace.Parent))
                    {
                        if (IncludeChild(tree, workspace))
                            touched.Add(id);
                    }
                    else
                        throw new UserInterfaceException(S._E("Incorrect workspace parent for Admin UI: {0}",
                            workspace.Parent));
                }
                // The loop ends once every TreeId is attached. A child whose parent never appears
                // among kept workspaces is never attached. Up to six passes can finish; on the
                // seventh the counter check sees 6 > 5 and throws.
                if (touched.Count == ids.Count)
                    iter = false;
                if (iterCount++ > 5)
                    throw new UserInterfaceException(
                        S._E("Incorrect workspace xml file: cannot build tree structure"));
            }
            UpdateClassesAndLeafFlag(tree, 0);
            AdminWorkspaces = new AdminWorkspaces
            {
                Workspaces = r,
                Tree = tree
            };
        }

        /// <summary>
        /// True when there is no requiresFeatureFlag key. Otherwise true only if the named global
        /// constant exists and its value parses as boolean true, so a missing constant or a
        /// non-boolean value hides the workspace.
        /// </summary>
        private bool IsWorkspaceFeatureEnabled(AdminWorkspace workspace, ISessionContext context)
        {

            if (!workspace.Configuration.ContainsKey(RequiresFeatureFlag))
            {
                return true;
            }

            bool isFeatureFlagEnabled = false;

            GlobalConstant flagName = GlobalConstants.getGlobalConstantByName(workspace.Configuration[RequiresFeatureFlag].ToString(), context, true);

            bool enableWorkspace;
            if (flagName != null && bool.TryParse(flagName.Value, out enableWorkspace))
            {
                if (enableWorkspace)
                {
                    isFeatureFlagEnabled = true;
                }
            }

            return isFeatureFlagEnabled;
        }
    }
}
