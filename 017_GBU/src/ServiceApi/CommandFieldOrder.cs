/*
 * Pairs a field name with the zero-based position that Mapping.CreateCommand assigns to it.
 */
using System;

namespace GBU.ServiceApi
{
    [Serializable]
    public class CommandFieldOrder
    {
        public string FieldName { get; set; }

        public int Index { get; set; }
    }
}
