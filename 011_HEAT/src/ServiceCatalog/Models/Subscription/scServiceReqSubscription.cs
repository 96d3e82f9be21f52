/*
 * Serializable subscription to a request template, with its parameters grouped into categories
 * plus a layout name, layout table reference and LayoutData. lstParamCategories starts empty and
 * has the element type RequestFieldResolver.Create takes; the string fields start null.
 */
using System;
using System.Collections.Generic;
using SaaS.WebUI.ObjectWorkspace;

namespace HEAT.ServiceCatalog.Models.Subscription
{
    [Serializable]
    public class scServiceReqSubscription
    {
        public string strRecId;
        public string strName;
        public List<ServiceReq.scServiceReqTemplateParamCategory> lstParamCategories = new List<ServiceReq.scServiceReqTemplateParamCategory>();
        public string strSubscriptionRecId;
        public string strDateSubscribed;
        public string strOrgUnitId;
        public string strItem;
        public string strDescription;
        public string strServiceName;
        public string strUserName;
        public string strLayoutName;
        public string strLayoutTableRef;
        public LayoutData LayoutData;
    }
}
