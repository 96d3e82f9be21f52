/*
 * Serves the browser client through an ASMX-style script web service: it loads workspace, form and
 * toolbar definitions, role and admin navigation data, favorite searches and plugin settings, and
 * runs cost, query and price operations. Each web method first runs a guard (SessionAssert,
 * AppAssert or AdminRightsAssert), then hands off to a controller or metadata helper with the
 * request's SessionContext and returns the result. Several methods time themselves: they ask the
 * logger whether performance logging is on before doing any work, and write a performance entry at
 * the end. The role and admin workspace methods reshape their results by adding branding, chat,
 * notification and recent-workspace fields, and by removing navigation tree nodes based on global
 * constants, feature flags and app settings. Each constructor resolves the config service client
 * once per instance.
 */
namespace SaaS.WebUI.Services
{
    using CentralConfig.Contract;
    using DataLayer;
    using DataLayer.Features;
    using DataLayer.Financial;
    using static DataLayer.Meta;
    using DataLayer.MetaLibrary;
    using DataLayer.Security;
    using HEAT.BrandingSettings.Controllers;
    using HEAT.BrandingSettings.Enums;
    using HEAT.BrandingSettings.Models;
    using HEAT.ObjectMatching.Controllers;
    using JsonReadWrite;
    using Logging.Counters;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.Exceptions;
    using SaaS.WebUI.AdminUI.Controllers;
    using SaaS.WebUI.Exceptions;
    using SaaS.WebUI.Extensions;
    using SaaS.WebUI.Layout;
    using SaaS.WebUI.ObjectWorkspace;
    using SaaS.WebUI.src;
    using ServiceManagement.WebUI.Management;
    using ServiceManager.Logging;
    using ServiceManager.Logging.Central;
    using ServiceManager.ObjectMatching.Contract;
    using ServiceManager.Service.Common;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Linq;
    using System.Web;
    using System.Web.Services;
    using Context;

    /// <summary>
    /// ScriptService lets browser script call these web methods as well as SOAP clients; members
    /// used here but not declared, such as SessionContext, AppRole and AppUser, come from the
    /// AppWebService base.
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class Workspace : AppWebService
    {
        /// <summary>
        /// Static and shared by all instances, so the static GetPluginConfiguration overload can
        /// log without an instance.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Set by both constructors from ServiceFactory; only GetAdminRoleWorkspace reads it, to
        /// fetch the active tenant's config.
        /// </summary>
        private IConfigServiceAPI configServiceAPI;
        /// <summary>
        /// Ids of admin navigation tree nodes: Extend is a top-level node, IntegrationTools is a
        /// child of Extend, and AIITSMIntegrations is a child of IntegrationTools;
        /// GetAdminRoleWorkspace removes children that match these ids.
        /// </summary>
        private const string AIITSMIntegrations = "AIITSMIntegrations";
        private const string IntegrationTools = "IntegrationTools";
        private const string Extend = "Extend";

        /// <summary>
        /// IPCM plugin name.
        /// </summary>
        internal const string IPCMPluginName = "ipcm.plugin";

        /// <summary>
        /// Both constructors resolve the same config service, so every instance can serve
        /// GetAdminRoleWorkspace.
        /// </summary>
        public Workspace()
        {
            this.configServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
        }

        /// <summary>
        /// Same as the parameterless constructor, except that it passes an ASP.NET Core HttpContext
        /// to the base class.
        /// </summary>
        public Workspace(Microsoft.AspNetCore.Http.HttpContext httpContext)
            : base(httpContext)
        {
            this.configServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
        }

        [WebMethod(Description = "Return full Workspace state and data for specified")]
        public WorkspaceData GetWorkspaceData(string ObjectId, string LayoutName)
        {
            DateTime t1;
            // IsPerformanceLogEnabled also returns the start time t1, so it runs before the
            // session check and the data fetch, and the logged duration includes both.
            bool perfOn = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out t1);

            SessionAssert(500);

            // Adds one Workspaces event for the tenant per call, keyed by layout name, and does so
            // only after the session check has passed.
            AddEventCount(this.SessionContext.ApplicationID(), TenantCounterObject.Workspaces, LayoutName, 1);

            // WorkspaceDef assembles the full workspace state for the object and layout in the
            // current session.
            WorkspaceData res = WorkspaceDef.GetWorkspaceData(ObjectId, LayoutName, SessionContext);

            // GridViewData is optional; its toolbar is prepared only when a grid is present.
            if (res.GridViewData != null)
            {
                // Take additional steps to ensure no ToolbarDef is lost during
                // serialization
                res.GridViewData.toolbarDef.PrepareItemsForTransfer();
            }

            if (perfOn)
            {
                // Records both inputs, for example "ObjectId = Incident, LayoutName = Main", so a
                // slow call can be traced to a specific layout.
                string extendedInfo = string.Format("ObjectId = {0}, LayoutName = {1}", ObjectId, LayoutName);
                // The performance logger takes the converted session and the client address from
                // the classic HttpContext.
                var httpSessionCore = ContextConverter.Convert(SessionContext);
                Logger.Instance.LogPerformance(httpSessionCore, HttpContext.Current.Request.UserHostAddress, t1, "Workspace.GetWorkspaceData", string.Empty, extendedInfo);
            }

            return res;
        }

