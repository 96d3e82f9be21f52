/*
 * Two script-callable ASMX services. LocalizationService checks the session in each method, then
 * passes the arguments and the session context to the localization, app-design or role controllers
 * and returns what they give back. SelfServiceSetup reads and edits the branding and workspace
 * tabs of the role named "SelfService". Its save methods first run the session and rights asserts,
 * then load writable metadata, change it in memory and persist it through UpdateRole or
 * Meta.Writable.Update. LoadTabsInfo numbers tabs by their stored position, and SaveTabsInfo uses
 * those numbers to look up and reorder the stored workspaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Xml.Serialization;
using AppServer.Model.DesignTimeData;
using AppServer.Model.LocalizationData;
using AppServer.Model.WorkSpaceJson;
using Core.Monitor;
using DataLayer;
using static DataLayer.Meta;
using Microsoft.AspNetCore.Http;
using MetaDataDefinition;
using ServiceManager.LicenseService.Contract;
using ServiceManager.MyItems;
using ServiceManager.Shared;

namespace SaaS.WebUI.Services
{
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;

    using SaaS.WebUI.AdminUI.Controllers;

    using WorkspaceInfo = SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.WorkspaceInfo;

    /// <summary>
    /// Localization services.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class LocalizationService : AppWebService
    {
        /// <summary>
        /// Leaves all setup to the base service.
        /// </summary>
        public LocalizationService() : base() { }

        /// <summary>
        /// Passes an explicit ASP.NET Core context to the base class, which supplies the
        /// SessionContext used by every method below.
        /// </summary>
        public LocalizationService(Microsoft.AspNetCore.Http.HttpContext httpContext)
            : base(httpContext)
        {
        }

        /// <summary>
        /// Get list of supported languages
        /// </summary>
        [WebMethod(Description = "Get list of supported languages", EnableSession = false)]
        public List<string[]> GetLanguagePacks()
        {
            // Runs before the connection is opened, so an invalid session fails without touching
            // the database.
            base.SessionAssert();
            // The using block disposes the connection once the controller call returns, so the
            // list must be fully built inside that call.
            using (Connection c = new Connection(this.SessionContext))
            {
                // Language packs are scoped to the application ID taken from the session.
                return LocalizationController.GetSupportedLanguagePacks(c, this.SessionContext.ApplicationID());
            }
        }

        /// <summary>
        /// Get list translations for specified field
        /// </summary>
        [WebMethod(Description = "Get list of tranlsations for specified field", EnableSession = false)]
        public FieldTranslation GetTranslationsByField(string objectType, string objectName, string propertyName)
        {
            base.SessionAssert();
            // Reads the translations of one property of one named object; the fixed false argument
            // is passed through unchanged.
            return LocalizationController.GetTranslationsByField(objectType, objectName, propertyName, false, this.SessionContext);
        }

        /// <summary>
        /// Set list of translations for specified field
        /// </summary>
        [WebMethod(Description = "Set list of tranlsations for specified field", EnableSession = false)]
        public void SetTranslationsByField(string objectType, string objectName, string propertyName, FieldTranslation translation)
        {
            base.SessionAssert();
            // The whole FieldTranslation from the client goes to the controller, which writes it
            // for the same object and property triple.
            LocalizationController.SetTranslationsByField(objectType, objectName, propertyName, translation, this.SessionContext);
        }

        /// <summary>
        /// Get list of business objects
        /// </summary>
        [WebMethod(Description = "Get list of business objects", EnableSession = false)]
        public IEnumerable<string[]> GetBusinessObjects()
        {
            base.SessionAssert();
            // Each business object comes back as a string array; the false flag is forwarded
            // unchanged.
            return AppDesignCtrl.GetAllBusinessObjects(false, this.SessionContext);
        }

        /// <summary>
        /// Get grid data
        /// </summary>
        [WebMethod(Description = "Get grid data", EnableSession = false)]
        public List<StringsGridRow> GetStringsGridData(string targetType, string targetName, string objectType, string area, string areaType, string fromLanguage, string toLanguage, bool suggestTranslation)
        {
            base.SessionAssert();
            // The grid is filtered by target, object type, area and area type, and covers the
            // fromLanguage to toLanguage pair; suggestTranslation is forwarded to ask the
            // controller for suggested texts.
            return LocalizationController.GetStringsGridData(targetType, targetName, objectType, area, areaType, fromLanguage, toLanguage, suggestTranslation, this.SessionContext);
        }

        /// <summary>
        /// Get list of area types
        /// </summary>
        [WebMethod(Description = "Get list of business objects", EnableSession = false)]
        public IEnumerable<string[]> GetAreaTypes(string targetType, string targetName, string area, string objectType)
        {
            base.SessionAssert();
            // Area types depend on the same target, area and object type filters used for the
            // grid.
            return LocalizationController.GetAreaTypes(targetType, targetName, area, objectType, this.SessionContext);
        }

        /// <summary>
        /// Get list of roles
        /// </summary>
        [WebMethod(Description = "Get list of business objects", EnableSession = false)]
        public IEnumerable<string[]> GetRoles()
        {
            base.SessionAssert();
            // A new role controller is created for each call.
            AppDesignRoleController controller = new AppDesignRoleController();
            return controller.GetRolesWithBranding(this.SessionContext);
        }


        /// <summary>
        /// Save localization strings
        /// </summary>
        [WebMethod(Description = "Get list of business objects", EnableSession = false)]
        public void SaveLocalizationStrings(List<StringsGridRow> rows, string toLanguage, string area)
        {
            base.SessionAssert();
            // Saves grid rows, in the shape GetStringsGridData returns, as strings of toLanguage
            // within the given area.
            LocalizationController.SaveLocalizationStrings(rows, toLanguage, area, this.SessionContext);
        }

        /// <summary>
        /// Get translation suggestions for specified field
        /// </summary>
        [WebMethod(Description = "Get list of business objects", EnableSession = false)]
        public List<string[]> GetSuggestionsByField(string targetType, string targetName, string objectType, string area, string areaType, string toLanguage, string propertyName)
        {
            base.SessionAssert();
            // Suggestions are for one property, using the same filters as the grid plus the target
            // language.
            return LocalizationController.GetSuggestionsByField(targetType, targetName, objectType, area, areaType, toLanguage, propertyName, this.SessionContext);
        }

        /// <summary>
        /// Get object matchings
        /// </summary>
        [WebMethod(Description = "Get object matchings", EnableSession = false)]
        public IEnumerable<string[]> GetObjectMatchings()
        {
            base.SessionAssert();
            // Forwards to the app-design controller with false, in the same way as
            // GetBusinessObjects.
            return AppDesignCtrl.GetObjectMatchings(false, this.SessionContext);
        }

        /// <summary>
        /// Get Validation Business Objects
        /// </summary>
        [WebMethod(Description = "Get Validation Business Objects", EnableSession = false)]
        public IEnumerable<string[]> GetValidationBusinessObjects()
        {
            base.SessionAssert();
            // ToList sorts by display name once, before the projection below.
            var validations = AppDesignCtrl.GetBriefValidationLists(SessionContext).OrderBy(x=> x.objectDisplayName ).ToList();

            // Each validation becomes a two-element array of table reference then display name;
            // the projection is lazy, but it runs over the already sorted list.
            return validations.Select(x => new string[] { x.tableRef, x.objectDisplayName });
        }
    }

    /// <summary>
    /// Summary description for SelfServiceSetup.
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class SelfServiceSetup : AdminUiWebService
    {
        /// <summary>
        /// Payload accepted by SaveBrandingInfo; its public fields map to the properties the client
        /// sends.
        /// </summary>
        public class BrandingInfo
        {
            public string LogoImage;
            public string BrandingID;
            public List<ExternalLink> TopLinks;
            public List<ExternalLink> BottomLinks;
        }

        /// <summary>
        /// Get branding information
        /// </summary>
        [WebMethod(EnableSession = false)]
        public object LoadBrandingInfo()
        {
            // Every controller call in this class gets a new SessionContext built from the current
            // request's HttpContext.
            var roleController = new AppDesignRoleController();
            RoleDataReadOnly roleData = roleController.GetRoleReadOnly("SelfService", new SessionContext(global::SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current)), null);
            // When the role's window options still point at "Default", the ID from freshly
            // generated empty branding options is returned instead of the literal "Default".
            var branding = roleData.WindowOptions.BrandingID == "Default" ? roleController.GetEmptyBrandingOptions(null, null, null, new SessionContext(global::SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current))).BrandingID : roleData.WindowOptions.BrandingID;
            // The links and logo always come from the role's own branding options, even when the
            // ID was swapped above.
            return new
            {
                brandingId = branding,
                bottomLinks = roleData.BrandingOptions.BottomLinks,
                topLinks = roleData.BrandingOptions.TopLinks,
                logoImage = roleData.BrandingOptions.LogoImage,
            };
        }

        /// <summary>
        /// Save branding information
        /// </summary>
        [WebMethod(EnableSession = false)]
        public void SaveBrandingInfo(BrandingInfo brandingInfo)
        {
            // The session, admin-rights and metadata-change checks all run before the writable
            // role is fetched, so a rejected caller changes nothing.
            this.SessionAssert();
            this.AdminRightsAssert();
            this.MetaDataChangeAssert();

            var roleController = new AppDesignRoleController();
            RoleData roleData = roleController.GetRoleWritable("SelfService", new SessionContext(global::SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current)));

            // A role still on "Default" gets a new empty branding-options object that carries the
            // client's BrandingID, and its window options are pointed at that ID.
            if (roleData.WindowOptions.BrandingID == "Default")
            {
                // get empty branding options
                roleData.BrandingOptions = roleController.GetEmptyBrandingOptions(null, null, null, new SessionContext(global::SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current)));
                // The ID is set on BrandingOptions first and then copied to WindowOptions, so both
                // end up with the client value.
                roleData.BrandingOptions.BrandingID = brandingInfo.BrandingID;
                roleData.WindowOptions.BrandingID = roleData.BrandingOptions.BrandingID;
            }

            // These three fields are overwritten on every save, whether or not the branch above
            // ran; a null list in the payload stores null.
            roleData.BrandingOptions.LogoImage = brandingInfo.LogoImage;
            roleData.BrandingOptions.TopLinks = brandingInfo.TopLinks;
            roleData.BrandingOptions.BottomLinks = brandingInfo.BottomLinks;
            // Persists the whole role object, including any branding replaced above.
            roleController.UpdateRole(roleData, new SessionContext(global::SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current)));
        }

        /// <summary>
        /// Get Tabs information
        /// </summary>
        [WebMethod(EnableSession = false)]
        public List<WorkspaceInfo> LoadTabsInfo()
        {
            this.SessionAssert();
            this.AdminRightsAssert();

            // One SessionContext is reused for the metadata read.
            var sessionContext = new SessionContext(global::SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current));
            // load tabs from meta
            List<WorkspaceInfo> tabs = new List<WorkspaceInfo>();
            // Read-only window options are enough here; if none exist, the method returns an empty
            // list.
            IRoleWindowOptions options = global::DataLayer.Meta.Readonly.Get<IRoleWindowOptions>("SelfService", sessionContext);
            if (options != null)
            {
                // index is the workspace's position in the stored list; SaveTabsInfo treats it as
                // the key to the original workspace.
                int index = 0;
                foreach (IWorkspaceConfig workspace in options.Workspaces)
                {
                    tabs.Add(new WorkspaceInfo
                    {
                        index = index,
                        HiddenExpression = workspace.HiddenExpression,
                        visible = workspace.tabVisible,
                        title = workspace.tabTitle,
                        type = workspace.workspaceType,
                        closable = workspace.tabClosable
                    });
                    index++;
                }
            }

            // Returns an empty list when the role has no window options.
            return tabs;
        }
        /// <summary>
        /// Save Workspace Configuration
        /// </summary>
        [WebMethod(EnableSession = false)]
        public void SaveTabsInfo(WorkspaceInfo[] tabs)
        {
            this.SessionAssert();
            this.AdminRightsAssert();
            var sessionContext = new SessionContext(global::SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current));

            // A writable copy is needed because the workspace items are changed in place below.
            var roleWindowOptions = global::DataLayer.Meta.Writable.Get<RoleWindowOptions>("SelfService", sessionContext);

            if (roleWindowOptions == null)
            {
                // The save fails as a whole when the role has no window options.
                throw (new ApplicationException("There is no such workspace configuration."));
            }

            bool somethingChanged = false;

            var newWorkspaces = new List<WorkspaceConfig>();
            // Output order follows the array order. For example, stored [A,B,C] with sent indexes
            // [2,0,1] gives newWorkspaces [C,A,B], and i=0 with index 2 marks a change.
            for (int i = 0; i < tabs.Length; i++)
            {
                WorkspaceInfo workspace = tabs[i];
                // An index outside the stored range throws before Update is reached, so nothing is
                // persisted.
                if (workspace.index < 0 || workspace.index >= roleWindowOptions.Workspaces.Count)
                {
                    throw (new ApplicationException("There is no such workspace."));
                }

                // A position differing from the stored index means the tabs were reordered.
                if (workspace.index != i)
                {
                    somethingChanged = true;
                }

                // The stored object is reused, so fields that WorkspaceInfo does not carry back,
                // such as the workspace type, are kept; a changed type from the client is ignored.
                WorkspaceConfig item = roleWindowOptions.Workspaces[workspace.index];

                newWorkspaces.Add(item);

                // Only the four editable fields are compared and copied.
                if (item.HiddenExpression != workspace.HiddenExpression
                        || item.tabTitle != workspace.title
                        || item.tabVisible != workspace.visible
                        || item.tabClosable != workspace.closable)
                {
                    item.HiddenExpression = workspace.HiddenExpression;
                    item.tabTitle = workspace.title;
                    item.tabVisible = workspace.visible;
                    item.tabClosable = workspace.closable;
                    somethingChanged = true;
                }
            }

            // Skips the metadata write when neither order nor fields differ.
            if (somethingChanged)
            {
                // The list is replaced before Update so the new order is saved along with the
                // edited items.
                roleWindowOptions.Workspaces = newWorkspaces;
                global::DataLayer.Meta.Writable.Update(roleWindowOptions, sessionContext);
            }
        }
    }
}
