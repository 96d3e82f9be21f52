/*
 * Serializable pairing of a form field name with a constraint field name.
 */
using System;

namespace HEAT.ServiceCatalog.Models.ServiceReqTemplateParam
{
    [Serializable]
    public class ValidationConstraint
    {
        public string FormFieldName;
        public string ConstraintFieldName;
    }
}
