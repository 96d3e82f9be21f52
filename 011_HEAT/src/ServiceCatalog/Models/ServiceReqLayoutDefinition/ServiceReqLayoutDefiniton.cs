/*
 * Serializable layout settings: nColumnsCount starts at 1 and lstSections starts empty.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReqLayoutDefinition
{
    [Serializable]
    public class ServiceReqLayoutDefiniton
    {
        public int nColumnsCount = 1;
        public List<string> lstSections = new List<string>();
    }
}
