/*
 * Serializable plain data: strRecId, name, description and icon strings, with no defaults.
 */
using System;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class CIServiceData
    {
        public string strRecId;
        public string strName;
        public string strDescription;
        public string strIcon;
    }
}
