/*
 * Serializable bundle of a role's layout data: three workspace lists, recent workspace ids,
 * notifications, branding, help links and the click-to-talk and chat switches.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.src;

namespace SaaS.WebUI.Layout
{
    [Serializable]
    public class RoleWorkspaces
    {
        public List<Workspace> AllWorkspaces;
        public List<Workspace> Workspaces;
        public List<Workspace> MobileWorkspaces;
        public List<string> RecentWorkspaces;
        public BRADALINNotification Notifications;
        public BrandingOptions BrandingOptions;
        public bool AllowClick2Talk;
        public IReadOnlyList<IHelpLink> HelpLinks;
        public bool ChatEnabled;
    }
}
