/*
 * Presents one Record's values through object-table metadata, so callers can read a field by query
 * field, by table key and field name, or by object table. Every read funnels into
 * GetQueryFieldValue, which tries these in turn: a calculated-rule expression, a redirect from a
 * non-stored link field to its id field, a Currency built from an amount plus its code field, then
 * a substituted value, and finally the record's stored value at the field's index. Record builds
 * two instances over itself, one allowing substitution and one not. Both read the same value
 * array, substitution map and object table map.
 */
using System;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Currency = MetaDataDefinition.Revisions.R1.Currency;

namespace DataLayer
{
    public class ObjectRecord
    {
        /// <summary>
        /// Metadata for each query position, filled from the object table map. Positions with no
        /// matching object field stay null, and so does every position when the map is null.
        /// </summary>
        internal readonly IFieldMetaData[] FieldMetaData;
        private readonly IConnection _connection;
        private readonly Record _r;
        /// <summary>
        /// When false, IsValueSubstituted is false for every field, so reads return the record's
        /// own value rather than a substitute.
        /// </summary>
        private readonly bool _allowSubstitution = true;

        internal ObjectRecord(IConnection conn, Record r, int fieldCount)
        {
            _connection = conn;
            _r = r;
            FieldMetaData = new IFieldMetaData[fieldCount];
            if (r.m_objectTableMap != null)
            {
                foreach (var ot in r.m_objectTableMap.Tables)
                {
                    foreach (var objectField in ot.Fields.Values)
                    {
                        // Index -1 marks an object field that is not in the query's field list, so
                        // it has no slot to fill.
                        if (objectField.Index != -1)
                            FieldMetaData[objectField.Index] = objectField.Field;
                    }
                }
            }
        }

        internal ObjectRecord(IConnection conn, Record r, int fieldCount, bool allowSubstitution) :
            this(conn, r, fieldCount)
        {
            _allowSubstitution = allowSubstitution;
        }
        
        public ObjectDataValue GetQueryFieldValue(QueryField qf, bool bypassCalculation,
            ExpressionEvals expressionEvals = null)
        {

            if (qf is ObjectField of)
            {
                IFieldCalculateRule calcRule;
                of.ObjectTable.Table.CalculatedRules.TryGetValue(of.Field.FieldName, out calcRule);
                // A calculated value is produced only when a rule with an expression exists, the
                // caller did not ask to bypass it, and the rule is OnReadOnly or recalculates on
                // load. Every other case falls through to the later checks.
                if (calcRule != null && calcRule.CalculatedExpression != null && !bypassCalculation)
                {
                    if (calcRule.Calculated == CalculatedType.OnReadOnly ||
                        calcRule.RecalculateOnLoad)
                    {
                        IExpressionMetaData exp = calcRule.CalculatedExpression;
                        // Field references in the expression are resolved against this same
                        // record, scoped to the field's table key.
                        var queryFieldResolver = new QueryFieldResolver(_r, of.ObjectTable.TableKey);
                        var val = ExpressionEvalContext.GetValue(exp, queryFieldResolver, null,
                            _r.m_objectTableMap.m_session, _connection, expressionEvals, of.ObjectTable.Table.TableRef,
                            ruleName: calcRule.Name);
                        object outputval, outpuvalOriginal = val;

                        // If conversion to the field's data type fails, the raw expression result
                        // is kept and no error is raised.
                        if (DBDataTypeConversion.TryConvertValueToType(
                                    of.Field.DataType, val, out outputval,
                                    () => CurrencyController.DefaultCurrencyDelegate(_r.m_objectTableMap.m_session),
                                    _r.m_objectTableMap.m_session).ok)
                            val = outputval;

                        // Without complex types, a currency result reverts to the pre-conversion
                        // value, turned into its string form when it is a Currency.
                        if (!_r.m_objectTableMap.ReturnComplexTypes &&
                            of.Field.DataType == MetaDataDefinition.DBDataType.Currency)
                            val = outpuvalOriginal is Currency ? outpuvalOriginal.ToString() : outpuvalOriginal;

                        // Index -1 gives a value that is not tied to any column of the record.
                        return new ObjectDataValue(_r, -1, _r.useServerTimeZone) {Value = val};
                    }
                }

                // A link field that is not stored has no column of its own, so its value is read
                // from the id field named by the link in the same object table.
                if (of.Field != null && of.Field.Link != null && !of.Field.Stored &&
                    of.ObjectTable.Fields.TryGetValue(of.Field.Link.LinkIdFieldRef,
                        out var of2IdField))
                {
                    return GetQueryFieldValue(of2IdField, bypassCalculation);
                }

                if (_r.m_objectTableMap.ReturnComplexTypes &&
                    of.Field.DataType == MetaDataDefinition.DBDataType.Currency &&
                    of.Index > -1)
                {
                    var value = _r.m_valuesByIndex[qf.Index].FetchDecimal();

                    var fieldName = CurrencyController.GetCurrencyCodeFieldName(of.Field);

                    // A null amount or a missing currency code field skips the Currency and falls
                    // through to substitution and the stored value.
                    if (value != null && of.ObjectTable.Fields
                            .TryGetValue(fieldName, out var curField))
                    {
                        var res = new ObjectDataValue(_r, -1, _r.useServerTimeZone);
                        // Example: an amount of 12.5 with Scale 2 is formatted with "F2" as
                        // "12.50" and parsed back to 12.50, then paired with the string read from
                        // the code field.
                        var innnerValue = Convert.ToDecimal(value.Value);
                        res.Value = new Currency(
                            Convert.ToDecimal(innnerValue.ToString("F" + of.Field.Scale)),
                            _r.m_valuesByIndex[curField.Index].GetString());
                        return res;
                    }
                }
            }

            // A field outside the query has no stored slot, so an empty value is returned.
            if (qf.Index == -1)
            {
                return new ObjectDataValue(_r, -1, _r.useServerTimeZone);
            }

            if (IsValueSubstituted(qf))
            {
                var substitutedFieldIndex = _r.m_substituted_fields[qf.Index];

                //Fixes DCT-8007 when the main export query has a preview button that points to another grid. The preview
                //button object data is on the same Record and it will try to substitute with data from the main grid
                //eventhough the metadata of the object is not of the main grid.
                //Before need to find if the object metatata is in the main grid.
                //
                // Actually - we should lookup the index from the meta data - but we will use a hack for now - look at the value 
                // If the value is "0", look in the stored version, if we have one by that name
                var fieldIndex = (_r.m_dataRecord.GetValue(substitutedFieldIndex).ToString() == "0") &&
                                 (_r.of.FieldMetaData[qf.Index].ToString() != "0")
                    ? qf.Index
                    : substitutedFieldIndex;

                // A null or empty substitute is ignored, and the field's own stored value is
                // returned instead.
                if (!_r.m_valuesByIndex[fieldIndex].IsNull() &&
                     _r.m_valuesByIndex[fieldIndex].GetString() != string.Empty)
                {
                    // We found a substitution value too, so return it
                    var substValue = _r.m_valuesByIndex[fieldIndex];
                    return new ObjectDataValue(_r, substValue.FieldIndex, true, _r.useServerTimeZone)
                        {Value = substValue.Value};
                }
            }

            // Returns the record's own ObjectDataValue instance for that index, not a copy.
            return _r.m_valuesByIndex[qf.Index];
        }

