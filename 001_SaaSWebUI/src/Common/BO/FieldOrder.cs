/*
 * Pairs a field name with its integer position in an ordering.
 */
using System;

namespace SaaS.WebUI.Common.BO
{
    public class FieldOrder
    {
        public int Index { get; set; }
        public string FieldName { get; set; }
    }
}
