/*
 * Plain data holders: flags describing a child panel's relationship, and the list, form and child
 * panel metadata of a layout panel.
 */
using Newtonsoft.Json;

namespace DataLayer
{
    /// <summary>
    /// A child panel's table and flags for the kind of relationship that links it to its parent.
    /// </summary>
    public class ChildPanelData
    {
        public string tableRef;
        public bool isForMasterTable;
        public bool relationshipAllowsLink;
        public bool relationshipTargetsMany;
        public bool relationshipTargetsAudit;
        public bool relationshipTargetsAttachment;
        public bool relationshipTargetsExactlyOne;
    }

    public class LayoutPanelDef
    {
        public MetaDataDefinition.Revisions.R1.ReadOnly.IListViewMetaData ListView;
        public MetaDataDefinition.Revisions.R1.ReadOnly.IFormViewMetaData FormView;
        public MetaDataDefinition.Revisions.R1.FormViewChildPanelMetaData ChildPanel;
        public MetaDataDefinition.Revisions.R1.FormViewMetaData ChildPanelParentView;
    }
}
