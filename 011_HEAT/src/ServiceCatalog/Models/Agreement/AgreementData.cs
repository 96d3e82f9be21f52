/*
 * Serializable agreement record kept as public fields: ids for a service, package and org unit, a
 * name and description, and template ids in a list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.Agreement
{
    [Serializable]
    public class AgreementData
    {
        public string strRecId;
        public string strServiceId;
        public string strPackageId;
        public string strOrgUnitId;
        public string strName;
        public string strDescription;
        public List<string> lstTemplateIds = new List<string>();
    }
}
