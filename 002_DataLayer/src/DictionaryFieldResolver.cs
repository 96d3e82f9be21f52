/*
 * Serves field values from an in-memory dictionary through the resolver interfaces, so code that
 * expects a record resolver can run against fixed data. Every value lookup funnels into the
 * qualified GetValue, which maps the field name through GetFieldName first. The record id and the
 * object reference both come from the "RecId" entry, and the table key is the string given at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DataLayer.Localization;
using System.Linq.Expressions;
using DataLayer.AbsoluteReferences;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class DictionaryFieldResolver : IFieldResolver, IQualifiedFieldResolver, IObjectReferenceProvider
    {
        /// <summary>
        /// Private copy made in the constructor, so later changes to the caller's dictionary are
        /// not seen here.
        /// </summary>
        Dictionary<string, object> fieldValues;
        string tableRef;

        public DictionaryFieldResolver(Dictionary<string, object> fieldValues, string tableRef = "TestTable")
        {
            // Passing the source comparer keeps its key matching; a source built with
            // StringComparer.OrdinalIgnoreCase still finds keys regardless of case.
            this.fieldValues = new Dictionary<string, object>(fieldValues, fieldValues.Comparer);
            this.tableRef = tableRef;
        }

        /// <summary>
        /// The intermediate copy made here uses the default string comparer, so key matching
        /// through this constructor is ordinal and case-sensitive.
        /// </summary>
        public DictionaryFieldResolver(IDictionary<string, object> fieldValues, string tableRef = "TestTable") : this(new Dictionary<string, object>(fieldValues), tableRef)
        {
        }

        public object GetValue(string fieldRef, ISelectorQualifier qualifier, ExpressionEvals expressionEvals = null)
        {
            object value;
            var name = GetFieldName(fieldRef, qualifier);

            if (fieldValues.TryGetValue(name, out value))
            {
                return value;
            }

            // The message names the field as requested, not the localized column name that was
            // actually looked up.
            throw new ArgumentException(string.Format("Resolver does not contain value for '{0}' field", fieldRef));
        }

        public object GetValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            return GetValue(fieldRef, ObjectFieldQualifier.Current, expressionEvals);
        }

        public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            // Ignores lambdaParam and embeds the value held at this moment as a constant, so the
            // expression does not follow later data.
            return Expression.Constant(GetValue(fieldRef));
        }

        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            return Convert.ToString(GetValue(fieldRef, ObjectFieldQualifier.Current, expressionEvals));
        }

        public string TableKey
        {
            get { return tableRef; }
        }

        public string Id
        {
            get
            {
                object id;

                if (!fieldValues.TryGetValue("RecId", out id))
                {
                    // Null when no "RecId" entry exists, while ObjectReference below still builds
                    // a reference in that case.
                    return null;
                }

                return Convert.ToString(id);
            }
        }

        private string GetFieldName(string fieldRef, ISelectorQualifier qualifier)
        {
            if (qualifier.Qualifier == SelectorQualifierType.Language)
            {
                // A Language qualifier must carry at least one argument, the first being the
                // language, because First() throws on an empty list; every other qualifier,
                // including Current and Neutral, uses fieldRef unchanged.
                return LocalizationUtils.GetLocalizedColumnName(fieldRef, Convert.ToString(qualifier.Arguments.First()));
            }

            return fieldRef;
        }

        public SelectorQualifierType SupportedQualifiers
        {
            get { return SelectorQualifierType.Language | SelectorQualifierType.Current | SelectorQualifierType.Neutral; }
        }

        public ObjectReference ObjectReference
        {
            get
            {
                object id;
                fieldValues.TryGetValue("RecId", out id);

                return new ObjectReference(tableRef, Convert.ToString(id));
            }
        }

        public ValidatedFieldInfo GetValidatedField(string fieldRef)
        {
            return null;
        }

        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
        	return null;
        }
    }
}
