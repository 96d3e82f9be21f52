/*
 * Serializable category that nests further categories through lstSubCategories, which starts
 * empty, so a tree can be built from it. The two-argument constructor sets only strRecId and
 * strName; the parameterless one leaves all but the list unset.
 */
using System;
using System.Collections.Generic;
using DataLayer;

namespace HEAT.ServiceCatalog.Models
{
    [Serializable]
    public class scServiceReqCategory
    {
        public string strRecId;
        public string strName;
        public string strDisplayName;
        public string strDescription;
        public string strIcon;
        public string strParentId;
        public int iOrder;
        public bool bDisabled;
        public TranslationTable dctTranslations;
        public List<scServiceReqCategory> lstSubCategories = new List<scServiceReqCategory>();

        public scServiceReqCategory()
        {
        }

        public scServiceReqCategory(string recId, string name)
        {
            strRecId = recId;
            strName = name;
        }
    }
}
