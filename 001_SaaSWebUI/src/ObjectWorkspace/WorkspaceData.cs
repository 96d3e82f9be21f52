/*
 * Data types describing an object workspace: its search setup, layouts, form view, child panels
 * and grid view. WorkspaceData is the full container. WorkspaceData2 is a smaller shape built from
 * it that keeps only the default search, favorite searches and full-text flags, regrouping the
 * flags into WorkspaceFullTextConfig. The other classes are field-only holders referenced from
 * these two.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.ObjectWorkspace
{
    /// <summary>
    /// Only this class carries [Serializable]. Serializers that honor the attribute also need the
    /// runtime types of its fields, including the interface-typed ones, to be serializable.
    /// </summary>
    [Serializable]
    public class WorkspaceData
    {
        public string ObjectId;

        public string ObjectDisplay;
        public bool AllowDesign;
        public WorkspaceSearchData SearchData;
        public IEnumerable<ISearchCondition> DefaultSearchQuery;
        public string DefaultSearchName;
        public string DefaultSearchId;
        public bool CanEditDefaultSearch;
        public IEnumerable<ISearchSortField> DefaultSearchSortInfo;
        public LayoutData LayoutData;
        public FormViewData FormViewData;
        public GridViewData GridViewData;
        public IExpressionMetaData HiddenExpression;
        public bool DisplaySimpleControls;
        public bool DisplayAdvancedControls;
        /// <summary>
        /// These four flags are copied into WorkspaceFullTextConfig by WorkspaceData2, where
        /// EnableTypeAheadSearch becomes TypeAheadEnabled and UseLikeSearch becomes
        /// ReplaceWithLikeSearch.
        /// </summary>
        public bool EnableTypeAheadSearch;
        public bool PartialWordSearch;
        public bool UseLikeSearch;
        public bool DoNotSortSearch;
        public bool ShowFilters;
        public bool ShowSavedSearch;
        public bool IsFallbackDefaultSavedSearchLastMod;
        public Dictionary<string, string> PluginData;
    }

    /// <summary>
    /// Enabled is filled from SearchData.allowFullTextSearch and the others from the matching
    /// WorkspaceData flags.
    /// </summary>
    public class WorkspaceFullTextConfig
    {
        public bool Enabled { get; set; }
        public bool TypeAheadEnabled { get; set; }
        public bool PartialWordSearch { get; set; }
        public bool ReplaceWithLikeSearch { get; set; }
        public bool DoNotSortSearch { get; set; }
    }

    public class WorkspaceData2
    {
        /// <summary>
        /// Leaves every property null.
        /// </summary>
        public WorkspaceData2() { }

        /// <summary>
        /// Reads SearchData without a null check, so a WorkspaceData without SearchData throws
        /// NullReferenceException. Layout, form and grid data are not carried over.
        /// </summary>
        public WorkspaceData2(WorkspaceData oldWorkspaceData)
        {
            DefaultSearchId = oldWorkspaceData.DefaultSearchId;
            DefaultSearchName = oldWorkspaceData.DefaultSearchName;
            FavoriteSearches = oldWorkspaceData.SearchData.favorites;
            FullTextConfig = new WorkspaceFullTextConfig
            {
                Enabled = oldWorkspaceData.SearchData.allowFullTextSearch,
                TypeAheadEnabled = oldWorkspaceData.EnableTypeAheadSearch,
                PartialWordSearch = oldWorkspaceData.PartialWordSearch,
                ReplaceWithLikeSearch = oldWorkspaceData.UseLikeSearch,
                DoNotSortSearch = oldWorkspaceData.DoNotSortSearch
            };
        }

        public string DefaultSearchId { get; set; }
        public string DefaultSearchName { get; set; }
        public SearchList FavoriteSearches { get; set; }
        public WorkspaceFullTextConfig FullTextConfig { get; set; }
    }

    /// <summary>
    /// View lookup data: newRecordViews and editRecordViews map strings to strings, next to
    /// single-view strings and a dictionary of modal form definitions.
    /// </summary>
    public class LayoutData
    {
        public Dictionary<string, string> newRecordViews;
        public string oneNewRecordView;
        public Dictionary<string, string> editRecordViews;
        public string oneEditRecordView;
        public Dictionary<string, IObjectModalForms> modalForms;
    }


    /// <summary>
    /// allowFullTextSearch and favorites are the only members WorkspaceData2 reads.
    /// </summary>
    public class WorkspaceSearchData
    {
        public string previewGridName;
        public List<Array> relatedObjects;
        public SearchList favorites;
        public bool allowFullTextSearch;
        public bool canCreate;
        public FieldsTreeData fieldsTreeData;
    }

    /// <summary>
    /// tabDefs and tabData are separate lists; nothing in this type keeps them the same length or
    /// order.
    /// </summary>
    public class FormViewData
    {
        public string viewName;
        public DataLayer.FormDef formDef;
        public string layoutName;
        public int detailsState;
        public List<ChildPanelDef> tabDefs;
        public List<DataLayer.ChildPanelData> tabData;
        public ObjectToolbarDef toolbarDef;
        public HEAT.ObjectMatching.Models.ObjectMatching ObjectMatching;
        public string savedFormViewName;
        public bool enableCost;
        public string costDef;
        public bool enableSmartFill;
        public bool auditObjectViews;
        public string costsummaryDef;
        public bool showCostSummary;
        public string layoutCssClass;
        public string TabControlCssClass;
        public string MainFormCssClass;
        public bool enableTicketClassification;
        public string ticketClassificationConfigDef;
    }

    /// <summary>
    /// The expression fields hold metadata, not evaluated results.
    /// </summary>
    public class ChildPanelDef
    {
        public string displayName;
        public string relationshipTag;
        public string tabRel2Name;
        public IReadOnlyDictionary<string, string> mainForms;
        public string gridName;
        public string pluginName;
        public IExpressionMetaData visibleExpression;
        public IExpressionMetaData linkFilterExpression;
        public DataLayer.FieldValidationTable gridFilter;
        public bool isTab;

        /// <summary>
        /// Initially visible state for modals/panels
        /// </summary>
        public IExpressionMetaData initiallyVisible;

        /// <summary>
        /// Determines if we should show list counts for related list and plugin tabs
        /// </summary>
        public bool showTabCount;

        /// <summary>
        ///  Only used for related list to display a close X button on the tab
        /// </summary>
        public bool closable;

        /// <summary>
        /// the Field ref on the child record list relationship to identifies which subtype this belongs to.. otherwise null.
        /// </summary>
        public string ownerTargetSubtypeFieldRef;

        public IEnumerable<IPluginParam> pluginParams;
        public IEnumerable<IRollupRelationship> rollupRels;

        public string CssClass;
    }

    /// <summary>
    /// Grid-side counterpart of FormViewData, with its own toolbar definition and a
    /// string-to-string formMap.
    /// </summary>
    public class GridViewData
    {
        public string viewName;
        public string objectType;
        public string gridName;
        public string defaultPreviewForm;
        public Dictionary<string, string> formMap;
        public ObjectToolbarDef toolbarDef;
    }
}
