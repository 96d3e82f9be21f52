/*
 * Serializable holder for one list value: record id, stored value, display text, price, attachment
 * id, table ref and extra field values, which start empty and grow through
 * AddAdditionalFieldValue.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ValidationList.Models
{
    [Serializable]
    public class QueryValidParameterValueResult
    {
        public object recId { get; set; }

        public string Value { get; set; }

        public string Display { get; set; }

        public decimal Price { get; set; }

        public string AttachmentRecId { get; set; }

        public string tableRef { get; set; }

        public List<string> AdditionalFieldValues { get; set; } = new List<string>();

        public void AddAdditionalFieldValue(string value)
        {
            AdditionalFieldValues.Add(value);
        }
    }
}
