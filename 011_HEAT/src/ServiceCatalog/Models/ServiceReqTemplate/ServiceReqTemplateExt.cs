/*
 * Serializable extended template record that ServiceReqTemplateAndParameters and
 * ServiceReqTemplateExtPaging carry. Besides descriptive strings it holds an untyped Icon object,
 * a decimal price, integer delivery commitment and column count, three flags and a currency
 * symbol.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    [Serializable]
    public class ServiceReqTemplateExt
    {
        public string strRecId;
        public string strName;
        public string strItem;
        public string strDescription;
        public string strIcon;
        public string strServiceId;
        public object Icon;
        public decimal fPrice;
        public int nDeliveryCommitment;
        public int nColumnsCount;
        public bool bIsFormOffering;
        public bool bIsAllowAnonymousSubmit;
        public bool bIsExternal;
        public string CurrencySymbol;
    }
}