        /// <summary>
        /// Requires both that this instance allows substitution and that Record mapped the field's
        /// index to a substitute index.
        /// </summary>
        public bool IsValueSubstituted(QueryField qf) =>
            _allowSubstitution && _r.m_substituted_fields.ContainsKey(qf.Index);

        /// <summary>
        /// Indexer reads never bypass calculation and pass no expression cache.
        /// </summary>
        public ObjectDataValue this[QueryField qf] =>
            GetQueryFieldValue(qf, false);

        public ObjectDataValue this[string tableKey, string fieldName] =>
            GetObjectDataValue(tableKey, fieldName);

        public ObjectDataValue GetObjectDataValue(string tableKey, string fieldName,
            ExpressionEvals expressionEvals = null)
        {
            var bypassCalculation = false;
            var of2 = _r.m_objectTableMap.FindField(tableKey, fieldName, null);

            //Expression eval optimization 
            if (expressionEvals != null)
            {
                // A field missing from the query is compared as an empty value.
                var currfieldval =
                    (of2.Index == -1
                        ? new ObjectDataValue(_r, -1, _r.useServerTimeZone)
                        : _r.m_valuesByIndex[of2.Index]).GetValue();
                // When EQ reports that the recorded value for this field matches the current one,
                // the calculated rule is skipped. Otherwise the current value is recorded for the
                // next call and the rule runs.
                if (expressionEvals.EQ(tableKey, fieldName, currfieldval))
                {
                    bypassCalculation = true;
                }
                else
                {
                    expressionEvals.SetValue(tableKey, fieldName, currfieldval);
                }
            }

            var res = GetQueryFieldValue(of2, bypassCalculation, expressionEvals);
            return res;
        }

        public ObjectDataValue this[ObjectTable ot, string fieldName]
        {
            get
            {
                // Names starting with '[' or '(' are resolved through FindField by table key; any
                // other name is looked up directly in the table's Fields.
                if (fieldName[0] == '[' || fieldName[0] == '(')
                {
                    return this[ot.TableKey, fieldName];
                }
                else
                {
                    return this[(QueryField) ot.Fields[fieldName]];
                }
            }
        }
    }
}
