/*
 * Maps the result names of query fields to positions in a Record's value array and serves
 * DataValue objects by name or by position. Names compare case-insensitively. Lookups can be
 * redirected through the record's m_substituted_fields map: when an index has a substitute whose
 * value is not null, the substitute is returned instead.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace DataLayer
{
    public class TableRecord
    {
        private readonly Record _r;

        internal virtual IDictionary<string, int> TableFieldNameToIndex { get; }
        internal virtual string[] FieldNames { get; }
        /// <summary>
        /// When false, both indexers ignore m_substituted_fields and return the value at the
        /// requested position.
        /// </summary>
        readonly bool _allowSubstitution = true;

        internal TableRecord(Record r, List<QuerySyntax.Field> fields, bool allowSubstitution = true)
        {
            _r = r;
            _allowSubstitution = allowSubstitution;
            TableFieldNameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            FieldNames = new string[fields.Count];

            int index = 0;
            foreach (string fieldName in fields.Select(f => f.ResultName))
            {
                // Empty and repeated names are skipped but still use up an index, so positions
                // keep matching the fields list. Example: A, b, a map A to 0 and b to 1, leaving
                // FieldNames[2] null.
                if (!string.IsNullOrEmpty(fieldName) && !TableFieldNameToIndex.ContainsKey(fieldName))
                {
                    TableFieldNameToIndex.Add(fieldName, index);
                    FieldNames[index] = fieldName;
                }

                ++index;
            }
        }

        public virtual DataValue this[string queryFieldName]
        {
            get
            {
                // An unknown name throws here, whereas GetOrdinal returns -1.
                if (!TableFieldNameToIndex.TryGetValue(queryFieldName, out int index))
                    throw new Exception("query field not found in the record: {0}"._S(queryFieldName));
                // A substitute is used only when its value is not null; otherwise the field's own
                // value is returned, even if that is null too.
                if (_allowSubstitution && _r.m_substituted_fields.ContainsKey(index))
                {
                    int replacement = _r.m_substituted_fields[index];
                    if (!_r.m_valuesByIndex[replacement].IsNull())
                        return _r.m_valuesByIndex[replacement];
                }
                return _r.m_valuesByIndex[index];
            }
        }

        public virtual DataValue this[int i]
        {
            get
            {
                // Applies the same substitution rule as the name indexer.
                if (_allowSubstitution && _r.m_substituted_fields.ContainsKey(i))
                {
                    int replacement = _r.m_substituted_fields[i];
                    if (!_r.m_valuesByIndex[replacement].IsNull())
                        return _r.m_valuesByIndex[replacement];
                }
                
                return _r.m_valuesByIndex[i];
            }
        }

        /// <summary>
        /// Returns the position before substitution, so a later this[int] lookup still applies the
        /// substitute.
        /// </summary>
        public int GetOrdinal(string queryFieldName)
        {
            return TableFieldNameToIndex.TryGetValue(queryFieldName, out int index) ? index : -1; 
        }
    }
}
