/*
 * Serializable definition of one request template parameter. RequestFieldResolver looks it up by
 * strName ignoring case, returns strDefaultValue as its value, fills empty display defaults from
 * it and parses strTriggerFields into triggerFields.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplateParam
{
    [Serializable]
    public class scServiceReqTemplateParam
    {
        public string strRecId;
        public string strName;
        public string strType;
        public string strDefaultValue;
        public string strDefaultDisplayValue;
        public string strDefaultPureDisplayValue;
        public string strLabel;
        public string strDescription;
        public int nSequenceNum;
        public bool bAllowSelectByUser;
        public bool bDBValidated;
        public bool bIsHidden;
        public bool isCalculated;
        public bool autoFillOnlyWhenEmpty;
        public string strRequiredExpression;
        public string strAutoFillExpression;
        public string strValidationListRecId;
        public string strValidationListTableRef;
        public string strValidationConstraints;
        public List<ValidationConstraint> validationConstraints;
        /// <summary>
        /// Comma- or semicolon-separated names; ParseExepressions turns them into triggerFields,
        /// which then also gains the triggers of those triggers.
        /// </summary>
        public string strTriggerFields;
        public List<string> triggerFields;
    }
}
