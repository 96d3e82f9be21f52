/*
 * Settings for one item type: table names, layout, service request view switches and flags that
 * hide the approve or deny confirmation.
 */
using System.Collections.Generic;

namespace HEAT.MyItems.Models
{
    public class ItemConfig
    {
        public string TableRef;
        public string Name;
        /// <summary>
        /// ItemConfig nests itself here, and the list stays null until assigned.
        /// </summary>
        public List<ItemConfig> SupportedChildTypes;
        public string TableName;
        public ServiceRequestView serviceRequestView;
        public string LayoutName;
        public object LayoutData;
        public bool hideApprovalApproveConfirmation;
        public bool hideApprovalDenyConfirmation;
    }
}
