/*
 * Data shaped for a client: FieldMap gives each field's column index in the object arrays of Data,
 * matching what ValidationListItem's PrepareFieldMap and PrepareForClient produce.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public sealed class ValidationListClientDataContainer
    {
        public Dictionary<string, int> FieldMap { get; set; }
        public List<object[]> Data { get; set; }
        public string SameAs { get; set; }
        public bool More { get; set; }
        public bool AutoSelectSingleValue { get; set; }
    }
}
