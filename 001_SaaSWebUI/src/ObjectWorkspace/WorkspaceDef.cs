/*
 * Assembles the server-side description of an object workspace for the web UI: layout flags, the
 * default list view's edit, new and preview form maps, search data, grid and form toolbars, and
 * child panel definitions for each form view. GetWorkspaceData is the main entry point. It checks
 * role access to the layout, loads layout and table metadata, resolves the default list view with
 * FindDefaultListView, and fills a WorkspaceData from the builder methods. FindFormViewData uses
 * the same layout lookup to pick one form view, then GetFormViewData builds its tabs, toolbar and
 * object matching and prepares the tab expressions over a database connection. Toolbar builders
 * merge view metadata with each user's saved component state from StateManager.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using Microsoft.AspNetCore.Http;
using DataLayer;
using DataLayer.Audit;
using DataLayer.CostManagement;
using DataLayer.Exceptions;
using DataLayer.Expressions;
using DataLayer.MetaUpgrade;
using DataLayer.Security;
using DataLayer.Tickets.Classifier;
using ExtJs;
using IdentityServer3;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.Cache.InMemory.Configuration;
using HEAT.ObjectMatching.Controllers;
using Newtonsoft.Json;
using ServiceManager.Logging;
using ServiceManager.Logging.Log;
using ServiceManager.Platform.Shared;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Management;
using SaaS.WebUI.Search;
using JSObject = System.Collections.Generic.Dictionary<string, object>;
using SaaS.WebUI.Services;
using HEAT.ObjectMatching.Localization;
using HEAT.ObjectMatching.Models;
using Newtonsoft.Json.Linq;
using CentralConfig.Contract;
using SaaS.WebUI.localization.src;
using ServiceManager.Platform.Shared.Logging;


namespace SaaS.WebUI.ObjectWorkspace
{
    public static partial class WorkspaceDef
    {
        /// <summary>
        /// Returns true only when the tenant configuration turns on custom saved search and the
        /// table's row count reaches the configured MaxRecordCount. For example, with
        /// MaxRecordCount 50000, a table of 120000 rows gives true and one of 30000 rows gives
        /// false. Any exception is logged and the method returns the value reached so far, so a
        /// failure here never stops the workspace from loading.
        /// </summary>
        private static bool IsLastModifiedDefaultSavedSearchFeatureEnabled(ISessionContext context, ITableMetaData tableMetaData)
        {
            bool IsWorkingFaster = false;
            try
            {
                TenantConfig tenantConfigDTO = ManagementInstance.GetConfiguration(context.ApplicationID());
                // A missing tenant configuration, or null SavedSearchSettingsData, leaves the
                // result false without touching the cache or the database.
                if (tenantConfigDTO != null && tenantConfigDTO.SavedSearchSettingsData?.IsEnabledCustomSavedSearch == true)
                {
                    // Check direct cache
                    HeatCacheKeyFactory.TenantSettingsType tenantSettingType = HeatCacheKeyFactory.TenantSettingsType.ObjectCount;
                    // The key is built from the tenant settings type, application, table reference
                    // and the "MaxRecordCount" tag. A null tableMetaData gives a null table part
                    // instead of throwing here.
                    HeatCacheKey cacheKeyTenantSettingsObjectCount = new HeatCacheKey(HeatCacheItemType.TenantSettings, context.ApplicationID(), tenantSettingType.ToString(), tableMetaData?.TableRef.ToString(), "MaxRecordCount");
                    HeatCacheController.Cache.TryGetValue(cacheKeyTenantSettingsObjectCount.TenantId, out object cachedMaxRecordCount);
                    // A cached value that is absent or not an int counts as a miss, and the row
                    // count is taken again below.
                    if (cachedMaxRecordCount != null && cachedMaxRecordCount is int)
                    {
                        IsWorkingFaster = (int)cachedMaxRecordCount >= tenantConfigDTO.SavedSearchSettingsData.MaxRecordCount;
                    }
                    else
                    {
                        // The count comes from a COUNT query against the table. The comparison is
                        // made before caching, so the result does not depend on whether the insert
                        // succeeds.
                        int cachedRecordCount = WorkspaceDef.GetWorkspaceRecordCount(context, tableMetaData);
                        IsWorkingFaster = cachedRecordCount >= tenantConfigDTO.SavedSearchSettingsData.MaxRecordCount;
                        // Set up the Cache to store the Table Metric Result only if needed for it
                        ICacheConfiguration config = new InMemoryCacheConfiguration { Expiration = TimeSpan.MaxValue };
                        HeatCacheController.Cache.Insert(cacheKeyTenantSettingsObjectCount, cachedRecordCount, config);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the exception is raised after the comparison (for example during the cache
                // insert), the comparison result already assigned is still returned.
                LogAccess accessLog = new LogAccess();
                accessLog.LogError(LogLevel.Error.ToString(), SubSystemID.SchemaData, LoggingContext.FromSessionContext(context), ex);
            }
            return IsWorkingFaster;
        }
        /// <summary>
        /// Counts every row of the table with one aggregate query and converts the first field of
        /// the first result row to int. The connection is disposed as soon as the count is read.
        /// </summary>
        private static int GetWorkspaceRecordCount(ISessionContext context, ITableMetaData tableMetaData)
        {
            using (var connection = new Connection(context))
            {
                Query query = new Query { Connection = connection };
                query.AddTable(tableMetaData?.TableName);
                // Total Record Count from the provided Table
                query.AddField("Count", r => SQLFunctions.Count(r));
                return query.First(r => Convert.ToInt32(r.tf[0].GetValue()));
            }
        }

        /// <summary>
        /// True when the table metadata has a field keyed by the given name. The Any check makes an
        /// empty field collection return false before the key lookup.
        /// </summary>
        private static bool IsFieldAvailableInBO(ITableMetaData tableMetaData, string field)
        {
            if (tableMetaData.Fields.Any() && tableMetaData.Fields.ContainsKey(field))
            {
                return true;
            }
            return false;
        }
        private static bool IsFieldIndexedInBO(ITableMetaData tableMetaData, string field)
        {
            return true;
        }
        /// <summary>
        /// The record-count check runs first. Because &amp;&amp; short-circuits, the field checks
        /// only run once the size threshold has passed, and all three must hold for a true result.
        /// </summary>
        private static bool IsFallbackDefaultSavedSearchLastModReady(ISessionContext context, ITableMetaData tableMetaData, string field)
        {
            bool result = false;
            if (IsLastModifiedDefaultSavedSearchFeatureEnabled(context, tableMetaData)
                && IsFieldAvailableInBO(tableMetaData, field)
                && IsFieldIndexedInBO(tableMetaData, field))
            {
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Builds everything the client needs to open a workspace for one business object and
        /// layout. It throws for an empty layout name, a layout the current role may not use, or
        /// missing layout or table metadata. The role check runs before any metadata is loaded.
        /// </summary>
        public static WorkspaceData GetWorkspaceData(string objectId, string layoutName, ISessionContext sessionContext)
        {
            if(string.IsNullOrEmpty(layoutName))
            {
                throw new UserInterfaceException(S._E("GetWorkspaceData: LayoutName should be specified"));
            }

            // A missing AppSettings key gives null, and Convert.ToBoolean(null) is false, so the
            // role check is off unless configured. Users who can run the admin tool always skip
            // it.
            var checkPermissionsForWorkspace = Convert.ToBoolean(ConfigurationManager.AppSettings["CheckPermissionsForWorkspace"]);
            bool canAdminTool = Authorization.CanRunAdminTool(sessionContext);

            if (checkPermissionsForWorkspace && !canAdminTool)
            {
                // If no layout in the object's list has this name, businessObjectLayoutListItem is
                // null and no role restriction applies.
                BusinessObjectLayoutListItem businessObjectLayoutListItem = BusinessObjectLayoutController.LoadLayoutsList(objectId, false, sessionContext).FirstOrDefault(i => i.Name == layoutName);
                string currentUserRoleDisplayName = UserInterfaceController.GetRoleDisplayName(sessionContext.CurrentRole(), sessionContext);
               
                // Roles is a comma-space separated list. Wrapping both sides in ", " makes only
                // whole names match. For example, Roles "Admin, Analyst" becomes ", Admin,
                // Analyst, ", which contains ", Analyst, " but not ", Ana, ". An empty Roles value
                // means the layout is open to every role.
                if (businessObjectLayoutListItem != null &&
                    !string.IsNullOrEmpty(businessObjectLayoutListItem.Roles) && !(", " + businessObjectLayoutListItem.Roles + ", ").Contains(", " + currentUserRoleDisplayName + ", "))
                {
                    // A role not listed on the layout can still reach it through its
                    // MyItemsSelfService workspace settings, where a configured item names this
                    // table and layout.
                    var roleWindowOptions = Meta.Writable.Get<RoleWindowOptions>(sessionContext.CurrentRole(), sessionContext);
                    var roleWindowAccess = false;
                    foreach (WorkspaceConfig workspaceConfig in roleWindowOptions.Workspaces)
                    {
                        // Only MyItemsSelfService workspaces are read. Every other workspace type
                        // is skipped.
                        if (workspaceConfig.workspaceType != "MyItemsSelfService")
                            continue;
                        
                        // The workspace's JSON config is deserialized to get the map of configured
                        // items, each of which may list supported child types.
                        Dictionary<string, EnhanceAccessPolicy.ItemConfig> myItemsConfig = JsonReadWrite.JsonSerializer.Instance.Deserialize<EnhanceAccessPolicy.MyItemsConfig>(workspaceConfig.jsonConfig).myItemsConfig;
                        foreach (KeyValuePair<string, EnhanceAccessPolicy.ItemConfig> keyValuePairItem in myItemsConfig)
                        {
                            // A top-level item grants access when both its table reference and
                            // non-empty layout name equal the requested ones. Otherwise each of
                            // its supported child types is tested the same way.
                            if (!string.IsNullOrEmpty(keyValuePairItem.Value.LayoutName) && objectId == keyValuePairItem.Value.TableRef && layoutName == keyValuePairItem.Value.LayoutName)
                            {
                                roleWindowAccess = true;
                                break;
                            }
                            foreach (EnhanceAccessPolicy.ItemConfig item in keyValuePairItem.Value.SupportedChildTypes)
                            {
                                if (!string.IsNullOrEmpty(item.LayoutName) && objectId == item.TableRef && layoutName == item.LayoutName)
                                {
                                    roleWindowAccess = true;
                                    break;
                                }
                            }
                        }
                    }
                    // roleWindowAccess only ever changes from false to true, so one matching item
                    // anywhere in the loops is enough to allow the layout.
                    if (roleWindowAccess == false)
                        throw new UserInterfaceException(S._E("Layout {0} is not accessible for role {1}", layoutName, sessionContext.CurrentRole()));
                }
            }

            var layout = Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext);
            if(layout == null)
            {
                throw new UserInterfaceException(S._E("The layout for business object {0} named {1} is not available - please create it", objectId, layoutName));
            }

            var tableMetadata = Meta.Readonly.Get<ITableMetaData>(objectId, sessionContext);
            if(tableMetadata == null)
            {
                throw new MetadataException(S._E("Object definition not found for '{0}'", objectId));
            }

            // AllowDesign is the admin-tool permission, and ShowFilters depends on whether the
            // table has a business-object filter defined. All the other flags are copied from the
            // layout.
            var data = new WorkspaceData
            {
                ObjectId = objectId,
                ObjectDisplay = tableMetadata.DisplayName,
                AllowDesign = Authorization.CanRunAdminTool(sessionContext),
                DisplaySimpleControls = layout.DisplaySimpleControls,
                DisplayAdvancedControls = layout.DisplayAdvancedControls,
                EnableTypeAheadSearch = layout.EnableTypeAheadSearch,
                PartialWordSearch = layout.PartialWordSearch,
                UseLikeSearch = layout.UseLikeSearch,
                DoNotSortSearch = layout.DoNotSortSearch,
                ShowFilters = AppDesignCtrl.CheckBusinessObjectFilterExists(tableMetadata.TableRef, sessionContext),
                ShowSavedSearch = layout.ShowSavedSearch
            };

            // FindDefaultListView throws when the default view is missing or is not a list view,
            // so every later use of listView can assume it is non-null.
            var listView = FindDefaultListView(layout);
            data.LayoutData = GetLayoutData(layout, listView);

            var defaultSearchDefinition = SearchController.GetDefaultSearchDefinition(objectId, sessionContext);
            if (defaultSearchDefinition != null)
            {
                // Only a valid definition contributes its query and sort. An invalid one still
                // supplies its name, id and edit right, so the client can show it as the default.
                if (defaultSearchDefinition.IsValid)
                {
                    data.DefaultSearchQuery = new JavaScriptSerializer().Deserialize<List<SearchCondition>>(defaultSearchDefinition.Query);
                    if (!string.IsNullOrEmpty(defaultSearchDefinition.SortInfo))
                    {
                        data.DefaultSearchSortInfo = new JavaScriptSerializer().Deserialize<List<SearchSortField>>(defaultSearchDefinition.SortInfo);
                    }
                }
                data.DefaultSearchName = defaultSearchDefinition.Name;
                data.DefaultSearchId = defaultSearchDefinition.Id.ToString();
                data.CanEditDefaultSearch = defaultSearchDefinition.SearchRights.Edit;
            }

            // The default search definition is passed through so the favorites list can take it
            // into account.
            data.SearchData = GetWorkspaceSearchData(objectId, listView.GridName, tableMetadata, sessionContext, defaultSearchDefinition);
            data.GridViewData = GetGridViewData(layout.Name, layout.TableRef, listView, sessionContext);
            // Form view data is not sent with the workspace. The client requests it separately
            // through FindFormViewData.
            data.FormViewData = null;
            data.PluginData = GetWorkspacePluginData(layout.Name, sessionContext);
            // The fallback flag is computed for the LastModDateTime field and needs both a large
            // enough table and that field on the object.
            data.IsFallbackDefaultSavedSearchLastMod = IsFallbackDefaultSavedSearchLastModReady(sessionContext, tableMetadata, "LastModDateTime");
            return data;
        }

        /// <summary>
        /// Builds maps from object type to form view name for editing and creating records, plus
        /// the layout's modal forms, from the default list view.
        /// </summary>
        public static LayoutData GetLayoutData(ILayoutMetaData layout, IListViewMetaData listView)
        {
            var data = new LayoutData
            {
                editRecordViews = new Dictionary<string, string>(),
                newRecordViews = new Dictionary<string, string>(),
                modalForms = new Dictionary<string, IObjectModalForms>()
            };

            // The list view's own edit form is added first under the layout's table. An
            // EditObjectFormViews entry for the same table is then skipped by the TryGetValue
            // check, and for repeated object ids only the first entry is kept.
            if (!string.IsNullOrEmpty(listView.EditObjectFormViewName))
            {
                data.editRecordViews.Add(layout.TableRef, listView.EditObjectFormViewName);
            }

            if (listView.EditObjectFormViews != null)
            {
                foreach (var viewItem in listView.EditObjectFormViews)
                {
                    string val;
                    if (!data.editRecordViews.TryGetValue(viewItem.objectId, out val))
                    {
                        data.editRecordViews.Add(viewItem.objectId, viewItem.Form);
                    }
                }
            }

            // With exactly one entry, its form name is also exposed as oneEditRecordView. For
            // example, only {"Incident": "IncidentEdit"} gives oneEditRecordView "IncidentEdit",
            // while two entries leave it unset.
            if (data.editRecordViews.Count == 1)
            {
                foreach (var item in data.editRecordViews.Values)
                {
                    data.oneEditRecordView = item;
                }
            }

            // New-record views follow the same rules as edit views: the explicit name wins for the
            // layout's table, the first entry per object id is kept, and a single entry sets
            // oneNewRecordView.
            if (!string.IsNullOrEmpty(listView.NewObjectFormViewName))
            {
                data.newRecordViews.Add(layout.TableRef, listView.NewObjectFormViewName);
            }

            if (listView.NewObjectFormViews != null)
            {
                foreach (var viewItem in listView.NewObjectFormViews)
                {
                    string val;
                    if (!data.newRecordViews.TryGetValue(viewItem.objectId, out val))
                    {
                        data.newRecordViews.Add(viewItem.objectId, viewItem.Form);
                    }
                }
            }

            if (data.newRecordViews.Count == 1)
            {
                foreach (var item in data.newRecordViews.Values)
                {
                    data.oneNewRecordView = item;
                }
            }

            if(layout.ModalForms != null)
            {
                // Modal forms are copied into a new dictionary. Dictionary.Add throws if the same
                // key appears twice.
                foreach(var item in layout.ModalForms)
                {
                    data.modalForms.Add(item.Key, item.Value);
                }
            }

            return data;
        }

        /// <summary>
        /// Convenience overload that loads the table metadata itself before delegating.
        /// </summary>
        public static WorkspaceSearchData GetWorkspaceSearchData(string objectId, string gridName, ISessionContext sessionContext, SearchDefinitionValid defaultSearchDefinition = null)
        {
            ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(objectId, sessionContext);
            return GetWorkspaceSearchData(objectId, gridName, tableMetaData, sessionContext, defaultSearchDefinition);
        }

        /// <summary>
        /// Gathers related objects, the user's favorite searches, the fields tree and the
        /// create-search right. Full-text search is allowed only when the table has a full-text
        /// index.
        /// </summary>
        public static WorkspaceSearchData GetWorkspaceSearchData(string objectId, string gridName, ITableMetaData tableMetadata, ISessionContext sessionContext, SearchDefinitionValid defaultSearchDefinition = null)
        {
            return new WorkspaceSearchData
            {
                relatedObjects = SearchController.GetRelatedObjects(objectId, tableMetadata, sessionContext),
                favorites = SearchController.GetFavoritesList(objectId, sessionContext.LoginID(), sessionContext, defaultSearchDefinition),
                allowFullTextSearch = tableMetadata.FullTextSearchIndex != null,
                previewGridName = gridName,
                canCreate = SearchController.CancreateSearch(sessionContext),
                fieldsTreeData = DesignerController.GetFieldsTreeData(objectId, null, sessionContext)
            };
        }

        /// <summary>
        /// Returns form data for the supplied layout and view. If the supplied view is null, the default view from the layout is used.
        /// An exception is thrown if any error occurs - the assumption is that the underlying layout and view metadata are valid
        /// </summary>
        public static FormViewData FindFormViewData(string layoutName, string viewName, string objectId, bool isNewRecord, Dictionary<string, bool> createdViewsOnClient, ISessionContext sessionContext)
        {
            // The converted context is used only to localize the exception messages below.
            var contextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
            if (string.IsNullOrEmpty(layoutName))
            {
                throw new Exception(S._S("GetFormViewData: LayoutName must be specified", contextCore));
            }

            var layout = Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext);
            if (layout == null)
            {
                throw new Exception(S._S("GetFormViewData: Layout {0} is not found", contextCore, layoutName));
            }

            var defaultListView = FindDefaultListView(layout);
            IFormViewMetaData formView = null;
            // With no view name given, the view is chosen from the object id and whether the
            // record is new. Its name is stored so the audit text and client-cache check below use
            // it.
            if (viewName == null)
            {
                formView = FindFormViewByObjectId(layout, defaultListView, objectId, isNewRecord, sessionContext);
                viewName = formView.Name;
            }
            else
            {
                // Every view is scanned. A view with the requested name that is not a form view
                // throws immediately, and if none matches, the check after the loop throws.
                foreach (var viewItem in layout.Views)
                {
                    if (viewItem.Name == viewName)
                    {
                        formView = viewItem as IFormViewMetaData;
                        if (formView == null)
                        {
                            throw new Exception(S._S("GetFormViewData: view {0} in layout {1} is not a form view (but expected to be)", contextCore, viewName, layout.Name));
                        }
                    }
                }

                if (formView == null)
                {
                    throw new Exception(S._S("GetFormViewData: form view {0} is not found in layout {1} for {2}", contextCore, viewName, layout.Name, layout.TableRef));
                }
            }

            // The audit record is written before the client-cache check, so opening a view the
            // client has already built is still audited. The detail text is "layout.view", for
            // example "LayoutA.FormB".
            if (formView.AuditObjectViews)
            {
                string detailText = layoutName + "." + viewName;
                GlobalAuditLog.InsertGlobalAuditLogRecord(sessionContext, GALEventType.LAYOUT, formView.TableRef, objectId, null, GALSubObjectClass.LAYOUT, detailText);
            }

            // When the client reports it has already created this view, only the name is returned
            // and the full form build is skipped.
            if(createdViewsOnClient.ContainsKey(formView.Name))
            {
                return new FormViewData { viewName = formView.Name };
            }

            return GetFormViewData(layoutName, defaultListView, formView, sessionContext);
        }

        /// <summary>
        /// Finds default list view from the specified layout. Throws an exception if the layout does not have a default list view, or if the list view is invalid
        /// </summary>
        public static IListViewMetaData FindDefaultListView(ILayoutMetaData layout)
        {
            // Scans all views for the one named as the layout's default. A match that is not a
            // list view throws, and no match throws after the loop.
            IListViewMetaData list = null;
            var contextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
            foreach (var viewItem in layout.Views)
            {
                if (viewItem.Name == layout.DefaultViewName)
                {
                    list = viewItem as IListViewMetaData;
                    if (list == null)
                    {
                        throw new Exception(S._S("Layout {1}: default view is a form view {0} - it is not supported", contextCore, viewItem.Name, layout.Name));
                    }
                }
            }

            if (list == null)
            {
                throw new Exception(S._S("GetFormViewData: default view {0} is not found in layout {1}", contextCore, layout.DefaultViewName, layout.Name));
            }

            return list;
        }

        /// <summary>
        /// Builds a form view's full definition: display flags, main form definition, one tab
        /// definition and one tab data entry per child panel, the toolbar and optional object
        /// matching. Tab expressions are prepared last, after all panels are built.
        /// </summary>
        private static FormViewData GetFormViewData(string layoutName, IListViewMetaData defaultListView, IFormViewMetaData formView, ISessionContext sessionContext)
        {
            var data = new FormViewData
            {
                viewName = formView.Name,
                savedFormViewName = formView.SavedFormViewName,
                enableCost = formView.EnableCost,
                costDef = formView.CostDef,
                enableSmartFill = formView.EnableSmartFill,
                auditObjectViews = formView.AuditObjectViews,
                costsummaryDef = formView.TransactionsSummaryDef,
                showCostSummary = formView.ShowTransactions,
                layoutCssClass = formView.LayoutCssClass,
                MainFormCssClass = formView.MainFormCssClass,
                TabControlCssClass = formView.TabControlCssClass,
                enableTicketClassification = formView.EnableTicketClassification,
                ticketClassificationConfigDef = formView.TicketClassificationConfigDef

            };

            // A main form name is required. Only flags have been copied at this point, so nothing
            // has been loaded yet when this throws.
            if (string.IsNullOrEmpty(formView.MainFormName))
            {
                var contextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
                throw new Exception(S._S("GetFormViewData: form view {0} in layout {1} does not specify main form name", contextCore, formView.Name, layoutName));
            }

            var mainForm = Meta.Readonly.Get<IFormMetaData>(formView.MainFormName, sessionContext);
            data.formDef = new FormDef(sessionContext, formView.MainFormName, mainForm);

            // Metadata for the form view's table is used for child relationship lookups and to
            // load each child panel's data.
            var layoutTableMetaData = Meta.Readonly.Get<ITableMetaData>(formView.TableRef, sessionContext);

            data.layoutName = layoutName;
            data.tabDefs = new List<ChildPanelDef>();
            data.tabData = new List<ChildPanelData>();

            // Each child panel adds one entry to tabDefs and one to tabData, keeping the two lists
            // index-aligned.
            foreach (var cp in formView.ChildPanels)
            {
                string ownerTargetSubtypeFieldRef = "";
                // The setting is compared case-insensitively. When it is missing or not "true",
                // ownerTargetSubtypeFieldRef stays empty for every panel.
                if (String.Equals(ConfigurationSettings.AppSettings["OwnerTargetSubtypeEnabled"], "true", StringComparison.OrdinalIgnoreCase))
                {
                    // Only panels on a different table than the form view are looked up. A panel
                    // on the same table, or with no relationship found, keeps an empty reference.
                    if (!string.IsNullOrEmpty(cp.TableRef) &&
                        !layoutTableMetaData.TableRef.Equals(cp.TableRef, StringComparison.OrdinalIgnoreCase))
                    {
                        var childRel = layoutTableMetaData.FindChildRelationship(cp.TableRef, cp.RelationshipTag, sessionContext);
                        if (childRel != null)
                        {
                            ownerTargetSubtypeFieldRef = childRel.OwnerTargetSubtypeFieldRef;
                        }
                    }
                }

                // Create gridFilter only if GridFilterCondition is defined
                FieldValidationTable gridFilter = null;
                // The grid filter uses the grid table's primary key as both stored and displayed
                // field, is not enforced, and carries the panel's condition transposed to the
                // other record.
                if (cp.GridFilterCondition != null)
                {
                    var gridTableMetadata = Meta.Readonly.Get<ITableMetaData>(cp.TableRef, sessionContext);
                    gridFilter = new FieldValidationTable
                    {
                        StoreFieldRef = FieldRefOrigin.ToOtherRecord(gridTableMetadata.PrimaryKeyFieldRef),
                        DisplayFieldRef = FieldRefOrigin.ToOtherRecord(gridTableMetadata.PrimaryKeyFieldRef),
                        SortFieldRef = null,
                        Enforced = false,
                        SortDirection = OrderByDirection.ASC,
                        ValidatedIdFieldRef = null,
                        ValidationTableRef = gridTableMetadata.TableRef,
                        Condition = cp.GridFilterCondition.TransposeExpressionMetaData()
                    };
                }

                // visibleExpression is the logical negation of the panel's HiddenExpression. A
                // null or tree-less hidden expression is passed through unchanged by
                // CreateNotExpression.
                data.tabDefs.Add(new ChildPanelDef
                {
                    displayName = cp.DisplayName,
                    gridName = cp.GridName,
                    mainForms = cp.MainForms,
                    relationshipTag = cp.RelationshipTag,
                    tabRel2Name = cp.Rel2Name,
                    visibleExpression = CreateNotExpression(cp.HiddenExpression),
                    linkFilterExpression = cp.SearchCondition,
                    gridFilter = gridFilter,
                    initiallyVisible = cp.InitiallyVisible,
                    showTabCount = cp.ShowTabCount,
                    isTab = cp.IsTab,
                    rollupRels = cp.RollupRels,
                    pluginParams = cp.PluginParams,
                    ownerTargetSubtypeFieldRef = ownerTargetSubtypeFieldRef,
                    closable = cp.Closable,
                    pluginName = cp.PluginName,
                    CssClass = cp.CssClass
                });

                // Plugin panels get a null data entry instead of loaded data, so tabData stays
                // aligned with tabDefs by index.
                if (String.IsNullOrEmpty(cp.PluginName))
                    data.tabData.Add(LayoutDef.GetChildPanelData(layoutName, layoutTableMetaData.TableRef, cp, sessionContext));
                else
                    data.tabData.Add(null);
            }

            data.toolbarDef = GetFormToolbarDefinition(formView, defaultListView, sessionContext, layoutName);
            // With no object matching name the property is set to null. A name that resolves to
            // nothing also leaves it null, and localization is skipped in that case.
            if (string.IsNullOrEmpty(formView.ObjectMatchingName))
            {
                data.ObjectMatching = null;
            }
            else
            {
                data.ObjectMatching = ObjectMatchingController.GetObjectMatchingByName(formView.ObjectMatchingName, sessionContext, ObjectMatchingChangeLoggerHelper.UpdateObjectMatching, ObjectMatchingLocalizationHelper.Instance);
                if(data.ObjectMatching != null)
                {
                    ObjectMatchingController.LocalizeButtonsAndFilters(data.ObjectMatching, sessionContext, ObjectMatchingLocalizationHelper.Instance);
                    ObjectMatchingController.LocalizeSearchSources(data.ObjectMatching, sessionContext);
                }
            }
            // Runs after every tab definition exists, because it rewrites the expressions stored
            // in tabDefs.
            ProcessFormViewDataExpressions(data, sessionContext);
            return data;
        }

        /// <summary>
        /// Prepares the visible, initially-visible and link-filter expressions of every tab with
        /// one preparer over a single connection, replacing each in place. Null tabDefs is skipped.
        /// </summary>
        private static void ProcessFormViewDataExpressions(FormViewData formViewData, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var preparer = new ExpressionPreparer(connection);
                if(formViewData.tabDefs != null)
                {
                    foreach(var chPanelDef in formViewData.tabDefs)
                    {
                        chPanelDef.visibleExpression = preparer.PrepareExpression(chPanelDef.visibleExpression, context);
                        chPanelDef.initiallyVisible = preparer.PrepareExpression(chPanelDef.initiallyVisible, context);
                        chPanelDef.linkFilterExpression = preparer.PrepareExpression(chPanelDef.linkFilterExpression, context);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the expression unchanged when it is null or has no tree. Otherwise it wraps the
        /// tree in a logical NOT node, for example making "hidden when X" into "visible when not
        /// X". The field references are copied into a new list, so the result does not share that
        /// list with the source metadata.
        /// </summary>
        private static IExpressionMetaData CreateNotExpression(IExpressionMetaData expr)
        {
            if(expr == null || expr.Tree == null)
            {
                return expr;
            }

            var newTree = new UnaryNode
            {
                Kind = NodeKind.NOT,
                Op = UnaryOp.LOGIC_NOT,
                Arg = (ExpressionNode)expr.Tree
            };

            return new ExpressionMetaData
            {
                Tree = newTree,
                FieldRefs = new List<string>(expr.FieldRefs)
            };
        }

        /// <summary>
        /// Builds the toolbar for a form view from its metadata or, if it has none, a default
        /// toolbar, combined with the user's saved templates and button order. The scope is
        /// many-to-one.
        /// </summary>
        public static ObjectToolbarDef GetFormToolbarDefinition(IFormViewMetaData formView, IListViewMetaData defaultListView, ISessionContext sessionContext, string layoutName = null)
        {
            var toolbarParams = new ObjectToolbarDef.ToolbarParams
            {
                TableRef = formView.TableRef,
                ParentName = layoutName,
                ViewName = formView.Name,
                GroupMembersForNewButton = new HashSet<string>(),
                actionScope = QuickActionScope.MANY_TO_ONE
            };

            // The New button offers every object type in the default list view's new-record views.
            // Without that list, it offers only the form's own table.
            if (defaultListView != null && defaultListView.NewObjectFormViews != null)
            {
                foreach (var viewItem in defaultListView.NewObjectFormViews)
                {
                    toolbarParams.GroupMembersForNewButton.Add(viewItem.objectId);
                }
            }
            else
            {
                toolbarParams.GroupMembersForNewButton.Add(formView.TableRef);
            }

            // The state entry "fruTemplates" supplies recent templates. The "as" cast leaves
            // mruTemplates null when the stored value is not an object array.
            var mruState = StateManager.GetComponentState(sessionContext, formView.TableRef);
            if (mruState.ContainsKey("fruTemplates"))
            {
                toolbarParams.mruTemplates = mruState["fruTemplates"] as object[];
            }

            // For TableRef "Incident" and MainFormName "IncidentForm" the key is
            // "Incident:formToolbar:IncidentForm:". The saved order is read from the state entry
            // named by that same key.
            var customOrderKey = string.Format("{0}:formToolbar:{1}:", formView.TableRef, formView.MainFormName);
            var customOrderState = StateManager.GetComponentState(sessionContext, customOrderKey);
            if (customOrderState.ContainsKey(customOrderKey))
            {
                toolbarParams.customOrder = customOrderState[customOrderKey].ToString();
            }

            var toolbar = formView.Toolbar;
            if (toolbar == null)
            {
                toolbar = ObjectToolbarDef.BuildDefaultToolbar(null, new LayoutPanelDef { FormView = formView }, null, sessionContext);
            }

            return ObjectToolbarDef.BuildToolbarDef(toolbar, toolbarParams, sessionContext);
        }

        /// <summary>
        /// Uses full (non-simple) mode.
        /// </summary>
        public static ObjectToolbarDef GetGridToolbarDefinition(IListViewMetaData listView, string layoutTableRef, ISessionContext sessionContext)
        {
            return GetGridToolbarDefinition(listView, layoutTableRef, false, sessionContext);
        }

        /// <summary>
        /// Builds a grid toolbar with many-to-many scope from the list view's toolbar. When there
        /// is none, it builds a default toolbar in full mode or an empty one in simple mode.
        /// </summary>
        public static ObjectToolbarDef GetGridToolbarDefinition(IListViewMetaData listView, string layoutTableRef, bool isSimpleMode, ISessionContext sessionContext)
        {

            GlobalConstant enableAdvancedScheduleEntry = GlobalConstants.getGlobalConstantByName("EnableAdvancedScheduleEntry", sessionContext);
            var toolbarParams = new ObjectToolbarDef.ToolbarParams
            {
                ParentName = listView.GridName,
                TableRef = layoutTableRef,
                GroupMembersForNewButton = new HashSet<string>(),
                actionScope = QuickActionScope.MANY_TO_MANY
            };

            if (listView.NewObjectFormViews != null)
            {
                foreach (var viewItem in listView.NewObjectFormViews)
                {
                    // When the global constant EnableAdvancedScheduleEntry exists and equals
                    // "false" (case-insensitive via ToLower), object types whose id contains
                    // "OneTime" are left off the New button. If the constant is missing, nothing
                    // is skipped.
                    if (enableAdvancedScheduleEntry != null && ((enableAdvancedScheduleEntry.Value.ToLower() == "false") && viewItem.objectId.Contains("OneTime")))
                    {
                        continue;
                    }
                    toolbarParams.GroupMembersForNewButton.Add(viewItem.objectId);
                }
            }
            else
            {
                toolbarParams.GroupMembersForNewButton.Add(layoutTableRef);
            }

            var mruState = StateManager.GetComponentState(sessionContext, layoutTableRef);
            if (mruState.ContainsKey("fruTemplates"))
            {
                toolbarParams.mruTemplates = mruState["fruTemplates"] as object[];
            }

            // Unlike the form toolbar, every value in this state is read, and the last one
            // enumerated becomes the custom order.
            var customOrderKey = string.Format("{0}:gridToolbar:{1}:", layoutTableRef, listView.GridName);
            JSObject customOrderState = StateManager.GetComponentState(sessionContext, customOrderKey);
            foreach (object state in customOrderState.Values)
            {
                toolbarParams.customOrder = state.ToString();
            }

            var toolbar = listView.Toolbar;
            if (toolbar == null)
            {
                // Simple mode with no configured toolbar gives an empty item list instead of the
                // default buttons.
                if (!isSimpleMode)
                {
                    toolbar = ObjectToolbarDef.BuildDefaultToolbar(layoutTableRef, new LayoutPanelDef { ListView = listView }, null, sessionContext);
                }
                else
                {
                    toolbar = new List<IObjectToolbarItemMetaData>();
                }
            }
            return ObjectToolbarDef.BuildToolbarDef(toolbar, toolbarParams, isSimpleMode, sessionContext);
        }

        /// <summary>
        /// Resolves the named layout's default list view and always builds its grid toolbar in
        /// simple mode. It throws for an empty name or a missing layout.
        /// </summary>
        public static ObjectToolbarDef GetDefaultGridToolbarDefinition(string layoutName, ISessionContext sessionContext)
        {
            var contextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
            if(string.IsNullOrEmpty(layoutName))
            {
                throw new Exception(S._S("GetDefaultGridToolbarDefinition: LayoutName must be specified", contextCore));
            }

            var layout = Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext);
            if (layout == null)
            {
                throw new Exception(S._S("GetDefaultGridToolbarDefinition: Layout {0} is not found", contextCore, layoutName));
            }

            var defaultListView = FindDefaultListView(layout);
            return GetGridToolbarDefinition(defaultListView, layout.TableRef, true, sessionContext);
        }

        /// <summary>
        /// Builds grid data for a list view: a map from object type to preview form, the default
        /// preview form and the grid toolbar.
        /// </summary>
        public static GridViewData GetGridViewData(string layoutName, string layoutTableRef, IListViewMetaData listView, ISessionContext sessionContext)
        {
            var data = new GridViewData
            {
                formMap = new Dictionary<string, string>(),
                viewName = layoutName,
                objectType = layoutTableRef,
                gridName = listView.GridName
            };

            if (listView.PreviewForms != null)
            {
                foreach (var viewItem in listView.PreviewForms)
                {
                    // The indexer overwrites on repeated object ids, so the last entry wins. An
                    // entry for the layout's own table also becomes the default preview form.
                    data.formMap[viewItem.objectId] = viewItem.Form;
                    if (viewItem.objectId == layoutTableRef)
                    {
                        data.defaultPreviewForm = viewItem.Form;
                    }
                }
            }

            // An explicit PreviewFormName replaces any PreviewForms entry for the layout's table
            // and becomes the default preview form.
            if(!string.IsNullOrEmpty(listView.PreviewFormName))
            {
                data.formMap[layoutTableRef] = listView.PreviewFormName;
                data.defaultPreviewForm = listView.PreviewFormName;
            }

            // The grid toolbar here is built in full mode through the three-argument overload.
            data.toolbarDef = GetGridToolbarDefinition(listView, layoutTableRef, sessionContext);
            return data;
        }
    }
}
