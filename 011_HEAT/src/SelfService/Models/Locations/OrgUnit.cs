/*
 * Serializable node of an org unit tree, with its children in lstSubCategories. RecId is a second
 * name for strRecId, so setting either one changes both.
 */
using System;
using System.Collections.Generic;

namespace HEAT.SelfService.Models.Locations
{
    [Serializable]
    public class OrgUnit
    {
        public string strRecId { get; set; }

        public string strName { get; set; }

        public string strParentRecId { get; set; }

        public List<OrgUnit> lstSubCategories { get; set; } = new List<OrgUnit>();

        public string RecId
        {
            get { return strRecId; }
            set { strRecId = value; }
        }
    }
}
