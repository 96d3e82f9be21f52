/*
 * Serializable name and value pair with a display value and strRecId; the nested
 * PublicationParameterBrief carries only strRecId, a name and a type string.
 */
using System;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class ServiceReqTemplateParam
    {
        public string strRecId;
        public string strName;
        public string strValue;
        public string strDisplayValue;

        [Serializable]
        public class PublicationParameterBrief
        {
            public string strRecId;
            public string strName;
            public string strType;
        }
    }
}
