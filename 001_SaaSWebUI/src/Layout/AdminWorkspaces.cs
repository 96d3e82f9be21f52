/*
 * Defines the payload models for the admin console. AdminWorkspaces bundles the workspace list,
 * menu tree, recent items, branding and feature flags into one object. RecentWorkspace records a
 * workspace id with its last update time.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using DataLayer;
using SaaS.WebUI.Context;
using SaaS.WebUI.IoC;
using static SaaS.WebUI.Licensing.License;
using SaaS.WebUI.Management;
using SaaS.WebUI.src;

namespace SaaS.WebUI.Layout
{    
    /// <summary>
    /// Workspaces.AdminWorkspaceList returns an instance with every field unset when no role file
    /// exists.
    /// </summary>
    public class AdminWorkspaces
    {     
        public List<AdminWorkspace> Workspaces;
        public List<AdminTreeNode> Tree;
        public List<string> RecentWorkspaces;
        public BRADALINNotification Notifications;
        public IBrandingOptions BrandingOptions;
        public bool AllowClick2Talk;
        public AdminUI.Controllers.MetadataProjectInfo ActiveMetaProject;
        public Boolean UnoEnable;
        public string HubDownloadUrl;
        public string UnoWebClientUrl;
        public string AdminHelpLink;
        public bool IsCloudConnectorEnabled;
        public bool EnableEncryptedConfigurationStringInUI;
        public bool ChatEnabled;
    }
    public class RecentWorkspace
    {
        public string WorkspaceId { get; set; }

        /// <summary>
        /// JavaScriptDateTimeConverter writes the time as a JavaScript new Date(...) constructor
        /// rather than an ISO date string.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.JavaScriptDateTimeConverter))]
        public DateTime UpdateTime { get; set; }
    }
}
