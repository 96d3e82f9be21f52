using System;
using System.Collections.Generic;

namespace SaaS.WebUI.ObjectWorkspace
{

    [Serializable]
    public class WorkspaceTabData
    {
        public bool TargetMany;
        public bool TargetIsAuditingData;
        public bool Associated;
        public Dictionary<string, bool> AllowDelete;
        public List<DataLayer.NameDisplayPair> NewItemMenu;
        public bool AllowLink;
        public bool AllowUnlink;
        public bool AllowGoto;
    }

    /// <summary>
    /// The workspace configuration that controls the layout, search and actions.
    /// </summary>
    [Serializable]
    public class WorkspaceConfiguration
    {
        /// <summary>
        /// TableRef in MetaDataDef.
        /// </summary>
        public string TableRef { get; set; }
        /// <summary>
        /// Name of the object.
        /// </summary>
        public string ObjectName { get; set; }
        /// <summary>
        /// Display Name.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Description.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Help URL
        /// </summary>
        public string HelpURL { get; set; }
        /// <summary>
        /// Table's state, Live or Draft.
        /// </summary>
        public string State { get; set; }

        public SearchConfiguration SearchConfiguration { get; set; }

        public string InitialLayoutId { get; set; }

        public List<string> Errors { get; set; }
    }
}
