/*
 * Builds text-search filters for a query and supplies helpers shared by the search condition
 * parser. A digits-only search first tries an OR of equal-or-like tests over commonly searched
 * numeric and varchar fields. A one-row probe query decides whether to keep that filter or fall
 * back to a full-text or free-text clause. The choice between the full-text path and the free-text
 * path depends on a small term and operator grammar, picked by a feature flag. The file also turns
 * validation list conditions into an expression tree, defines AdvancedSearchCondition with its
 * conversions, and serializes value lists as comma-separated text with doubled commas as escapes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition;
using DataLayer.Common;
using DataLayer.Exceptions;
using DataLayer.Catalog;
using static DataLayer.ExpressionStatus;
using DataLayer.Html;
using SearchParser = System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer
{
    ///<summary>Class that defines the query parser.
    ///<remarks>Although this is not declared as static, it actually acts as a static class.
    /// This class describes the parser that accepts search query from UI Browser or SOAP call and parses the query string
    /// and creates a SQL Query that is finally executed against the database.</remarks>
    ///</summary> 
    public partial class SearchConditionParser
    {
        /// <summary>
        /// Matches "$(" followed by one or more bracketed path segments, then a word field name and
        /// ")", capturing each as path and field; for example "$([Orders.Customer]Name)".
        /// </summary>
        private static readonly Regex _fieldReferenceExpression = new Regex(@"^\$\((?<path>\[[\w#\.:]+\])+(?<field>\w+)\)");

        /// <summary>
        /// When prefix search for numbers is allowed, a trailing "*" is ignored by the digit test,
        /// so "1234*" is treated as a number. The untrimmed string still goes to the field
        /// expressions. If no numeric field matches any row, or the text is not digits, the
        /// full-text clause is added with notWords and "*". A null or empty query goes straight to
        /// that clause.
        /// </summary>
        public static void MakeFullTextQuery(string queryString, ITableMetaData tableMeta, ISessionContext context, string notWords, ObjectQuery query, ObjectTable table, bool allowPrefixSearchForNumbers)
        {
            var freeTextAppliedForSpecialFieldType = false;

            if (!string.IsNullOrEmpty(queryString))
            {
                if (ContainsDigitsOnly(allowPrefixSearchForNumbers ? queryString.TrimEnd('*') : queryString))
                {
                    SearchParser.Expression exp = null;
                    IFieldMetaData f = null;

                    foreach(var fp in tableMeta.Fields)
                    {
                        var fieldMeta = fp.Value;
                        // Each fitting field adds one alternative with OrElse; f keeps only the
                        // first match and serves as the single column of the probe query.
                        if (IsCommonlySearchedNumericField(fieldMeta) && IsValidNumberForField(fieldMeta, queryString.TrimEnd('*')))
                        {
                            if (exp == null)
                            {
                                f = fieldMeta;
                                exp = BuildSimpleFieldEqualOrLikeExpression(fieldMeta, table, queryString);
                            }
                            else
                                exp = SearchParser.Expression.OrElse(exp, BuildSimpleFieldEqualOrLikeExpression(fieldMeta, table, queryString));
                        }
                    }

                    if(exp != null)
                    {
                        // The probe runs on its own connection, disposed after use, and fetches at
                        // most one row just to learn whether the numeric filter matches anything.
                        using(IConnection tempConnection = new Connection(context)) {
                            var testQuery = new ObjectQuery(context);
                            testQuery.Connection = tempConnection;
                            testQuery.Top = 1;
                            var tempTable = testQuery.AddTable(table.Table.TableRef);
                            testQuery.AddField(tempTable.TableKey, f.FieldName);
                            testQuery.AddWhere(SearchParser.Expression.Lambda<Func<Record, bool>>(exp, SearchParser.Expression.Parameter(typeof(Record), "r")));
                            // Only when the probe finds a row does the numeric filter replace the
                            // full-text clause on the real query.
                            if (testQuery.Any())
                            {
                                freeTextAppliedForSpecialFieldType = true;
                                query.AddWhere(SearchParser.Expression.Lambda<Func<Record, bool>>(exp, SearchParser.Expression.Parameter(typeof(Record), "r")));
                            }
                        }
                    }
                }
            }

            if (!freeTextAppliedForSpecialFieldType)
            {
                query.AddFullTextWhere(table.TableKey, queryString, notWords, null, true, "*");
            }
        }

        /// <summary>
        /// Includes varchar because digit strings can be stored as text. The field must also be
        /// flagged as commonly searched.
        /// </summary>
        public static bool IsCommonlySearchedNumericField(IFieldMetaData field)
        {
            return field.CommonlySearched && (
                field.DataType == DBDataType.varchar ||
                field.DataType == DBDataType.tinyint ||
                field.DataType == DBDataType.smallint ||
                field.DataType == DBDataType.integer ||
                field.DataType == DBDataType.bigint);
        }

        /// <summary>
        /// Checks the text against each type's range; for example "300" fails tinyint (byte, 0 to
        /// 255) but passes smallint. A digit string too long for long fails every integer type, yet
        /// it still fits any varchar at least that long. Types outside the five handled here pass.
        /// </summary>
        public static bool IsValidNumberForField(IFieldMetaData field, string searchStr)
        {
            switch (field.DataType)
            {
                case DBDataType.tinyint:
                    byte tinyIntVal;
                    return Byte.TryParse(searchStr, out tinyIntVal);
                case DBDataType.smallint:
                    short smallIntVal;
                    return short.TryParse(searchStr, out smallIntVal);
                case DBDataType.integer:
                    int intVal;
                    return int.TryParse(searchStr, out intVal);
                case DBDataType.bigint:
                    long bigIntVal;
                    return long.TryParse(searchStr, out bigIntVal);
                case DBDataType.varchar:
                    return field.Length >= searchStr.Length;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Resolves the table metadata from its ref and delegates to the metadata overload.
        /// </summary>
        public static void MakeFreeTextQuery(string queryString, string tableRef, ISessionContext context, ObjectQuery query, ObjectTable table, bool includeRank = false)
        {
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, context, null);
            MakeFreeTextQuery(queryString, tableMeta, context, query, table, includeRank);
        }

        /// <summary>
        /// Empty text adds no filter at all. Digits-only text gets the same numeric probe as the
        /// full-text path, but without trimming any "*". When the numeric filter is used and a rank
        /// was asked for, AddFakeFullTextRank is called in place of a real rank. Otherwise a free
        /// or full-text clause is added.
        /// </summary>
        public static void MakeFreeTextQuery(string queryString, ITableMetaData tableMeta, ISessionContext context, ObjectQuery query, ObjectTable table, bool includeRank = false)
        {
            if (string.IsNullOrEmpty(queryString)) return;

            var freeTextAppliedForSpecialFieldType = false;

            if (ContainsDigitsOnly(queryString))
            {
                SearchParser.Expression exp = null;
                IFieldMetaData f = null;

                foreach (var fp in tableMeta.Fields)
                {
                    var fieldMeta = fp.Value;
                    if (IsCommonlySearchedNumericField(fieldMeta) && IsValidNumberForField(fieldMeta, queryString))
                    {
                        if (exp == null)
                        {
                            f = fieldMeta;
                            exp = BuildSimpleFieldEqualOrLikeExpression(fieldMeta, table, queryString);
                        }
                        else
                            exp = SearchParser.Expression.OrElse(exp, BuildSimpleFieldEqualOrLikeExpression(fieldMeta, table, queryString));
                    }
                }

                if (exp != null)
                {
                    using (IConnection tempConnection = new Connection(context))
                    {
                        var testQuery = new ObjectQuery(context);
                        testQuery.Connection = tempConnection;
                        testQuery.Top = 1;
                        var tempTable = testQuery.AddTable(table.Table.TableRef);
                        testQuery.AddField(tempTable.TableKey, f.FieldName);

                        testQuery.AddWhere(SearchParser.Expression.Lambda<Func<Record, bool>>(exp, SearchParser.Expression.Parameter(typeof(Record), "r")));
                        if (testQuery.Any())
                        {
                            freeTextAppliedForSpecialFieldType = true;
                            query.AddWhere(SearchParser.Expression.Lambda<Func<Record, bool>>(exp, SearchParser.Expression.Parameter(typeof(Record), "r")));

                            if (includeRank)
                                query.AddFakeFullTextRank();
                        }
                    }
                }
            }
            
            if (!freeTextAppliedForSpecialFieldType)
            {
                // The third argument is true only when the text contains no "*".
                query.AddFreeOrFullTextWhere(table.TableKey, queryString, queryString.Contains("*") ? false : true, includeRank, null, null, true, "*");
            }
        }

        /// <summary>
        /// This overload passes no excluded words and turns off the trailing "*" handling for
        /// numbers.
        /// </summary>
        public static void MakeFreeOrFullTextQuery(string queryString, string tableRef, ISessionContext context, ObjectQuery query, ObjectTable table, bool includeRank = false)
        {
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, context, null);
            MakeFreeOrFullTextQuery(queryString, tableMeta, context, null, query, table, false, includeRank);
        }

        public static void MakeFreeOrFullTextQuery(string queryString, ITableMetaData tableMeta, ISessionContext context, string notWords, ObjectQuery query, ObjectTable table, bool allowPrefixSearchForNumbers, bool includeRank = false)
        {
            // The feature flag picks which grammar check decides between the full-text path and
            // the free-text path. Ranking on the free-text path is dropped for grouped queries.
            if (FullTextSearchSettings.IsRelevanceRankingFeatureEnabled(context) ? IsContainsTableString(queryString) : IsContainsTableString2016(queryString))
            {
                MakeFullTextQuery(queryString, tableMeta, context, notWords, query, table, allowPrefixSearchForNumbers);
                return;
            }

            MakeFreeTextQuery(queryString, tableMeta, context, query, table, includeRank && !query.IsGrouped);
        }

        /// <summary>
        /// Requires at least one digit, so an empty string fails. .NET's \d also matches non-ASCII
        /// decimal digits.
        /// </summary>
        public static bool ContainsDigitsOnly(string value)
        {
            var regExp = new Regex(@"^\d+$");
            return regExp.IsMatch(value);
        }

        /// <summary>
        /// Returns true at once for a fully quoted string or any "*". Otherwise the string is split
        /// on whitespace-surrounded and, or, AND, OR, &amp; or |. Because the operator is a
        /// captured group, the operators stay in the token list. Terms and operators must
        /// alternate, starting and ending with a term. containsNot tracks a pending operator, so a
        /// leading, doubled or trailing operator gives false. A single-character term also gives
        /// false. A multi-word term is allowed only when quoted, or as a two-part "NOT term" right
        /// after AND. For example "cat AND dog" and "cat AND NOT dog" give true, while "cat dog"
        /// and "cat OR NOT dog" give false.
        /// </summary>
        public static bool IsContainsTableString(string str)
        {
            var s = str.Trim();
            bool containsTableString = false;

            if (s.StartsWith("\"") && s.EndsWith("\""))
            {
                return true;
            }
            if (s.Contains('*'))
            {
                return true;
            }

            // Only all-lower or all-upper operator words split the text; "And" stays inside a
            // term.
            var tokens = Regex.Split(s, @"\s+(and|or|AND|OR|&|\|)\s+");
            bool first = true;
            bool containsNot = false;
            bool containsAnd = false;
            foreach (string token in tokens)
            {
                if (token == "") continue;
                if (token == "NOT")
                {
                    if (!containsNot)
                        return false;
                }
                else if (token.ToUpper() == "AND" || token == "&" || token.ToUpper() == "OR" || token == "|")
                {
                    if (token.ToUpper() == "AND") containsAnd = true;
                    else containsAnd = false;
                    if (containsNot || first)
                        return false;
                    containsNot = true;
                }
                else
                {
                    if (token.Length == 1 && token != "&" && token != "|")
                    {
                        return false;
                    }

                    var tokenTrim = token.TrimEnd();
                    if (tokenTrim.StartsWith("\"") && tokenTrim.EndsWith("\""))
                    {
                        //ok for quotes around the term
                        containsNot = false;
                    }
                    else if (token.Split().Count() == 1)
                    {
                        //ok for single term
                        containsNot = false;
                    }
                    else if (token.Split().Count() > 1)
                    {
                        // Counts quoted contents as one part and other runs without spaces or
                        // quotes as single parts, so NOT "big dog" yields the two parts NOT and
                        // big dog.
                        Regex regex = new Regex("(?<=\")[^\"]*(?=\")|[^\" ]+");
                        var tokenMatches = (from Match m in regex.Matches(token)
                                            select m.Value).ToArray<string>();
                        if (token.Split()[0].ToUpper() == "NOT" && containsAnd != false && tokenMatches.Count() == 2 && containsNot != false)
                        {
                            //Consecutive Not token
                            containsNot = false;
                        }
                        else
                        {
                            return false;
                        }
                    }

                }

                first = false;
            }

            containsTableString = containsNot ? false : true;

            return containsTableString;
        }

        // determine whether to use CONTAINSTABLE query rather than CONTAINS query
        public static bool IsContainsTableString2016(string str)
        {
            // Works like IsContainsTableString on lowercased text with case-insensitive operators,
            // with two differences. There is no "*" shortcut, and text without any operator
            // returns false, so a plain word or an unquoted phrase goes to the free-text path. For
            // example "Cat AND Dog" becomes "cat", "and", "dog" and returns true.
            var s = str.Trim();
            bool containsTableString = false;

            if (s.StartsWith("\"") && s.EndsWith("\""))  // quotation marks are used to express precise search. It should be handled in both legacy query and new query.
            {
                return true;
            }

            var lowerCaseStr = s.ToLower();
            var tokens = Regex.Split(lowerCaseStr, "\\s+(and|or|&|\\|)\\s+");
            if(tokens.Length == 1) // not logical operator
            {
                return false;
            }
            bool first = true;
            bool containsNot = false;
            bool containsAnd = false;
            foreach (string token in tokens)
            {
                if (token == "") continue;
                if (token == "not")
                {
                    if (!containsNot)
                        return false;
                }
                else if (token == "and" || token == "&" || token == "or" || token == "|")
                {
                    if (token == "and") containsAnd = true;
                    else containsAnd = false;
                    if (containsNot || first)
                        return false;
                    containsNot = true;
                }
                else
                {
                    if (token.Length == 1 && token != "&" && token != "|")
                    {
                        return false;
                    }

                    if (token.TrimEnd().StartsWith("\"") && token.TrimEnd().EndsWith("\""))
                    {
                        //ok for quotes around the term
                        containsNot = false;
                    }
                    else if (token.Split().Count() == 1)
                    {
                        //ok for single term
                        containsNot = false;
                    }
                    else if (token.Split().Count() > 1)
                    {
                        Regex regex = new Regex("(?<=\")[^\"]*(?=\")|[^\" ]+");
                        var tokenMatches = (from Match m in regex.Matches(token)
                                            select m.Value).ToArray<string>();
                        if (token.Split()[0] == "not" && containsAnd != false && tokenMatches.Count() == 2 && containsNot != false)
                        {
                            //Consecutive Not token
                            containsNot = false;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                first = false;
            }

            containsTableString = containsNot ? false : true;
            return containsTableString;
        }

        /// <summary>
        /// Each condition becomes a binary node comparing "$(FieldName)" with its parsed value, and
        /// all nodes share one field ref list. Nodes are combined strictly left to right with no
        /// precedence and no use of bracket levels, so three conditions give ((c1 op c2) op c3).
        /// Each later condition's JoinRule picks OR when it is "OR" in any case and AND otherwise;
        /// the first condition's JoinRule is unused. Unknown operators are collected as errors and
        /// thrown together after the loop. A null list, or one that yields no nodes, returns null.
        /// </summary>
        public static IExpressionMetaData ValidationListConditionToExpressionMetaData(IEnumerable<ISearchCondition> condList, string tableRef, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            if (condList == null) return null;

            var fieldRefs = new List<string>();
            ExpressionNode expNode = null;
            var expStatus = new Status(sessionContext, tableRef, null, null, outerConnection);
            expStatus.doNotCheckOtherFields = true;
            expStatus.doDetailedValidation = false;
            expStatus.otherTableDesignator = "ValidationList";

            foreach (var sc in condList)
            {
                var left = ExpressionParser2.ParseExpressionNode("$(" + sc.FieldName + ")", String.Empty, fieldRefs, expStatus);
                var right = ExpressionParser2.ParseExpressionNode(sc.FieldValue, sc.FieldType, fieldRefs, expStatus);

                BinaryOp scOp;
                // Dictionary lookup is exact on the operator text, so for example "==" is reported
                // as unsupported.
                if (!BinaryOpMap.TryGetValue(sc.Condition, out scOp))
                {
                    expStatus.AddError(S._S("Validation list condition: unsupported operator: {0}", sc.Condition));
                    continue;
                }
                var curNode = new BinaryNode() { Kind = NodeKind.Binary, Left = left, Op = scOp, Right = right, };

                if(scOp == BinaryOp.NotEqual) //need to take into account NULL's
                {
                    // For example "Status != Closed" becomes (Status != Closed) OR (Status =
                    // null).
                    curNode = new BinaryNode
                    {
                        Kind = NodeKind.Binary,
                        Left = curNode,
                        Op = BinaryOp.Or,
                        Right = new BinaryNode()
                        {
                            Kind = NodeKind.Binary,
                            Left = left, Op = BinaryOp.Equal,
                            Right = new LiteralNode() {  Kind = NodeKind.Literal, Value = null }
                        }
                    };
                }

                if (expNode == null)
                {
                    expNode = curNode;
                    continue;
                }

                var isOrCond = "OR".Equals(sc.JoinRule, StringComparison.OrdinalIgnoreCase);
                expNode = new BinaryNode() { Kind = NodeKind.Binary, Left = expNode, Op = isOrCond ? BinaryOp.Or : BinaryOp.And, Right = curNode };
            }

            if (!expStatus.Ok())
            {
                throw new Exception(expStatus.ComposeMessage());
            }

            if (expNode != null)
            {
                return new ExpressionMetaData() { FieldRefs = fieldRefs, Tree = expNode };
            }

            return null;
        }

        /// <summary>
        /// wrapping UI AdvancedSearchCondition and SOAP SearchCondition
        /// </summary>
        public class AdvancedSearchCondition
        {
            public string JoinRule;
            public string Condition;
            public string TableRef;
            public string FieldName;
            public string FieldType;
            /// <summary>
            /// Holds the condition's raw value, a constant evaluated from an expression, or a day
            /// boundary in "o" format, depending on the path GetAdvancedSearchCondition took.
            /// </summary>
            public object FieldValue;
            public object FieldStartValue;
            public object FieldEndValue;
            public int BracketLevel;
            public bool IsClosingBracket;
            public bool IsRelatedObjectQuery;
            public string RelatedObjectId;
            public string RelatedObjectDisplay;
            public string RelatedObjectOp;
            public int RelatedObjectCount;
            public string MasterObjectId;
            public string ObjectId;
            public bool IsGroupMemberField;
            public string GroupTypeField;
            public List<String> GroupTypes;
            /// <summary>
            /// Set only when an expression refers to fields and is left for evaluation inside the
            /// query.
            /// </summary>
            public ExpressionMetaData FieldValueExp;
            public bool ExpandDateCondition; //handling of UI shorthand such as "this month"
            /// <summary>
            /// Matches only the exact lowercase names "int", "number" and "float".
            /// </summary>
            public bool IsNumericFieldType { get { return FieldType == "int" || FieldType == "number" || FieldType == "float"; } }
            public string OtherTableKey;
            public string OuterTableKey;

            /// <summary>
            /// Null converts to null. ObjectId fills both ObjectId and TableRef, and fields
            /// resolved later, such as subtype data and FieldValueExp, keep their defaults.
            /// </summary>
            public static implicit operator AdvancedSearchCondition(SearchCondition sc)
            {
                if (sc == null) return null;
                return new AdvancedSearchCondition
                {
                    JoinRule = sc.JoinRule, Condition = sc.Condition, ObjectId = sc.ObjectId, TableRef = sc.ObjectId,
                    FieldName = sc.FieldName, FieldType = sc.FieldType, FieldValue = sc.FieldValue,
                    FieldStartValue = sc.FieldStartValue, FieldEndValue = sc.FieldEndValue, BracketLevel = sc.BracketLevel,
                    IsClosingBracket = sc.IsClosingBracket,
                    IsRelatedObjectQuery = sc.IsRelatedObjectQuery, RelatedObjectId = sc.RelatedObjectId,
                    RelatedObjectDisplay = sc.RelatedObjectDisplay, RelatedObjectOp = sc.RelatedObjectOp,
                    RelatedObjectCount = sc.RelatedObjectCount, MasterObjectId = sc.MasterObjectId
                };
            }

            /// <summary>
            /// Only the basic table, field, operator and value data carry over; bracket,
            /// related-object and subtype information is dropped.
            /// </summary>
            public static implicit operator DataLayer.Catalog.GscSearchCondition(AdvancedSearchCondition sc)
            {
                if (sc == null) return null;
                return new DataLayer.Catalog.GscSearchCondition
                {
                    JoinRule = sc.JoinRule, Condition = sc.Condition, TableRef = sc.TableRef,
                    FieldName = sc.FieldName, FieldType = sc.FieldType, FieldValue = sc.FieldValue,
                    FieldStartValue = sc.FieldStartValue, FieldEndValue = sc.FieldEndValue
                };
            }

            /// <summary>
            /// Converts back with the same basic subset, so ObjectId, MasterObjectId and bracket
            /// data stay unset.
            /// </summary>
            public static implicit operator AdvancedSearchCondition(GscSearchCondition sc)
            {
                if (sc == null) return null;
                return new AdvancedSearchCondition
                {
                    JoinRule = sc.JoinRule, Condition = sc.Condition, TableRef = sc.TableRef,
                    FieldName = sc.FieldName, FieldType = sc.FieldType, FieldValue = sc.FieldValue,
                    FieldStartValue = sc.FieldStartValue, FieldEndValue = sc.FieldEndValue
                };
            }
        }

        /// <summary>
        /// Pairs with ParseFieldValueArray, using a comma as the separator and a doubled comma as
        /// an escaped comma.
        /// </summary>
        public static string FormatFieldValueArray(IEnumerable values)
        {
            return EscapeAndCombine(values, ',');
        }

        public static string[] ParseFieldValueArray(string listStr)
        {
            return SplitAndUnescape(listStr, ',');
        }

        /// <summary>
        /// Splits a serialized list into substrings separated by a separator character
        /// Handles double separators as escape sequences
        /// </summary>
        private static string[] SplitAndUnescape(string str, char separator)
        {
            // Scans each run of separators. An even-length run is made entirely of escaped
            // separators and is skipped. An odd-length run ends the item at its last separator.
            // Each item has leading whitespace trimmed and doubled separators reduced to one. For
            // example "a,,b, c" gives ["a,b", "c"], "a,,,b" gives ["a,", "b"], and ",b" gives ["",
            // "b"]. A trailing separator adds no empty item, and an empty string gives an empty
            // array.
            List<string> res = new List<string>();

            string separatorStr = new string(separator, 1);
            string separatorEscape = new string(separator, 2);

            int start = 0;
            for (int ix = str.IndexOf(separator); ix >= 0;)
            {
                var ixPostEscape = ix + 1;
                int escapeCount = 1;
                for (; ixPostEscape < str.Length && str[ixPostEscape] == separator; ixPostEscape++)
                {
                    escapeCount++;
                }
                if (escapeCount % 2 == 0) // skip double separator - it's an escape sequence
                {
                    ix = str.IndexOf(separator, ixPostEscape);
                    continue;
                }
                var newStr = str.Substring(start, ixPostEscape - start - 1);
                newStr = newStr.TrimStart().Replace(separatorEscape, separatorStr);
                res.Add(newStr);
                start = ixPostEscape;
                ix = str.IndexOf(separator, start);
            }
            if (start < str.Length)
            {
                var newStr = str.Substring(start);
                newStr = newStr.TrimStart().Replace(separatorEscape, separatorStr);
                res.Add(newStr);
            }

            return res.ToArray();
        }

        /// <summary>
        /// Escapes occurrences of separator in strings by doubling, then concatenating with separator
        /// </summary>
        private static string EscapeAndCombine(IEnumerable values, char separator)
        {
            // Null input gives an empty string, while a null element throws. Each value's text has
            // its separators doubled before joining, so ["a,b", "c"] gives "a,,b,c".
            if (values == null) return "";
            string separatorStr = new string(separator, 1);
            string separatorEscape = new string(separator, 2);
            var sb = new StringBuilder(128);
            foreach (var value in values)
            {
                if (value == null)
                {
                    throw new ArgumentException(S._S("Invalid argument - contains Null element."));
                }
                if (sb.Length > 0)
                {
                    sb.Append(separator);
                }
                sb.Append(value.ToString().Replace(separatorStr, separatorEscape));
            }
            return sb.ToString();
        }

        public static IEnumerable<SearchCondition> HtmlDecodeSearchConditions(IEnumerable<SearchCondition> searchConditions)
        {
            if (searchConditions == null) throw new ArgumentNullException("searchConditions");

            // Select is lazy, so decoding happens only when the result is enumerated and runs
            // again on each enumeration; the null check runs at call time.
            return
                searchConditions.Select(
                    sc =>
                    {
                        sc.FieldValue = DataLayer.Html.HtmlHelper.DecodeHtmlIfAny(sc.FieldValue);
                        sc.FieldValueDisplay = DataLayer.Html.HtmlHelper.DecodeHtmlIfAny(sc.FieldValueDisplay);
                        return sc;
                    });
        }

        /// <summary>
        /// Names are lowercase because GetAdvancedSearchCondition lowercases the function name
        /// before comparing.
        /// </summary>
        private static string[] DateOnlyFunctions = new string[] { "currentdate", "today", "tomorrow", "yesterday" };

        private class RelInfo
        {
            public string Obj1;
            public string Tag;
            public string Obj2;
            public RelInfo(string o1, string t, string o2) { Obj1 = o1; Tag = t; Obj2 = o2; }
        }

        public class SearchConditionWithRelatedRefs
        {
            public ISearchCondition Condition;
            public Dictionary<string, string> RelatedObjectRefs;
            /// <summary>
            /// RelatedObjectRefs starts as null until a caller assigns a map.
            /// </summary>
            public SearchConditionWithRelatedRefs(ISearchCondition sc) { Condition = sc; RelatedObjectRefs = null;}
        }

        /// <summary>
        /// Matches $(something) at the beginning of the string.
        /// Uses balanced-group matching to find the end of the expression.
        /// </summary>
        private static Regex _rexExpression = new Regex(@"^\$\((?<innerExpression>(?:[^()]|(?<open>\()|(?<-open>\)))+(?(open)(?!)))\)");

        /// <summary>
        /// Maps the operator text of a search condition to an expression operator. "0" and "!0" are
        /// null tests and "()" and "!()" are list membership. A null Condition makes Dictionary's
        /// TryGetValue throw ArgumentNullException.
        /// </summary>
        private static readonly Dictionary<string, BinaryOp> BinaryOpMap = new Dictionary<string, BinaryOp>
        {
            {"=", BinaryOp.Equal},
            {"!=", BinaryOp.NotEqual},
            {">", BinaryOp.Greater},
            {"<", BinaryOp.Smaller},
            {">=", BinaryOp.GreaterOrEqual},
            {"<=", BinaryOp.SmallerOrEqual},
            {"()", BinaryOp.ListContains},
            {"!()", BinaryOp.ListNotContains},
            {"0", BinaryOp.IsNull},
            {"!0", BinaryOp.IsNotNull},
            {"->", BinaryOp.Pointer},
            {"{}", BinaryOp.ChildItems},
            {"!{}", BinaryOp.ChildItemsEmpty}
        };
    }
}
