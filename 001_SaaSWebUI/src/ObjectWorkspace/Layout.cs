using DataLayer;
using HEAT.SelfService.Models.Services;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using HEAT.ObjectMatching.Models;

namespace SaaS.WebUI.ObjectWorkspace
{
    /// <summary>
    /// The layout of the workspace in a base type
    /// </summary>
    [Serializable]
    public class WorkspaceLayout
    {
        /// <summary>
        /// Layout Id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Toolbar
        /// </summary>
        public ExtToolbarItems Toolbar { get; set; }
    }

    /// <summary>
    /// A layout of a form object workspace. Could work for a WorkGuide/Search, Interaction. 
    /// </summary>
    [Serializable]
    public class FormLayout : WorkspaceLayout
    {
        /// <summary>
        /// Fomr Layout Type
        /// </summary>
        public static readonly string LayoutType = "FormLayout";

        /// <summary>
        /// Main Form Panel Id. Must be one of the PanelId from FormDef.
        /// </summary>
        public string MainFormPanelId { get; set; }

        /// <summary>
        /// Main form definition.
        /// </summary>
        public FormDef MainFormDefinition { get; set; }

        /// <summary>
        /// Child Objects as Panels. Contains sub-panels, sub-grids and references to Child Objects.
        /// </summary>
        public List<WorkspaceChildObjectView> ChildPanels { get; set; }

        /// <summary>
        /// Child objects as Tab items. Could be Unlinked or Linked Child Objects.
        /// </summary>
        public List<WorkspaceChildObjectView> ChildTabs { get; set; }

        /// <summary>
        /// Object matching related settings. Could be null.
        /// </summary>
        public ObjectMatching ObjectMatching { get; set; }

        public bool EnableNextPrev { get; set; }

        public bool EnableCost { get; set; }

        public string CostDef { get; set; }

        public bool IsReadOnly { get; set; }

        public bool RequestSaveConfirmation { get; set; }

        public bool EnableSmartFill { get; set; }
        public bool AllowNewFromTemplate { get; set; }
        public bool AllowNewWithoutTemplate { get; set; }
        /// <summary>
        /// On completing of service sequence, we want to make them save the form.
        /// </summary>
        [JsonProperty("OnSaveCommand")]
        public ClientCommand OnSaveCommand { get; set; }
    }

    /// <summary>
    /// Details about each child object view.
    /// </summary>
    [Serializable]
    public class WorkspaceChildObjectView
    {
        public bool TargetMany { get; set; }
        public bool TargetIsAuditingData { get; set; }
        public bool Associated { get; set; }
        public Dictionary<string, bool> AllowDelete { get; set; }
        public List<DataLayer.NameDisplayPair> NewItemMenu { get; set; }
        public bool AllowLink { get; set; }
        public bool AllowUnlink { get; set; }
        public bool AllowGoto { get; set; }
    }

    /// <summary>
    /// A layout of the workspace object that has an approved Grid Definition.
    /// </summary>
    [Serializable]
    public class GridLayout : WorkspaceLayout
    {
        /// <summary>
        /// Grid Layout Type
        /// </summary>
        public static string LayoutType = "GridLayout";

        /// <summary>
        /// Grid Definition ID.
        /// </summary>
        public string GridDefinitionId { get; set; }

        /// <summary>
        /// Advised to use GridDefinitionId instead.
        /// </summary>
        public string GridDefinition { get; set; }
        /// <summary>
        /// Form Layout Id For Preview.
        /// </summary>
        public string PreviewFormId { get; set; }

        public FormDef PreviewFormDefinition { get; set; }
        public string NewFormViewId { get; set; }
        public string EditFormViewId { get; set; }

        public bool AllowNewFromTemplate { get; set; }

        public bool AllowNewWithoutTemplate { get; set; }

        public bool SaveGridStatePerUser {get; set; }

        public bool EnableColumnAutoFit { get; set; }

        public bool AllowRowMultiselect { get; set; }

        public bool EnableColumnFilter { get; set; }

        public bool AllowChoosingColums { get; set; }

        public bool EnablePagingToolbar { get; set; }

        public int DefaultMaxRowsPerPage { get; set; }

        public string DefaultGroupBy { get; set; }

        public string DefaultSortBy { get; set; }
    }

    public class ExtToolbarItems
    {
        /// <summary>
        /// Show the buttons in these toolbar items on the left of the default left anchor point.
        /// </summary>
        public List<ViewToolbarItem> LeftItems { get; set; }

        /// <summary>
        /// Show the buttons in these toolbar items on the right of the default left anchor point.
        /// Typically the layout won't have any items in both Left and Right items to prevent 
        /// potential button overlap. If there are more buttons then the buttons become scrollable.
        /// </summary>
        public List<ViewToolbarItem> RightItems { get; set; }
    }

    /// <summary>
    /// Rendering hints For Toolbar Item
    /// </summary>
    public class ViewToolbarItem
    {
        /// <summary>
        /// Text to be displayed for the item.
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Hot key that can be used to invoke the command associated with this item.
        /// </summary>
        public string HotKey { get; set; }

        /// <summary>
        /// Icon that is displayed to the left of the text.
        /// Please refer corresponding xtype rendering hints for details.
        /// BaseView also has a number of contants and examples for supporting methods.
        /// For example, GRID_ICON_NEW, and BaseView.SetIcon.
        /// </summary>
        public string IconCss { get; set; }

        /// <summary>
        /// View handler type
        /// </summary>
        public string HandlerType { get; set; }

        [Obsolete("please add view handler further down or override the javascript FormView.setupWebService method")]
        public ClientCommand Command { get; set; }

        /// <summary>
        /// Indicate under what conditions this item should be visible.
        /// </summary>
        public string VisibilityRule { get; set; }

        /// <summary>
        /// Indicate under what conditions this item should be enabled.
        /// </summary>
        public string WhenToEnableRule { get; set; }
    }

}
