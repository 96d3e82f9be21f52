/*
 * Describes one service request template parameter plus a name and value pair in strParName and
 * strParValue. Its other fields match OBTATECServiceReqTemplateParam: label, type, visibility and
 * validation flags, required and auto-fill expressions, and validation list references.
 */
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
    public class OBTATECInternalServiceReqParam
    {
        public string strName;
        public string strParName;
        public string strParValue;

        public string strLabel;
        public string strDescription;
        public string strType;
        public bool bAllowSelectByUser;
        public bool bDBValidated;
        public string strRequiredExpression;
        public bool isCalculated;
        public bool autoFillOnlyWhenEmpty;
        public string strValidationListRecId;
        public string strValidationListTableRef;
        public bool bIsHidden;
        public string strRecId;

        /// <summary>
        /// Constraints and trigger fields come both as lists and as single string forms.
        /// </summary>
        public List<ValidationConstraint> validationConstraints;
        public string strValidationConstraints;
        public string strAutoFillExpression;
        public List<string> triggerFields;
        public string strTriggerFields;
        public string strDefaultValue;
    }
}
