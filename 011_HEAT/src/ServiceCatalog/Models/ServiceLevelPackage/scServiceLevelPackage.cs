/*
 * Serializable package record kept as public fields; the Name property reads and writes strName
 * directly, so both always hold the same value.
 */
using System;

namespace HEAT.ServiceCatalog.Models.ServiceLevelPackage
{
    [Serializable]
    public class scServiceLevelPackage
    {
        public string strRecId;
        public string strName;
        public string strDescription;
        public string strServiceId;

        public string Name
        {
            get { return strName; }
            set { strName = value; }
        }
    }
}
