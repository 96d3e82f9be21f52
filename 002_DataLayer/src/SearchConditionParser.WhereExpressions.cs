/*
 * Builds the LINQ where-predicates over Record that turn search conditions into SQL-translatable
 * expressions. Nested SearchCondition lists are walked by two mutually recursive methods sharing a
 * call-depth limit. Each condition is first expanded into advanced conditions, and each of those
 * is turned into one expression by GetSearchExpression. The results are joined by each condition's
 * join rule into a single lambda. Helpers build interval, LIKE and full-text expressions, escape
 * LIKE wildcards, and parse date values given as strings, DateTime or Date. Separate public entry
 * points serve the API condition type and simple field equal or prefix lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Adv;
using MetaDataDefinition.Revisions.R1.Extension;

using System.Linq.Expressions;
using DataLayer.SimpleParser;

namespace DataLayer
{
    public partial class SearchConditionParser
    {
        private static Expression BuildIntervalExpression(string fieldName, string op, ExpressionMetaData fieldValueExp, string tableKey, string otherTableKey, ISessionContext context)
        {
            // The clone keeps the caller's metadata untouched while the field is appended to its
            // FieldRefs. The new FieldNode indexes that last entry, so with two existing refs the
            // field lands at index 2.
            ExpressionMetaData rightExpMD = (ExpressionMetaData)fieldValueExp.Clone();
            var leftNode = new ExpressionMetaData.FieldNode();
            rightExpMD.FieldRefs.Add(fieldName);
            leftNode.FieldIndex = rightExpMD.FieldRefs.Count() - 1;

            var binNode = new ExpressionMetaData.BinaryNode();
            binNode.Left = leftNode;
            switch (op)
            {
                case "[]":
                    binNode.Op = ExpressionMetaData.BinaryOp.Interval;
                    break;
                case "][":
                    binNode.Op = ExpressionMetaData.BinaryOp.IntervalRight;
                    break;
                case "]":
                    binNode.Op = ExpressionMetaData.BinaryOp.IntervalRightExc;
                    break;
                case "!]":
                    binNode.Op = ExpressionMetaData.BinaryOp.IntervalRightExcLeftInc;
                    break;
                case "[":
                    binNode.Op = ExpressionMetaData.BinaryOp.IntervalLeft;
                    break;
                case "![":
                    binNode.Op = ExpressionMetaData.BinaryOp.IntervalLeftExcRightInc;
                    break;
                default:
                    break;
            }
            // The final tree is "field <interval op> value expression", with the operator picked
            // from the condition string above.
            binNode.Right = fieldValueExp.Tree;
            rightExpMD.Tree = binNode;

            QueryFieldResolver leftResolver = new QueryFieldResolver(tableKey);
            // A resolver for the second table is created only when the condition names one;
            // otherwise value-side field refs resolve through the left table alone.
            QueryFieldResolver rightResolver = (otherTableKey!=null) ? new QueryFieldResolver(otherTableKey) : null;
            Expression<Func<Record, bool>> rightExpression = ExpressionToSQL.GetSQLExpression<bool>(rightExpMD, leftResolver, rightResolver, context);           
            // Only the lambda body is returned, so the caller can combine it with other
            // conditions.
            return rightExpression.Body;
        }

        /// <summary>
        /// With a field reference the field is found through the table key. Otherwise the
        /// QueryField, as used for aliases, is indexed directly. searchFor must already contain its
        /// wildcards.
        /// </summary>
        private static Expression BuildLikeExpression(string tableKey, string leftFieldRef, QueryField leftField, string searchFor)
        {
            if (!string.IsNullOrEmpty(leftFieldRef))
            {
                Expression<Func<Record, bool>> searchExpression = 
                    r => SQLFunctions.Like(r.of[tableKey, leftFieldRef], searchFor);
                return searchExpression.Body;
            }
            else
            {                
                Expression<Func<Record, bool>> searchExpression = 
                    r => SQLFunctions.Like(r.of[leftField], searchFor);
                return searchExpression.Body;                
            }            
        }

        /// <summary>
        /// Accepts a string, parsed by ParseFieldValueArray, as well as a string list or string
        /// array. Any other non-null type throws.
        /// </summary>
        private static string[] ParseListValues(object fieldValue, string fieldName)
        {
            if (fieldValue is string)
                return ParseFieldValueArray((string)fieldValue);
            if (fieldValue is List<string>)
                return (fieldValue as List<string>).ToArray();
            if (fieldValue is string[])
                return (string[])(fieldValue);

            if (fieldValue == null)
                return new string[] { string.Empty };

            throw new Exception(S._S("invalid value type {0} for list condition for field {1} in search condition", fieldValue.GetType(), fieldName));
        }

        private static Expression BuildFullTextSearchExpression(AdvancedSearchCondition c, string tableKey, string leftFieldRef, QueryField leftField, ISessionContext context)
        {
            bool queryNotEquals = c.Condition == "{{}}";
            string searchFor;
            // The four-digit LCID and the stop-word set both come from the session's language
            // pack. The stop words are fetched from the server on each call.
            string lcid = ObjectQuery.GetFourDigitLCID(context.LanguagePack()).ToString();
            HashSet<string> textStopWords = ObjectQuery.RetrieveFullTextStopWordsFromServer(context, context.LanguagePack());

            FullTextSearch fullTextSearch = new FullTextSearch(c.FieldValue.ToString(), null, FullTextSearchOptions.StemAll, textStopWords);
            searchFor = "";
            // The stemmed AND terms are joined with " AND ", so terms "foo" and "bar" give "foo
            // AND bar".
            foreach (string s in fullTextSearch.AndExpressions)
            {
                if (searchFor.Length > 0)
                {
                    searchFor = searchFor + " AND ";
                }
                searchFor = searchFor + s;
            }
            // If every word was removed as a stop word, no term is left and the condition is
            // rejected.
            if (searchFor == "")
            {
                throw new Exception(S._S("The specified search string contains only noise words: {0}", c.FieldValue.ToString()));
            }

            // "{{}}" sets queryNotEquals, which picks between the Contains and NotContains forms.
            // Each form then uses either the field reference or the QueryField, as in
            // BuildLikeExpression.
            if (queryNotEquals)
            {
                if (!string.IsNullOrEmpty(leftFieldRef))
                {
                    Expression<Func<Record, bool>> searchExpression = r => SQLFunctions.Contains(r.of[tableKey, leftFieldRef], searchFor, lcid);
                    return searchExpression.Body;
                }
                else
                {
                    Expression<Func<Record, bool>> searchExpression = r => SQLFunctions.Contains(r.of[leftField], searchFor, lcid);
                    return searchExpression.Body;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(leftFieldRef))
                {
                    Expression<Func<Record, bool>> searchExpression = r => SQLFunctions.NotContains(r.of[tableKey, leftFieldRef], searchFor, lcid);
                    return searchExpression.Body;
                }
                else
                {
                    Expression<Func<Record, bool>> searchExpression = r => SQLFunctions.NotContains(r.of[leftField], searchFor, lcid);
                    return searchExpression.Body;
                }
            }
        }

        public static Expression<Func<Record, bool>> BuildSearchInfoWhereApi(IEnumerable<ISearchCondition> scs, ObjectTable ot, Dictionary<string, string> relPathMap, Dictionary<string, QueryField> fieldAliasMap, ISessionContext context)
        {
            List<SearchConditionWithRelatedRefs> scsWithRelateObjectRefsList = new List<SearchConditionWithRelatedRefs>();
            List<AdvancedSearchCondition> searchConditions = new List<AdvancedSearchCondition>();

            List<ISearchCondition> searchConditionsList = scs.ToList();
            // Context names and relation info are computed once for the whole list, because
            // BuildRelatedObjectRefs reads them by index. The order of conditions therefore
            // affects each condition's related refs.
            List<string> defaultContextNames = BuildDefaultContextNames(searchConditionsList, context);
            List<List<RelInfo>> relInfoList = BuildRelInfoList(searchConditionsList);

            for (int i = 0; i < searchConditionsList.Count(); i++)
            {
                var curScWithRelatedRefs = new SearchConditionWithRelatedRefs(searchConditionsList[i]);
                curScWithRelatedRefs.RelatedObjectRefs = BuildRelatedObjectRefs(i, searchConditionsList, defaultContextNames, relInfoList);
                scsWithRelateObjectRefsList.Add(curScWithRelatedRefs);
            }

            foreach (var sc in scsWithRelateObjectRefsList)
            {
                // One condition can expand into several advanced conditions, all of which are
                // collected before the combined expression is built.
                var ascList = GetAdvancedSearchCondition(ot.Table.TableRef, ot.Table.TableRef, null, context, null, null,
                                                         null, null, null,
                                                         sc.Condition);
                searchConditions.AddRange(ascList);
            }

            return BuildAdvancedSearchInfoExpressions(searchConditions, ot.TableKey, context);
        }

        public static Expression<Func<Record, bool>> BuildSearchInfoWhere(IEnumerable<SearchCondition> scs, ObjectTable ot, Dictionary<string, string> relPathMap, Dictionary<string, QueryField> fieldAliasMap, ISessionContext context)
        {
            return BuildSearchInfoWhereInternal(scs, ot, relPathMap, fieldAliasMap, context, 0);
        }

        /// <summary>
        /// This method and SearchConditionToExpressionInternal each add one to callDepth, so every
        /// nested subquery level costs two steps toward MaximumCallDepth.
        /// </summary>
        private static Expression<Func<Record, bool>> BuildSearchInfoWhereInternal(IEnumerable<SearchCondition> scs, ObjectTable ot, Dictionary<string, string> relPathMap, Dictionary<string, QueryField> fieldAliasMap, ISessionContext context, int callDepth)
        {
            callDepth++;            
            if (callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            Expression rootWhere = null;
            foreach (SearchCondition c in scs)
            {
                var expressions = SearchConditionToExpressionInternal(c, ot, relPathMap, fieldAliasMap, context, callDepth);
                // Every expression from a condition is joined into the running predicate using
                // that condition's JoinRule.
                foreach (var exp in expressions)
                    rootWhere = JoinAdvancedSearchInfoExpressions(rootWhere, exp, c.JoinRule);
            }

            // When no condition produced an expression, the result is null rather than an
            // always-true lambda.
            if (rootWhere == null)
                return null;

            ParameterExpression entryParam = Expression.Parameter(typeof(Record), "r");
            LambdaExpression lambda = Expression.Lambda(rootWhere, entryParam);
            return (Expression<Func<Record, bool>>)lambda;            
        }

        public static List<Expression> SearchConditionToExpression(SearchCondition c, ObjectTable ot, Dictionary<string, string> relPathMap, Dictionary<string, QueryField> fieldAliasMap, ISessionContext context)
        {
            return SearchConditionToExpressionInternal(c, ot, relPathMap, fieldAliasMap, context, 0);
        }

        private static List<Expression> SearchConditionToExpressionInternal(SearchCondition c, ObjectTable ot, Dictionary<string, string> relPathMap, Dictionary<string, QueryField> fieldAliasMap, ISessionContext context, int callDepth)
        {
            callDepth++;
            if (callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();
            
            List<Expression> res = new List<Expression>();

            // A condition with a non-empty subquery is handled only as a group. Its nested
            // predicate body becomes one expression, and its own field and value are not used.
            if ((c.SubQuery != null) && (c.SubQuery.Count > 0))
            {
                var exp = BuildSearchInfoWhereInternal(c.SubQuery, ot, relPathMap, fieldAliasMap, context, callDepth);
                if (exp != null)
                    res.Add(exp.Body);
                return res;
            }

            // ignore expression without FieldName or FieldAlias
            if (string.IsNullOrEmpty(c.FieldName) && string.IsNullOrEmpty(c.FieldAlias))
                return res;

            // The condition is expanded into advanced conditions, and each one becomes one
            // expression against the same left field.
            var expList = GetAdvancedSearchCondition(ot.Table.TableRef, ot.Table.TableRef, null, context, null, null,
                                                     null, null, null,
                                                     c);
            foreach (var exp in expList)
            {
                QueryField leftField = null;
                string leftFieldRef = null;                
                Expression<Func<Record, DataValue>> leftFieldExpr;
                // A non-null FieldAlias takes precedence over FieldName. The alias must be a key
                // in fieldAliasMap, or the dictionary lookup throws.
                if (c.FieldAlias != null)
                {
                    leftField = fieldAliasMap[c.FieldAlias];
                    leftFieldExpr = r => r.of[leftField];
                }
                else
                {
                    // The field name is resolved through relPathMap into a reference on this
                    // table.
                    leftFieldRef = ParseFieldName(c.FieldName, relPathMap);                    
                    leftFieldExpr = r => r.of[ot, leftFieldRef];                    
                }

                res.Add(GetSearchExpression(exp, ot.TableKey, context, leftFieldRef, leftFieldExpr.Body, leftField));
            }
            return res;
        }

        public static DateTime? ConvertToDateTime(object value, string fieldName)
        {
            // Null and unsupported types fail the conversion and cause the exception, as
            // unparsable strings do.
            DateTime? dateTime;
            if (TryConvertToDateTime(value, out dateTime))
                return dateTime;
            else
                throw new Exception(S._S("invalid value \"{0}\" for datetime field {1} in search condition", value, fieldName));
        }

        public static bool TryConvertToDateTime(object value, out DateTime? dateTime)
        {
            dateTime = null;
            bool success = false;
            if (value is string)
            {
                string strVal = value as string;
                DateTime dtVal = DateTime.MinValue;
                // The current culture is tried first, then the invariant culture, both adjusted to
                // universal time.
                success = DateTime.TryParse(strVal, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out dtVal);
                if (!success)
                    success = DateTime.TryParse(strVal, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dtVal);

                // The "/Date(ms)/" form is tried only when both culture parses fail. The
                // milliseconds count from the Unix epoch, so "/Date(86400000)/" is one day after
                // the epoch.
                if (!success && strVal.StartsWith("/Date(") && strVal.EndsWith(")/"))
                {
                    int startIndex = "/Date(".Length;
                    strVal = strVal.Substring(startIndex, strVal.Length - startIndex - ")/".Length);
                    DateTime dtOrigin = new DateTime(1970, 1, 1);
                    long milliseconds;
                    if (long.TryParse(strVal, out milliseconds))
                    {
                        dtVal = dtOrigin.AddMilliseconds(milliseconds);
                        success = true;
                    }
                }
                if (success)
                {
                    // Every successfully parsed string is marked as UTC.
                    dtVal = DateTime.SpecifyKind(dtVal, DateTimeKind.Utc);
                    dateTime = dtVal;
                }
            }
            else if (value is DateTime)
            {
                dateTime = (DateTime?)value;
                success = true;
            }
            else if (value is Date)
            {
                // Date values are converted through the database type conversion to a date-time.
                dateTime = (DateTime?)DBDataTypeConversion.ConvertValueToTypeNoContext(DBDataType.RealDateTime, value);
                success = true;
            }

            // Any other type, including null, returns false with dateTime left null.
            return success;
        }

        /// <summary>
        /// Each LIKE special character is wrapped in brackets. "[" is replaced first so the
        /// brackets added for "_" and "%" are not escaped again, so "5%_" becomes "5[%][_]".
        /// </summary>
        private static string EscapeAllLikeWildcards(string val)
        {
            if (!string.IsNullOrEmpty(val))
            {
                val = val.Replace("[", "[[]");
                val = val.Replace("_", "[_]");
                val = val.Replace("%", "[%]");
            }
            return val;
        }

        /// <summary>
        /// Same as EscapeAllLikeWildcards except that "%" is kept, so "a_b[" becomes "a[_]b[[]" and
        /// a "%" still matches any run of characters.
        /// </summary>
        private static string EscapeLikeWildcards(string val)
        {
            if (!string.IsNullOrEmpty(val))
            {
                val = val.Replace("[", "[[]");
                val = val.Replace("_", "[_]");
            }
            return val;
        }

        public static BinaryExpression BuildSimpleFieldEqualExpression(IFieldMetaData fieldMetaData, ObjectTable ot, string fieldValue)
        {
            string fieldName = fieldMetaData.FieldName;
            Expression left = ((Expression<Func<Record, DataValue>>)(r => r.of[ot, fieldName])).Body;
            // The string value is converted to DataValue so both sides of the equality have the
            // same type.
            Expression right = Expression.Convert(Expression.Constant(fieldValue), typeof(DataValue));
            return Expression.Equal(left, right);
        }

        public static Expression BuildSimpleFieldLikeExpression(IFieldMetaData fieldMetaData, ObjectTable ot, string fieldValue)
        {
            string fieldName = fieldMetaData.FieldName;
            // All trailing asterisks become a single "%" prefix wildcard, so "ab**" gives "ab%".
            var searchFor = EscapeLikeWildcards(fieldValue.TrimEnd('*')) + "%";

            Expression<Func<Record, bool>> searchExpression =
                r => SQLFunctions.Like(r.of[ot, fieldName], searchFor);
            return searchExpression.Body;
        }

        public static Expression BuildSimpleFieldEqualOrLikeExpression(IFieldMetaData fieldMetaData, ObjectTable ot, string fieldValue)
        {
            // A trailing "*" selects a prefix LIKE search, and anything else is an exact match.
            // fieldValue must not be null.
            if (fieldValue.EndsWith("*"))
            {
                return BuildSimpleFieldLikeExpression(fieldMetaData, ot, fieldValue);
            }

            return BuildSimpleFieldEqualExpression(fieldMetaData, ot, fieldValue);
        }
        #region new Full text search API

        /// <summary>
        /// Creates full text expression for given query string and adds it to the passed in query instance.
        /// The where is generated in the current table and is not generated from the condition input.
        /// </summary>
        /// <param name="queryString">Full text search criteria (separated w/ spaces)</param>
        /// <param name="tableRef">Table reference</param>
        /// <param name="context">Common runtime context.</param>
        /// <param name="notWords">Optional not wordsearch criteria</param>
        /// <param name="query">Object query to add the expression</param>
        /// <param name="table">Object table to use the content full text index available in the table</param>
        public static void MakeFullTextQuery(string queryString, string tableRef, ISessionContext context, string notWords, ObjectQuery query, ObjectTable table)
        {
            // The table metadata is looked up by reference, and the work is handed to the overload
            // that takes metadata, with true as its final argument.
            ITableMetaData tableMD = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            MakeFullTextQuery(queryString, tableMD, context, notWords, query, table, true);
        }

        #endregion new Full text search API
    }
}
