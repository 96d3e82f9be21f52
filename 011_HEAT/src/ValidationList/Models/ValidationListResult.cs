/*
 * Serializable container for a list's value rows, together with the table ref and the stored and
 * display field names.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ValidationList.Models
{
    [Serializable]
    public class ValidationListResult
    {
        public List<QueryValidParameterValueResult> ValidationList { get; set; } = new List<QueryValidParameterValueResult>();

        public string TableRef { get; set; }

        public string StoreField { get; set; }

        public string DisplayField { get; set; }
    }
}
