/*
 * Admin-facing web service endpoints that read and edit UI metadata: row condition expressions,
 * data segmentation, business object lists, desktop and mobile layouts, role workspaces (tabs),
 * grids, forms and mobile interface summaries. Most endpoints first call SessionAssert and a
 * rights check, then hand SessionContext to a controller or the metadata reader and return its
 * result in list, string-array or DTO form. Methods that change workspaces also call
 * MetaDataChangeAssert and set a transaction id through ChangeLogger before delegating. Mobile
 * summaries are assembled by GetMobileLayoutBrief, which resolves a layout's mobile list grid and
 * mobile form and uses getMobileFormBrief to count the form's sections and fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using JsonReadWrite;
using System.Web.Services;
using SaaS.WebUI.AdminUI.Controllers;
using DataLayer;
using AppServer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using AppServer.CacheNotifications;
using SaaS.WebUI.ServiceAPI;
using dm = DataLayer.Meta;
using jo = JsonReadWrite.JsonObject;
using System.Web.Script.Services;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using dd = DataLayer.Designers;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// WebService for administrators only
    /// </summary>
    public partial class AdminAPI : Services.AdminUiWebService
    {
        /// <summary>
        /// Expects rowConditions to be a JSON array holding exactly one RowConditionDefinition. It
        /// is parsed according to its Kind and the same instance is returned, so whatever the
        /// parser sets on it reaches the caller.
        /// </summary>
        [WebMethod(Description = "Build expression for BusinessObjectRowConditions", EnableSession = false)]
        public RowConditionDefinition UpdateRowConditionsExpression(string objRef, string rowConditions)
        {
            SessionAssert(500);
            AdminRightsAssert();

            AppDesignRoleController obj = new AppDesignRoleController();

            List<RowConditionDefinition> rcList = jo.JsonToObject<List<RowConditionDefinition>>(rowConditions);
            // A null result, an empty array or an array of two or more conditions all yield null
            // rather than an error.
            if (rcList == null || rcList.Count != 1)
                return null;

            RowConditionDefinition rcDef = rcList[0];

            // Only the Group and Expression kinds are parsed; a condition of any other kind is
            // returned exactly as it was deserialized.
            if (rcDef.Kind == RowConditionKind.Group)
                obj.ParseGroupRowCondition((MetaDataDefinition.Revisions.R1.ReadOnly.IGroupRowCondition)rcDef, objRef, SessionContext);
            else if (rcDef.Kind == RowConditionKind.Expression)
                obj.ParseExpressionRowCondition((ExpressionRowCondition)rcDef, objRef, SessionContext);

            return rcDef;
        }

        /// <summary>
        /// Picks one DSObjectData from the table's segmentation: the single entry when there is
        /// exactly one, otherwise the entry whose table is "Employee#".
        /// </summary>
        [WebMethod(Description = "", EnableSession = false)]
        public DSObjectData GetDSObjectData(string objRef)
        {
            SessionAssert(500);
            AdminRightsAssert();

            Dictionary<string, DSObjectData>.ValueCollection ds = ObjectPermissionsController.GetDataSegmentation(objRef, SessionContext).objects.Values;
            // With zero entries or several entries none of which is "Employee#", FirstOrDefault
            // yields null. For example, two entries for other tables return null.
            if (ds.Count == 1)
                return ds.First();
            else
                return ds.FirstOrDefault(o => o.tableMetaData.TableRef == "Employee#");
        }

        [WebMethod(Description = "", EnableSession = false)]
        public DataSegmentation GetDataSegmentation(string tableRef)
        {
            SessionAssert(500);
            AdminRightsAssert();

            return ObjectPermissionsController.GetDataSegmentation(tableRef, SessionContext);
        }

        [WebMethod(Description = "Return list of business objects", EnableSession = false)]
        public List<string[]> GetBusinessObjects()
        {
            SessionAssert(500);
            AdminRightsAssert();

            return MetadataUtils.GetUserTableNames(SessionContext);
        }

        /// <summary>
        /// Desktop layouts only; the private overload performs the session and rights checks.
        /// </summary>
        [WebMethod(Description = "Return list of layouts for business object", EnableSession = false)]
        public List<string[]> GetBusinessObjectLayouts(string strRef)
        {
            return GetBusinessObjectLayouts(strRef, false);
        }

        [WebMethod(Description = "Return list of layouts for business object. Customized for SelfService role configuration", EnableSession = false)]
        public List<string[]> GetBusinessObjectLayoutsForMyItemsConfig(string strRef)
        {
            // Same list as the desktop layouts, plus one extra pair for "ServiceReq#" whose
            // display text and value are both the built-in label.
            List<string[]> layouts = GetBusinessObjectLayouts(strRef, false);
            // Plain == is an ordinal, case-sensitive match, so "servicereq#" does not get the
            // extra entry.
            if (strRef == "ServiceReq#")
            {
                string bl = "Built-in Service Request Layout";
                layouts.Add(new string[] { bl, bl });
            }

            return layouts;
        }

        [WebMethod(Description = "Return list of mobile layouts for business object", EnableSession = false)]
        public List<string[]> GetBusinessObjectMobileLayouts(string strRef)
        {
            return GetBusinessObjectLayouts(strRef, true);
        }

        /// <summary>
        /// Shared by the public layout endpoints. Each layout becomes a two-element array [Name,
        /// Name], so the display text and the value are the same.
        /// </summary>
        private List<string[]> GetBusinessObjectLayouts(string strRef, bool isMobile)
        {
            SessionAssert(500);
            // This path checks QuickActionRightsAssert instead of AdminRightsAssert, unlike the
            // neighbouring endpoints.
            QuickActionRightsAssert();

            return BusinessObjectLayoutController.LoadLayouts(strRef, isMobile, SessionContext).Select(bl => new string[] { bl.Name, bl.Name }).ToList();

        }

        [WebMethod(Description = "Return extended list of all business object layouts", EnableSession = false)]
        public IEnumerable<BusinessObjectLayout> GetBusinessObjectLayoutsEx()
        {
            SessionAssert(500);
            AdminRightsAssert();

            // Calls the loader used by the per-object lists, passing an empty table reference and
            // isMobile false.
            return BusinessObjectLayoutController.LoadLayouts(String.Empty, false, SessionContext);
        }

        [WebMethod(Description = "Return list of brief business object layouts without DefaultViewName", EnableSession = false)]
        public IEnumerable<BusinessObjectLayout> GetBriefBusinessObjectLayouts(int top)
        {
            SessionAssert(500);
            AdminRightsAssert();

            // top is passed straight to the controller as the number of recently modified layouts
            // to return.
            return BusinessObjectLayoutController.GetRecentlyModifiedLayouts(String.Empty, top, SessionContext);
        }

        [WebMethod(Description = "Return brief list of all top-level tabs", EnableSession = false)]
        public List<string[]> GetUserInterfacesByRole()
        {
            SessionAssert(500);
            AdminRightsAssert();

            return UserInterfaceController.LoadUserInterfacesByRole(SessionContext);
        }

        [WebMethod(Description = "Return brief list of all top-level tabs where Mobile layout is defined", EnableSession = false)]
        public List<string[]> GetMobileInterfacesByRole()
        {
            SessionAssert(500);
            AdminRightsAssert();

            return UserInterfaceController.LoadMobileInterfacesByRole(SessionContext);
        }

        /// <summary>
        /// Returns null for a blank form name or when no form metadata exists. Each cell counts
        /// only through its first control name: cells with no names, or whose first name is not in
        /// Controls, are skipped. A Section control adds to sections and any other category adds to
        /// fields. Example: cells whose first controls are Section, TextBox and missing give 1
        /// section and 1 field.
        /// </summary>
        private static MobileFormBrief getMobileFormBrief(string formName, ISessionContext session)
        {
            if (string.IsNullOrWhiteSpace(formName)) return null;

            MobileFormBrief formBrief = null;
            IFormMetaData formMeta = dm.Readonly.Get<IFormMetaData>(formName, session, null);
            if (formMeta != null)
            {
                var sectionsCount = 0;
                var fieldsCount = 0;
                foreach (var cellControlMeta in formMeta.Cells)
                {
                    IFormControlMetaData controlMeta;
                    if (cellControlMeta.ControlNames.Count > 0 &&
                        formMeta.Controls.TryGetValue(cellControlMeta.ControlNames[0], out controlMeta))
                    {
                        if (controlMeta.Category == FormControlCategory.Section)
                            sectionsCount++;
                        else fieldsCount++;
                    }
                }
                formBrief = new MobileFormBrief
                {
                    Name = formMeta.Name,
                    DisplayName = formMeta.DisplayName,
                    FormFieldsCount = fieldsCount,
                    FormSectionsCount = sectionsCount
                };
            }
            return formBrief;
        }

        /// <summary>
        /// Builds a mobile summary for one layout, throwing ApplicationException when the layout
        /// metadata cannot be read. Only the first MobileForm view and the first MobileList view
        /// are used, and each is cast to its view interface.
        /// </summary>
        private MobileInterfaceBrief GetMobileLayoutBrief(string roleId, string tableRef, string layoutName, ISessionContext session)
        {
            var mi = new MobileInterfaceBrief();
            ILayoutMetaData layoutMeta = dm.Readonly.Get<ILayoutMetaData>(layoutName, session, null);

            if (layoutMeta == null)
            {
                throw new ApplicationException(
                    string.Format(CultureInfo.InvariantCulture, @"Unable to find layout {0}", tableRef));
            }
            var mobileForm = (IFormViewMetaData)layoutMeta.Views.FirstOrDefault(v => v.Type == LayoutViewType.MobileForm);
            var mobileList = (IListViewMetaData)layoutMeta.Views.FirstOrDefault(v => v.Type == LayoutViewType.MobileList);

            mi.TableRef = tableRef;
            mi.LayoutName = layoutName;
            mi.LayoutMeta = layoutMeta;

            // The grid is looked up only when a mobile list exists and names a non-blank grid. The
            // List* fields stay unset when the lookup returns nothing.
            if (mobileList != null && !string.IsNullOrWhiteSpace(mobileList.GridName))
            {
                mi.GridMeta = dm.Readonly.Get<IGridMetaData>(mobileList.GridName, session, null);
            }
            if (mi.GridMeta != null)
            {
                mi.ListName = mi.GridMeta.Name;
                mi.ListDisplayName = mi.GridMeta.DisplayName;
                mi.ListTemplate = mi.GridMeta.TemplateName;
            }
            if (mobileForm != null)
            {
                // Form name, display name and counts are copied only when the main form resolves;
                // a missing form leaves them at their defaults.
                MobileFormBrief fb = getMobileFormBrief(mobileForm.MainFormName, session);
                if (fb != null)
                {
                    mi.FormName = fb.Name;
                    mi.FormDisplayName = fb.DisplayName;
                    mi.FormFieldsCount = fb.FormFieldsCount;
                    mi.FormSectionsCount = fb.FormSectionsCount;
                }
                if (mobileForm.ChildPanels != null)
                {
                    mi.RelCards = new Dictionary<string, string>();
                    // Maps each child row's element 0, the "TableRef.RelationshipTag" key matched
                    // below, to its element 2. ToDictionary throws ArgumentException if two rows
                    // share a key.
                    Dictionary<string, string> childrenMap =
                            GetChildObjects(tableRef, false, session)
                                .ToDictionary(v => v[0], v => v[2]);
                    // Only child panels whose key appears among the table's child objects get a
                    // related card; other panels are left out without error.
                    foreach (var cp in mobileForm.ChildPanels)
                    {
                        string childDisplay;
                        if (childrenMap.TryGetValue(cp.TableRef + "." + cp.RelationshipTag, out childDisplay))
                            mi.RelCards.Add(cp.TableRef + "." + cp.RelationshipTag, childDisplay);
                    }
                }
            }

            return mi;
        }

        /// <summary>
        /// Reads the mobile workspace (isMobile true) and parses its jsonConfig. The "layout" and
        /// "objectRef" keys must be present, or the indexer throws KeyNotFoundException;
        /// "defaultSearchId" is optional and defaults to an empty string.
        /// </summary>
        [WebMethod(Description = "Return mobile interface details with info about Grid and Form", EnableSession = false)]
        public MobileInterfaceBrief GetMobileInterfaceBrief(string roleId, string tabTitle, bool extended)
        {
            SessionAssert(500);
            AdminRightsAssert();
            IWorkspaceConfig config = UserInterfaceController.GetWorkspaceConfig(roleId, tabTitle, true, SessionContext);
            Dictionary<string, object> configDict = jo.JsonToDictionary(config.jsonConfig);
            string layout = configDict["layout"].ToString();
            string objectRef = configDict["objectRef"].ToString();
            string defaultSearchId = configDict.ContainsKey("defaultSearchId") ? configDict["defaultSearchId"].ToString() : "";

            MobileInterfaceBrief mi = GetMobileLayoutBrief(roleId, objectRef, layout, SessionContext);
            mi.TabTitle = tabTitle;
            mi.WorkspaceConfig = config;
            mi.DefaultSearchId = defaultSearchId;

            // Saved searches are loaded for the current AppUser, so the default-search lookup only
            // sees searches visible to that user.
            mi.SearchesList = SearchController.GetSavedSearchesList(objectRef, AppUser, SessionContext);
            if (mi.SearchesList != null && !string.IsNullOrEmpty(defaultSearchId))
            {
                // new Guid throws FormatException if defaultSearchId is not a valid GUID string.
                // The name and description are filled only when a saved search has that Id.
                SearchDefinition sd = mi.SearchesList.FirstOrDefault(v => v.Id == new Guid(defaultSearchId));
                if (sd != null)
                {
                    mi.DefaultSearchName = sd.Name;
                    mi.DefaultSearchDescription = sd.Description;
                }
            }
            // When not extended, the heavier members are cleared after use, so DefaultSearchName
            // and DefaultSearchDescription survive even though SearchesList is dropped.
            if (!extended)
            {
                mi.GridMeta = null;
                mi.FormMeta = null;
                mi.SearchesList = null;
            }
            mi.FullTextSearchAvailable = ViewData.IsFullTextSearchEnabled(objectRef, SessionContext);
            return mi;
        }

        /// <summary>
        /// Returns one summary per mobile layout of the table, in loader order. Unlike the
        /// single-tab version it sets no TabTitle, searches or full-text flag. A layout whose
        /// metadata cannot be read throws and aborts the whole list.
        /// </summary>
        [WebMethod(Description = "Return mobile interfaces details with info about Grid and Form for selected Business Object", EnableSession = false)]
        public List<MobileInterfaceBrief> GetBusinessObjectMobileInterfacesBrief(string roleId, string tableRef, bool extended)
        {
            SessionAssert(500);
            AdminRightsAssert();
            var result = new List<MobileInterfaceBrief>();
            var layoutNames =
                BusinessObjectLayoutController.LoadLayouts(tableRef, true, SessionContext).Select(v => v.Name).ToList();
            foreach (var layoutName in layoutNames)
            {
                MobileInterfaceBrief mi = GetMobileLayoutBrief(roleId, tableRef, layoutName, SessionContext);
                if (!extended)
                {
                    mi.GridMeta = null;
                    mi.FormMeta = null;
                }
                result.Add(mi);
            }
            return result;
        }

        /// <summary>
        /// Rights are checked inside GetForms. An entry is null when a form name has no readable
        /// metadata, so callers may receive nulls in the list.
        /// </summary>
        [WebMethod(Description = "Return mobile forms with short info about", EnableSession = false)]
        public List<MobileFormBrief> GetMobileFormsBrief(string tableRef)
        {
            var result = new List<MobileFormBrief>();
            foreach (var fm in GetForms(tableRef, true))
            {
                result.Add(getMobileFormBrief(fm, SessionContext));
            }
            return result;
        }

        [WebMethod(Description = "Return specific workspace", EnableSession = false)]
        public object GetWorkspaceConfig(string RoleID, string tabTitle, bool isMobile)
        {
            SessionAssert(500);
            AdminRightsAssert();

            // HiddenExpression, when present, is replaced by a designer wrapper built from it
            // before the config is returned.
            IWorkspaceConfig wc = UserInterfaceController.GetWorkspaceConfig(RoleID, tabTitle, isMobile, SessionContext);
            if (wc.HiddenExpression != null)
                wc.HiddenExpression = new dd.DesignerExpressionMetaData(wc.HiddenExpression, SessionContext);

            return wc;
        }

        [WebMethod(Description = "Update specific workspace", EnableSession = false)]
        public void UpdateWorkspaceConfig(string RoleID, string tabTitle, WorkspaceConfig wc, bool isMobile)
        {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();

            // The transaction id is set in the session context first, so the controller's change
            // runs with it in place; the add, delete and reorder endpoints follow the same order.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            UserInterfaceController.UpdateWorkspaceConfig(RoleID, tabTitle, wc, isMobile, SessionContext);
        }

        [WebMethod(Description = "Add new workspace to specific role", EnableSession = false)]
        public void AddNewWorkspaceConfig(string RoleID, WorkspaceConfig wc, bool isMobile)
        {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            UserInterfaceController.AddNewWorkspaceConfig(RoleID, wc, isMobile, SessionContext);
        }

        [WebMethod(Description = "Delete workspace from specific role", EnableSession = false)]
        public void DeleteWorkspaceConfig(string RoleID, string tabTitle, bool isMobile)
        {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            UserInterfaceController.DeleteWorkspaceConfig(RoleID, tabTitle, isMobile, SessionContext);
        }

        [WebMethod(Description = "Return specific workspace", EnableSession = false)]
        public object GetClonedWorkspaceConfig(string RoleID, string tabTitle)
        {
            SessionAssert(500);
            AdminRightsAssert();

            return UserInterfaceController.GetClonedWorkspaceConfig(RoleID, tabTitle, SessionContext);
        }

        [WebMethod(Description = "Reorder workspaces of role", EnableSession = false)]
        public void SaveUserInterfacesOrder(string RoleId, List<OrderedUserInterface> userInterfaces, bool isMobile)
        {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            UserInterfaceController.SaveUserInterfacesOrder(RoleId, userInterfaces, isMobile, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public object LoadStagingManagerData()
        {
            return new { AllImplemented = true, BrokenLinks = new { numberOfBrokenLinks = 10, mostLickedBrokenObjectKeyValue = "test" } };
        }

        [WebMethod(Description = "Return list of business objects", EnableSession = false)]
        public List<string[]> GetBusinessObjectsFilterByName(string DisplayName)
        {
            SessionAssert(500);
            AdminRightsAssert();

            // A blank DisplayName returns every non-system table; otherwise only display names
            // starting with it, ignoring case, so "inc" matches "Incident". Rows are [TableRef,
            // DesignerName, DisplayName].
            var table_list = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(SessionContext).Where(table => (string.IsNullOrWhiteSpace(DisplayName) || table.DisplayName.StartsWith(DisplayName, StringComparison.OrdinalIgnoreCase)) && !table.System)
                .Select(table => new string[] { table.TableRef, table.DesignerName, table.DisplayName }).ToList();
            // Sorts by the third element, the display name, using culture-sensitive
            // string.CompareTo.
            table_list.Sort((a, b) => a[2].CompareTo(b[2]));
            return table_list;
        }

        /// <summary>
        /// Compares two rows by their third element, the same ordering the filter methods apply
        /// inline.
        /// </summary>
        public int ArraySortFunction(string[] item1, string[] item2)
        {
            return item1[2].CompareTo(item2[2]);
        }

        [WebMethod(Description = "Return list of business objects", EnableSession = false)]
        public List<string[]> GetBusinessObjectsFilterByNameAndParent(string DisplayName, string ParentTableRef)
        {
            SessionAssert(500);
            AdminRightsAssert();
            var name = DisplayName;
            var parentRef = ParentTableRef;
            // Same name filter as GetBusinessObjectsFilterByName, plus an ordinal, case-sensitive
            // match of each table's group table ref against ParentTableRef.
            var table_list = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(SessionContext).Where(brief => (string.IsNullOrWhiteSpace(DisplayName) || brief.DisplayName.StartsWith(name, StringComparison.OrdinalIgnoreCase)) && !brief.System)
                .Where(o => o.GetGroupTableRef().Equals(parentRef, StringComparison.Ordinal))
                .Select(businesObject => new string[] { businesObject.TableRef, businesObject.DesignerName, businesObject.DisplayName }).ToList();
            table_list.Sort((a, b) => a[2].CompareTo(b[2]));
            return table_list;
        }
 
        [WebMethod(Description = "Return list of validation lists", EnableSession = false)]
        public List<string[]> GetValidationLists()
        {
            SessionAssert(500);
            AdminRightsAssert();

            // Pairs are [RecId, Name], ordered by Name with the default comparer.
            List<string[]> result = Meta.Readonly.GetAllBrief<IValidationListDefinitionBrief>(SessionContext)
                .OrderBy(l => l.Name)
                .Select(l => new string[] { l.RecId, l.Name }).ToList();
            return result;
        }

        [WebMethod(Description = "Return list of grids for object", EnableSession = false)]
        public List<string> GetGrids(string tableRef)
        {
            return GetGrids(tableRef, false);
        }

        [WebMethod(Description = "Return list of grids for object", EnableSession = false)]
        public List<string> GetMobileGrids(string tableRef)
        {
            return GetGrids(tableRef, true);
        }

        /// <summary>
        /// Returns only the first element of each grid row from the controller; the other flags are
        /// fixed at false and an empty string.
        /// </summary>
        public List<string> GetGrids(string tableRef, bool isMobile)
        {
            SessionAssert(500);
            AdminRightsAssert();

            return BusinessObjectCtrl.GetObjectGrids(tableRef, false, "", isMobile, SessionContext).Select(arr => arr[0]).ToList();
        }

        [WebMethod(Description = "Return list of forms for object", EnableSession = false)]
        public IEnumerable GetGridsAsObjects(string tableRef)
        {
            SessionAssert(500);
            AdminRightsAssert();

            // Each grid name becomes an anonymous object with a single name property.
            return GetGrids(tableRef).Select(f => new { name = f });
        }

        [WebMethod(Description = "Return list of forms for object", EnableSession = false)]
        public List<string> GetForms(string tableRef)
        {
            return GetForms(tableRef, false);
        }

        /// <summary>
        /// MessageName gives this overload its own web message name, because the public
        /// GetForms(string) method is also exposed as a web method.
        /// </summary>
        [WebMethod(Description = "Return list of forms for object", EnableSession = false, MessageName = "GetFormsWithQuery")]
        public List<string> GetForms(string query, string tableRef)
        {
            return GetForms(tableRef, false);
        }

        /// <summary>
        /// Lists forms for the table and, for a group member, also for its group base table, in one
        /// controller call.
        /// </summary>
        [WebMethod(Description = "Return list of forms for object and its group root for use in a child panel", EnableSession = false)]
        public List<string> GetPanelForms(string query, string tableRef)
        {
            var tableRefs = new List<string> { tableRef };
            // The table metadata is read before the rights checks in GetForms run.
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            if (tableMeta.IsGroupMember())
                tableRefs.Add(tableMeta.GroupBaseTableRef());
            return GetForms(tableRefs, false);
        }

        [WebMethod(Description = "Return list of mobile forms for object", EnableSession = false)]
        public List<string> GetMobileForms(string tableRef)
        {
            return GetForms(tableRef, true);
        }

        private List<string> GetForms(string tableRef, bool isMobile)
        {
            return GetForms(new[] { tableRef }, isMobile);
        }

        /// <summary>
        /// Shared form lookup for one or more tables; returns only the first element of each row
        /// the controller returns.
        /// </summary>
        private List<string> GetForms(IEnumerable<string> tableRefs, bool isMobile)
        {
            SessionAssert(500);
            AdminRightsAssert();

            return BusinessObjectCtrl.GetObjectForms(tableRefs, false, "", isMobile, SessionContext).Select(arr => arr[0]).ToList();
        }

        [WebMethod(Description = "Return list of forms for object", EnableSession = false)]
        public IEnumerable GetFormsAsObjects(string tableRef)
        {
            SessionAssert(500);
            AdminRightsAssert();

            // Each form name becomes an anonymous object with a single name property, matching
            // GetGridsAsObjects.
            return GetForms(tableRef).Select(f => new { name = f });
        }

    }


}
