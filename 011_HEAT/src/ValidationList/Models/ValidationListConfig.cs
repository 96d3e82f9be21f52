/*
 * Serializable config whose nested data lists the additional fields that QueryValidParameterValues
 * appends to each value row.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ValidationList.Models
{
    [Serializable]
    public class ValidationListConfig
    {
        public ConfigData configData { get; set; }

        [Serializable]
        public class ConfigData
        {
            public List<ValidationListAdditionalField> validationListAdditionalConfig { get; set; }
        }
    }
}
