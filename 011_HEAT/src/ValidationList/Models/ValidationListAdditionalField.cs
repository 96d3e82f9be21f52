/*
 * Config entry naming one extra field to return with each value row, read through fieldName.
 */
using System;

namespace HEAT.ValidationList.Models
{
    [Serializable]
    public class ValidationListAdditionalField
    {
        public string boName { get; set; }

        public string fieldName { get; set; }
    }
}
