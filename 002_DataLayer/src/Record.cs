/*
 * Holds one row of a query result: the raw IDataRecord, one ObjectDataValue per query field, and
 * views over them by table (tf, original_tf) and by object metadata (of, original_of). original_of
 * is built with substitution turned off. After tf exists, the constructor turns the substitute
 * pairs into a map from a field's index to its substitute's index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    public partial class Record
    {
        internal readonly IDataRecord m_dataRecord;
        internal readonly ObjectDataValue[] m_valuesByIndex;
        public int RecordIndex { get; internal set; } = -1;

        /// <summary>
        /// A null record gives null; otherwise the result is the first field's value as a string.
        /// </summary>
        public static explicit operator string(Record record) => record?.m_valuesByIndex[0].GetString();
        internal readonly Dictionary<int, int> m_substituted_fields;
        internal readonly ObjectTableMap m_objectTableMap;
        public readonly ObjectRecord of;
        public readonly ObjectRecord original_of;
        public readonly TableRecord tf;
        public readonly TableRecord original_tf;
        internal readonly bool useServerTimeZone;

        public DataValue this[string queryFieldName] => tf[queryFieldName];
        public int GetFieldCount()
        {
            return tf.FieldNames.Length;
        }

        public IFieldMetaData GetFieldDef(int i)
        {
            return of.FieldMetaData[i];
        }

        public Type GetFieldType(int i)
        {
            return m_dataRecord.GetFieldType(i);
        }

        public string GetQueryFieldName(int i)
        {
            return tf.FieldNames[i];
        }

        public bool HasQueryField(string fieldName)
        {
            return tf.FieldNames.Contains(fieldName);
        }

        internal Record(IConnection conn, List<Field> fields, IDataRecord record, ObjectTableMap objectTableMap,
            Dictionary<Field, Field> substituteFields, bool useServerTimeZone)
        {
            m_dataRecord = record;
            m_valuesByIndex = new ObjectDataValue[fields.Count];
            m_objectTableMap = objectTableMap;
            // The object table map is assigned first because the ObjectRecord constructor reads it
            // to fill field metadata.
            of = new ObjectRecord(conn, this, fields.Count);
            original_of = new ObjectRecord(conn, this, fields.Count, false);
            tf = new TableRecord(this, fields, true);
            original_tf = new TableRecord(this, fields, false);

            int index = 0;
            foreach (var field in fields)
            {
                m_valuesByIndex[index] =
                    new ObjectDataValue(this, index, useServerTimeZone);
                index++;
            }

            this.useServerTimeZone = useServerTimeZone;


            //create a Dictionary of which fields are substituted
            m_substituted_fields = new Dictionary<int, int>();

            if (substituteFields != null)
            {
                foreach (var substitute in substituteFields)
                {
                    // Both ends are mapped through tf's result-name index, so tf must be built
                    // before this loop. When two substitutes target the same field, the first one
                    // is kept.
                    var field = tf.TableFieldNameToIndex[substitute.Key.ResultName];
                    var value = tf.TableFieldNameToIndex[substitute.Value.ResultName];
                    if (!m_substituted_fields.ContainsKey(field))
                    {
                        m_substituted_fields.Add(field, value);
                    }
                }
            }
        }

        public IDictionary<string, object> ToDictionary()
        {
            // With exactly one table, each key drops the table prefix by taking the second
            // dot-separated part, so "Orders.Total" becomes "Total". Otherwise the full name is
            // kept.
            return tf.FieldNames.ToDictionary(f =>
                   m_objectTableMap != null && m_objectTableMap.Tables.Count() == 1 ? f.Split('.')[1] : f,
                f => tf[f].GetValue());
        }
    }
}
