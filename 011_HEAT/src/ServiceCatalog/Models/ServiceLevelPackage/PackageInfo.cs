/*
 * Serializable package summary with its service's id and name and the ids of linked templates, in
 * a list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceLevelPackage
{
    [Serializable]
    public class PackageInfo
    {
        public string strRecId;
        public string strName;
        public string strServiceId;
        public string strServiceName;
        public List<string> lstTemplateIds = new List<string>();
    }
}
