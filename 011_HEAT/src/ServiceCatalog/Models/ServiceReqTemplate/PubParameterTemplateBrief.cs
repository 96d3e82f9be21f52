/*
 * The brief form of PubParameterTemplate: its three string fields, without parameters.
 */
using System;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class PubParameterTemplateBrief
    {
        public string strRecId;
        public string strName;
        public string strDescription;
    }
}
