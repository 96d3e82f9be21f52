/*
 * A template's data plus strOrigRecId, kept alongside the draft's own strRecId.
 */
using System;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;

namespace HEAT.ServiceCatalog.Models
{
    [Serializable]
    public class scServiceReqDraft : ServiceReqTemplateData
    {
        public string strOrigRecId;
    }
}
