/*
 * Holds one key field's name, its text value and a case-sensitivity flag, as Mapping.GetUniqueKey
 * builds them.
 */
using System;

namespace GBU
{
    [Serializable]
    public class UniqueKeyContainer
    {
        public string FieldName { get; set; }

        public string Value { get; set; }

        public bool CaseSensitive { get; set; }
    }
}