        [WebMethod]
        public string AddUrlAttachment(string url, string objectId, string objectType, string relationshipTag)
        {
            // This method checks with AppAssert, unlike most methods here, which use
            // SessionAssert.
            AppAssert();
            // A null or empty URL fails at once with ArgumentException, before any lookup or
            // insert.
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("URL is empty.");
            }

            // The URL must resolve to an existing attachment; otherwise the caller gets a
            // localized user-facing error.
            if (!AttachmentsController.CheckIfAttachmentURLExists(url))
            {
                throw new UserInterfaceException(S._E("The attachment cannot be found for the specified URL."));
            }

            // Reads the tenant's attachment settings by application ID and passes them to the
            // insert.
            AttachmentsConfiguration attachConfig = SessionContext.ApplicationID().GetDLAttachmentsConfiguration();

            try
            {
                // The URL serves as the attachment's name, URL and file name, and the attachment
                // is linked to the given object through relationshipTag; the string that
                // InsertAttachment returns goes straight back to the client.
                return AttachmentsController.InsertAttachment(new global::DataLayer.ExecuteAction(),
                    new AttachmentEntity { Name = url, SessionContext = SessionContext, URL = url,},
                    attachConfig,
                    new ObjectAttachmentCommandData()
                        {
                            fileName = url,
                            ObjectId = objectId,
                            ObjectType = objectType,
                            relationshipTag = relationshipTag
                        });
            }
            catch (AttachmentUserException ae)
            {
                // An AttachmentUserException is rewrapped as a UserInterfaceException with a
                // localized message, keeping the original as the inner exception; other exceptions
                // propagate unchanged.
                throw new UserInterfaceException(S._E(ae.Message), ae);
            }
        }

        [WebMethod]
        public void RemoveGridsUserOptions(string objectId, string gridType)
        {
            SessionAssert(500);

            // Removes the saved grid options of the current login for the given object and grid
            // type.
            DataLayer.MetadataUtils.RemoveGridsUserOptions(SessionContext, SessionContext.LoginID(), objectId, gridType);
        }

        [WebMethod]
        public FormViewData FindFormViewData(string layoutName, string viewName, string objectId, bool isNewRecord, Dictionary<string, bool> createdViewsOnClient)
        {
            SessionAssert(500);

            // The Forms counter key joins layout and view names; for example, layout "Incident"
            // and view "Main" give "Incident /Main".
            AddEventCount(this.SessionContext.ApplicationID(), TenantCounterObject.Forms, layoutName+" /"+ viewName, 1);

            FormViewData res = WorkspaceDef.FindFormViewData(layoutName, viewName, objectId, isNewRecord, createdViewsOnClient, SessionContext);

            // Unlike GetWorkspaceData, the toolbar sits directly on the result, and it is prepared
            // only when present.
            if (res.toolbarDef != null)
            {
                // Take additional steps to ensure no ToolbarDef is lost during
                // serialization
                res.toolbarDef.PrepareItemsForTransfer();
            }

            return res;
        }

        [WebMethod(Description = "Return workspaces for logged in user role")]
        public RoleWorkspaces GetWorkspaces()
        {
            DateTime t1;
            bool perfOn = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out t1);

            SessionAssert(500);

            // Lists workspaces for the current AppRole only; unlike GetRoleWorkspaces, it adds no
            // branding, notifications or recent workspaces.
            RoleWorkspaces res = Workspaces.WorkspaceList(AppRole, this.SessionContext);

            if (perfOn)
            {
                var httpSessionCore = ContextConverter.Convert(SessionContext);
                Logger.Instance.LogPerformance(httpSessionCore, HttpContext.Current.Request.UserHostAddress, t1, "Workspace.GetWorkspaces", string.Empty, string.Empty);
            }

            return res;
        }

        [WebMethod(Description = "Return recent workspaces for specified role(perspective) and user")]
        public List<string> UpdateRecentWorkspaces(string sRole, string workspaceId)
        {
            // A null role falls back to AppRole, but an empty string is passed on as is; the
            // updated recent list comes from Workspaces.
            sRole = sRole ?? AppRole;
            return Workspaces.UpdateWorkspaceList(sRole, AppUser, workspaceId, this.SessionContext);
        }

        [WebMethod(Description = "Return workspaces for specified role(perspective)")]
        public RoleWorkspaces GetRoleWorkspaces(string sRole)
        {
            DateTime t1;
            bool perfOn = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out t1);
            
            SessionAssert(500);
            // Converted once and reused for the branding host lookup and the self-service check
            // below.
            var httpContextCore = ContextConverter.Convert(HttpContext.Current);

            // The role check runs only for an explicit role; a null or empty sRole skips it, but
            // ?? below replaces only null, so an empty string reaches WorkspaceList unchanged.
            if (!string.IsNullOrEmpty(sRole))
            {
                // Designer skips EnsureRoleIsAvailable only when the session may run the admin
                // tool; every other role, and Designer for other users, must be available to the
                // session.
                if (!(sRole == "Designer" && Authorization.CanRunAdminTool(this.SessionContext)))
                {
                    SessionController.EnsureRoleIsAvailable(sRole, SessionContext);
                }
            }

            sRole = sRole ?? AppRole;

            RoleWorkspaces res = Workspaces.WorkspaceList(sRole, this.SessionContext);

            // Uses the window options of the requested role, and falls back to those of the
            // current AppRole when the requested role has none.
            IRoleWindowOptions roleWindowOptions = Meta.Readonly.Get<IRoleWindowOptions>(sRole, this.SessionContext) ?? Meta.Readonly.Get<IRoleWindowOptions>(AppRole, this.SessionContext);
            if (roleWindowOptions != null)
            {
                // Branding is looked up by the options' BrandingID and cast to the concrete
                // BrandingOptions so LogoImage can be set on it.
                res.BrandingOptions = (BrandingOptions)Meta.Readonly.Get<IBrandingOptions>(roleWindowOptions.BrandingID, this.SessionContext);

                // The branding setting is keyed by the standalone UI, the request host and the
                // session's current role, not by sRole.
                BrandingSetting brandingSetting = BrandingSettingsController.GetLastHierarchySetting(ApplicationType.StandaloneUI, UrlResolver.GetClientRequestUrl(httpContextCore.Request).Host, SessionContext.CurrentRole(), this.SessionContext);
                if (res.BrandingOptions != null)
                {
                    // The logo comes from the "logo" property of the setting's JSON definition; a
                    // missing property gives null, while no setting or an empty definition gives
                    // an empty string.
                    if (brandingSetting != null && !string.IsNullOrEmpty(brandingSetting.Definition))
                    {
                        var brandingSettingDefinition = JObjectCustomWrapper.Parse(brandingSetting.Definition);
                        var logo = brandingSettingDefinition["logo"];
                        res.BrandingOptions.LogoImage = logo != null ? logo.ToString() : null;
                    }
                    else
                    {
                        res.BrandingOptions.LogoImage = string.Empty;
                    }

                    // ChatEnabled becomes true only when this constant equals "True", ignoring
                    // case; here it is checked only when branding was found.
                    GlobalConstant paramChatEnabled = GlobalConstants.getGlobalConstantByName("ChatEnabled", this.SessionContext, false);

                    if (paramChatEnabled != null && paramChatEnabled.Value.Equals("True", StringComparison.OrdinalIgnoreCase)) //if it's empty we don't enable the feature
                    {
                        res.ChatEnabled = true;
                    }
                }

                // Click2Talk and help links come from the window options whether or not branding
                // was found.
                res.AllowClick2Talk = roleWindowOptions.AllowClick2Talk;
                res.HelpLinks = roleWindowOptions.HelpLinks;
            }

            // Self-service requests get no notification popup.
            CurrentRequest currentRequest = new CurrentRequest(httpContextCore.Request);
            if (!currentRequest.SelfServiceRole)
            {
                res.Notifications = NotificationController.GetNotificationPopup(this.SessionContext, true);
            }
            // Timing is logged before the recent-workspace lookup, so that lookup is not part of
            // the measured time.
            if (perfOn)
            {
                string extendedInfo = string.Format("sRole = {0}", sRole);
                var httpSessionCore = ContextConverter.Convert(SessionContext);
                Logger.Instance.LogPerformance(httpSessionCore,  HttpContext.Current.Request.UserHostAddress, t1, "Workspace.GetRoleWorkspaces", string.Empty, extendedInfo);
            }

            res.RecentWorkspaces = Workspaces.RecentWorkspaceList(sRole, AppUser, this.SessionContext);
            return res;
        }

        [WebMethod(Description = "Return projects for specified user including currently selected (even if not active)")]
        public IEnumerable<MetadataProjectInfo> GetUserProjects()
        {
            SessionAssert(500);
            // Requires both a valid session and admin rights.
            AdminRightsAssert();
            List<MetadataProjectInfo> metadataProjectInfoList = MetadataProjectController.GetUserProjectList(this.SessionContext).ToList();
            var httpContextCore = ContextConverter.Convert(HttpContext.Current);
            MetadataProjectInfo selectedProject = MetadataProjectController.GetUserActiveMetadataProject(httpContextCore, this.SessionContext);

            // The active project may be absent from the user's list, for example when it is
            // inactive; it is appended once, matched by Id, so the current selection is always in
            // the result.
            if (metadataProjectInfoList.FirstOrDefault(p => p.Id == selectedProject.Id) == null)
            {
                metadataProjectInfoList.Add(selectedProject);
            }

            return metadataProjectInfoList;
        }

        [WebMethod]
        public AdminWorkspaces GetAdminRoleWorkspace()
        {
            // Only admin rights are checked here; the tree and the recent list are fixed to the
            // DesignerEx role rather than the caller's role.
            AdminRightsAssert();
            AdminWorkspaces res = Workspaces.AdminWorkspaceList("DesignerEx", this.SessionContext);

            // Window options come from the caller's AppRole with no fallback; their HelpLinks also
            // feed AdminHelpLink below.
            IRoleWindowOptions roleWindowOptions = Meta.Readonly.Get<IRoleWindowOptions>(AppRole, this.SessionContext);
            if (roleWindowOptions != null)
            {
                // Unlike GetRoleWorkspaces, branding is returned as stored, with no logo override.
                res.BrandingOptions = Meta.Readonly.Get<IBrandingOptions>(roleWindowOptions.BrandingID, this.SessionContext);
                res.AllowClick2Talk = roleWindowOptions.AllowClick2Talk;
            }

            res.Notifications = NotificationController.GetNotificationPopup(this.SessionContext, true);
            res.RecentWorkspaces = Workspaces.RecentWorkspaceList("DesignerEx", AppUser, this.SessionContext);

            var httpContext = ContextConverter.Convert(HttpContext.Current);
            res.ActiveMetaProject = MetadataProjectController.GetUserActiveMetadataProject(httpContext, this.SessionContext);

            // The trusted agent nodes (connections and monitoring) are removed from Extend, then
            // IntegrationTools, unless EnableTrustedAgent is "True", ignoring case.
            GlobalConstant paramEnableTrustedAgent = GlobalConstants.getGlobalConstantByName("EnableTrustedAgent", this.SessionContext, false);

            if (paramEnableTrustedAgent == null || !paramEnableTrustedAgent.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                // RemoveAll edits the children list in place, and that is how each removal in this
                // method reaches res.Tree.
                var extend = res.Tree.Where(x => x.id == Extend)?.First()?.children;
                var tools = extend?.Where(x => x.id == IntegrationTools)?.First()?.children;
                tools?.RemoveAll(x => x.id == "TrustedAgentConnections" || x.id == "TrustedAgentMonitoring");
            }

            // IsOnPremise is read as a boolean; when it is true, the DataArchival node under
            // Extend is dropped.
            var isOnPremise = Convert.ToBoolean(ConfigurationManager.AppSettings["IsOnPremise"].ToString());
            if (isOnPremise)
            {
                var extend = res.Tree.Where(x => x.id == Extend)?.First()?.children;
                extend?.RemoveAll(x => x.id == "DataArchival");
            }

            // The AIITSMIntegrations node stays when the EnableIncidentCorrelation feature exists
            // in a state other than NotPurchased or Available, or when the constant of the same
            // name is "True". For example, state NotPurchased with constant "false" removes the
            // node, and state NotPurchased with constant "TRUE" keeps it.
            var incidentCorrelationFeatureFlag = FeatureFactory.Instance.NewService(this.SessionContext).AllFeatures().FirstOrDefault(flag => flag.Key == "EnableIncidentCorrelation");
            GlobalConstant paramEnableIncidentCorrelation = GlobalConstants.getGlobalConstantByName("EnableIncidentCorrelation", this.SessionContext, false);
            var isEnableIncidentCorrelation = paramEnableIncidentCorrelation != null && paramEnableIncidentCorrelation.Value.Equals("True", StringComparison.OrdinalIgnoreCase);
            if (incidentCorrelationFeatureFlag == null || (incidentCorrelationFeatureFlag != null && (incidentCorrelationFeatureFlag.State == UserFeatureState.NotPurchased || incidentCorrelationFeatureFlag.State == UserFeatureState.Available)))
            {
                if (!isEnableIncidentCorrelation)
                {
                    var extend = res.Tree.Where(x => x.id == Extend)?.First()?.children;
                    var tools = extend?.Where(x => x.id == IntegrationTools)?.First()?.children;
                    tools?.RemoveAll(x => x.id == AIITSMIntegrations);
                }
            }

            // The VendorIntegration node is kept only when EnableVendorIntegration is "True",
            // ignoring case.
            GlobalConstant paramEnableVendorIntegration = GlobalConstants.getGlobalConstantByName("EnableVendorIntegration", this.SessionContext, false);
            if (paramEnableVendorIntegration == null || !paramEnableVendorIntegration.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                var extend = res.Tree.Where(x => x.id == Extend)?.First()?.children;
                var tools = extend?.Where(x => x.id == IntegrationTools)?.First()?.children;
                tools?.RemoveAll(x => x.id == "VendorIntegration");
            }
            // Uno features are on when the active tenant's config has an UnoLandscape; a null
            // tenant config counts as off.
            TenantConfig tenantConfig = this.configServiceAPI.GetActiveTenantById(this.SessionContext.ApplicationID());
            UnoLandscape unoLandscape = tenantConfig?.UnoLandscape;
            res.UnoEnable = unoLandscape != null;
            if (res.UnoEnable)
            {
                res.UnoWebClientUrl = System.Web.Configuration.WebConfigurationManager.AppSettings["UnoWebClientUrl"];
                // The hub download URL is the landscape's HubWebAppURI with "/client/download"
                // appended.
                res.HubDownloadUrl =
                    $"{unoLandscape.HubWebAppURI}/client/download";
            }
            // The flag is set only when the setting exists and parses as a boolean; an unparsable
            // value leaves the result's default.
            if (System.Web.Configuration.WebConfigurationManager.AppSettings["EnableEncryptedConfigurationStringInUI"] != null && Boolean.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["EnableEncryptedConfigurationStringInUI"], out bool enableEncryptionInUI))
            {
                res.EnableEncryptedConfigurationStringInUI = enableEncryptionInUI;
            }
            // AdminHelpLink takes the URL of the first help link when
            // Workspaces.IsLinkContainsAdminHelp accepts the list.
            if (roleWindowOptions != null && Workspaces.IsLinkContainsAdminHelp(roleWindowOptions.HelpLinks))
            {
                res.AdminHelpLink = roleWindowOptions.HelpLinks[0].URL;
            }
            // Convert.ToBoolean turns a missing setting into false.
            var isCloudConnectorEnabled = Convert.ToBoolean(System.Web.Configuration.WebConfigurationManager.AppSettings["EnableCloudConnector"]);
            // UnoEnable is tested before the tenant fields, so tenantConfig is non-null by the
            // time it is dereferenced; both URLs must be non-empty.
            res.IsCloudConnectorEnabled = isCloudConnectorEnabled && res.UnoEnable && !string.IsNullOrEmpty(tenantConfig.UNOTenantURL)
                                          && !string.IsNullOrEmpty(tenantConfig.UnoLandscape.APIBaseURI);
            // Same ChatEnabled rule as in GetRoleWorkspaces, but here it does not depend on
            // branding being found.
            GlobalConstant paramChatEnabled = GlobalConstants.getGlobalConstantByName("ChatEnabled", this.SessionContext, false);

            if (paramChatEnabled != null && paramChatEnabled.Value.Equals("True", StringComparison.OrdinalIgnoreCase)) //if it's empty we don't enable the feature
            {
                res.ChatEnabled = true;
            }

            return res;
        }

        [WebMethod(Description = "Return favorite searches for specified object")]
        public SearchList GetFavoriteSearches(string ObjectId, string OwnerId)
        {
            DateTime t1;
            bool perfOn = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out t1);

            SessionAssert(500);

            // Returns the favorites list for the object and owner in the current session.
            SearchList res = SearchController.GetFavoritesList(ObjectId, OwnerId, this.SessionContext);

            if (perfOn)
            {
                // Logs both inputs so a slow favorites lookup can be traced to one object and
                // owner.
                string extendedInfo = string.Format("ObjectId = {0}, OwnerId = {1}", ObjectId, OwnerId);
                var httpSessionCore = ContextConverter.Convert(SessionContext);
                Logger.Instance.LogPerformance(httpSessionCore, HttpContext.Current.Request.UserHostAddress, t1, "Workspace.GetFavoriteSearches", string.Empty, extendedInfo);
            }

            return res;
        }

        [WebMethod(Description = "Return readed from DB value")]
        public object GetPluginConfiguration(string PluginName)
        {
            this.SessionAssert(500);

            // Checks the session, then delegates to the static overload with this request's
            // context.
            return Workspace.GetPluginConfiguration(PluginName, this.SessionContext);
        }

        public static object GetPluginConfiguration(string PluginName, ISessionContext sessionContext)
        {
            // Converted first because both the warning text and the exception text are localized
            // against it.
            var httpContext = ContextConverter.Convert(HttpContext.Current);
            // Only the IPCM plugin is supported, compared case-insensitively through
            // ToLowerInvariant; any other name throws a localized "Invalid Plugin ID" exception.
            if (PluginName.ToLowerInvariant() == Workspace.IPCMPluginName)
            {
                try
                {
                    var tenantIpcmConfig = IpcmConfigStorage.GetConfig(sessionContext.ApplicationID());

                    string ipcmLoginId;

                    // Settings are returned only when the tenant has an IPCM config and the user
                    // is IPCM-enabled; otherwise the method falls through and returns null.
                    if (tenantIpcmConfig != null && IpcmConfigStorage.IsUserIPCMEnabled(sessionContext, out ipcmLoginId))
                    {
                        // The anonymous object gives the client the message server host and port,
                        // with the user's IPCM login id sent as extensionPhone.
                        return new
                        {
                            messageServerHost = tenantIpcmConfig.MessageServerHost,
                            messageServerPort = tenantIpcmConfig.MessageServerPort,
                            extensionPhone = ipcmLoginId
                        };
                    }
                }
                catch (ExceptionBase e)
                {
                    // Only ExceptionBase failures are caught; they are logged as warnings and give
                    // null instead of an error, while other exception types propagate.
                    _logger.LogWarn(SubSystemID.WEBUI_SERVICE_WORKPACE, LoggingContext.FromSessionContext(sessionContext), e, S._S("Error retrieving IPCM Plugin configuration.", httpContext));
                }
                return null;
            }
            else
            {
                throw new Exception(S._S("Invalid Plugin ID", httpContext));
            }
        }

        [WebMethod]
        public List<ObjectToolbarRefData> GetToolbarsData(List<ObjectToolbarRefData> refs)
        {
            SessionAssert(500);

            // Every input ref is added to the output in the same order, whether or not its toolbar
            // resolved.
            List<ObjectToolbarRefData> res = new List<ObjectToolbarRefData>();

            foreach (ObjectToolbarRefData tRef in refs)
            {
                ObjectToolbarRefData r = tRef;
                // Clearing toolbarDef first means that a ref whose lookup fails, or whose type
                // matches neither branch, comes back without a toolbar.
                r.toolbarDef = null;

                try
                {
                    ILayoutMetaData layout = Meta.Readonly.Get<ILayoutMetaData>(tRef.layoutName, this.SessionContext);

                    // Both branches need the layout's default list view.
                    IListViewMetaData listView = WorkspaceDef.FindDefaultListView(layout);

                    if (tRef.type == "formview")
                    {
                        IFormViewMetaData formView = null;

                        // Without a view name, the form view is picked from the object id and
                        // new-record flag; with a name, the layout's views are scanned and the
                        // last one with that name is kept.
                        if (tRef.viewName == null)
                        {
                            formView = WorkspaceDef.FindFormViewByObjectId(
                                          layout, listView, tRef.objectId, tRef.isNewRecord, this.SessionContext);
                        }
                        else
                        {
                            foreach (IViewMetaData curView in layout.Views)
                            {
                                if (curView.Name == tRef.viewName)
                                {
                                    formView = (IFormViewMetaData)curView;
                                }
                            }
                        }

                        r.toolbarDef = WorkspaceDef.GetFormToolbarDefinition(
                            formView, listView, this.SessionContext, null);
                    }

                    // Refs of types other than "formview" and "gridview" get no toolbar.
                    if (tRef.type == "gridview")
                    {
                        r.toolbarDef = WorkspaceDef.GetGridToolbarDefinition(
                                          listView, layout.TableRef, this.SessionContext);
                    }
                }
                catch (Exception e)
                {
                    // A failure for one ref is logged and skipped, so the remaining refs are still
                    // resolved.
                    _logger.LogWarn(SubSystemID.WEBUI_SERVICE_WORKPACE, LoggingContext.FromSessionContext(this.SessionContext), e, S._S("Error retrieving toolbar definition.", ContextConverter.Convert(HttpContext.Current)));
                }

                res.Add(r);
            }

            return res;
        }

        [WebMethod]
        public List<string[]> GetCostItems(string mainObjectId)
        {
            // Like the other cost, query and price methods below, this one checks the session and
            // then passes its arguments and the current SessionContext to the controller.
            SessionAssert(500);
            return CostController.GetCostItems(mainObjectId, SessionContext);
        }

        [WebMethod]
        public void UpdateCostItem(string recId, string fieldName, object fieldValue)
        {
            SessionAssert(500);
            CostController.UpdateCostItem(recId, fieldName, fieldValue, SessionContext);
        }

        [WebMethod]
        public string AddCostItem(string mainObjectId, string mainObjectRef)
        {
            SessionAssert(500);
            return CostController.AddCostItem(mainObjectId, mainObjectRef, SessionContext);
        }

        [WebMethod]
        public void DeleteCostItem(string recId)
        {
            SessionAssert(500);
            CostController.DeleteCostItem(recId, SessionContext);
        }

        [WebMethod]
        public string EvalExpression(string expression, string mainObjectId, string mainObjectRef)
        {
            SessionAssert(500);
            return CostController.EvalExpression(expression, mainObjectId, mainObjectRef, SessionContext);
        }

        [WebMethod]
        public List<string[]> GetRollUpGridRows(string mainObjectId, string mainObjectRef, string parentRelation, string childRelation)
        {
            SessionAssert(500);
            return CostController.GetRollUpGridRows(mainObjectId, mainObjectRef, parentRelation, childRelation, SessionContext);
        }

        [WebMethod]
        public void UpdateRollUpPercent(string objectRef, string objectId, string parentObjectId, string value)
        {
            SessionAssert(500);
            CostController.UpdateRollUpPercent(objectRef, objectId, parentObjectId, value, SessionContext);
        }

        [WebMethod]
        public void CreateCostLineItems(string objectRef, string objectId, bool runOnChildren)
        {
            SessionAssert(500);

            // The relationship passed to the controller is always CINamedRelChild.
            string relationship = "CINamedRelChild";
            CostController.CreateCostLineItems(objectRef, objectId, relationship, SessionContext);
        }

        [WebMethod]
        public List<string[]> GetDistributionData(string objectRef, string objectId)
        {
            SessionAssert(500);
            
            // Distribution data is read through the fixed CINamedRelParent relationship.
            string relationship = "CINamedRelParent"; 
            return CostController.GetDistributionData(objectRef, objectId, relationship, SessionContext);
        }

        [WebMethod]
        public List<string[]> GetCostHistoryItems(string objectRef, string objectId)
        {
            SessionAssert(500);
            return CostController.GetCostHistoryItems(objectRef, objectId, SessionContext);
        }

        [WebMethod]
        public string[][] Query(string objectRef, string objectId, string[] fieldNames)
        {
            SessionAssert(500);
            return QueryController.Query(objectRef, objectId, fieldNames, SessionContext);
        }

        [WebMethod]
        public List<string[]> QueryValidationList(string validationListId)
        {
            SessionAssert(500);
            return QueryController.QueryValidationList(validationListId, SessionContext);
        }

        [WebMethod]
        public string GetTransactionSummaryConfig(string layoutName)
        {
            SessionAssert(500);
            // The summary configuration is looked up by layout name.
            return ItfmCostController.GetSummaryConfig(layoutName, this.SessionContext);
        }

        [WebMethod]
        public List<ItfmCostSummaryItem> GetCostItemSummary(string parentRecId, string layoutName, Dictionary<string, object> gridState, Dictionary<string, object> filterState, bool groupByCostDriver)
        {
            SessionAssert(500);
            // The grid state, filter state and cost-driver grouping flag are passed to the
            // controller unchanged.
            return ItfmCostController.GetCostItemSummary(parentRecId, layoutName, gridState, filterState, groupByCostDriver, this.SessionContext);
        }

        [WebMethod]
        public bool CostItemLinkCostDriver(string parentBOName, string parentRecId, string costDriverName, string relationshipkey)
        {
            SessionAssert(500);
            return ItfmCostController.LinkCostDriver(parentBOName, parentRecId, costDriverName, relationshipkey, this.SessionContext);
        }

        [WebMethod]
        public bool AllowAggregateByCostDriver(string mainBusObName)
        {
            SessionAssert(500);
            return ItfmCostController.AllowAggregateByCostDriver(mainBusObName, this.SessionContext);
        }

        [WebMethod]
        public List<PriceListItem> GetPriceItems()
        {
            SessionAssert(500);
            PriceController priceController = new PriceController();
            // The price list comes from the static PriceController.GetPriceListItems.
            return PriceController.GetPriceListItems(this.SessionContext);
        }

        [WebMethod]
        public string CreateTransactionFromPrice(DependentInfo dependentInfo, string priceId)
        {
            SessionAssert(500);
            return ItfmCostController.CreateTransactionFromPrice(dependentInfo, priceId, this.SessionContext);
        }

        [WebMethod]
        public bool CalculateServiceRollup()
        {
            SessionAssert(500);
            // Takes no arguments; the rollup runs in the scope of the current session.
            return ItfmCostController.CalculateServiceRollup(this.SessionContext);
        }
    }
}
