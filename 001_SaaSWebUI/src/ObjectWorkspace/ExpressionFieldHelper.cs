using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using ServiceManager.Shared.Serialization;
using SaaS.WebUI.Context;
using SaaS.WebUI.Exceptions;


namespace SaaS.WebUI.ObjectWorkspace
{
    /// <summary>
    /// Helper to parse field expressions
    /// </summary>
    public class ExpressionFieldHelper
    {
        public static Regex expressionPattern = new Regex(@"\$\((\d+)\)", RegexOptions.Singleline);
        /// <summary>
        /// parses the field ref of an related table
        /// </summary>
        private static void ParseRelatedTableRef(string fieldRef, out string tableRef, out string tag)
        {
            tableRef = null;
            tag = null;
            string rTableRef;
            if (RelatedTableSpecifier.TryParseIdentifier(ref fieldRef, out rTableRef))
            {
                if (rTableRef.Count(c => c == '.') == 1) //exact one relation
                {
                    tableRef = rTableRef.Substring(0, rTableRef.IndexOf('.'));
                    tag = rTableRef.Substring(rTableRef.IndexOf('.') + 1, rTableRef.Length - rTableRef.IndexOf('.') - 1);
                }
            }
        }

        /// <summary>
        /// Get a unique key for related tables.
        /// If the field expression doesn't contain a related table
        ///     this method will throw an exception
        /// </summary>
        public static string GetRelatedTableKey(string fieldRef)
        {
            string tableRef;
            string tag;

            ParseRelatedTableRef(fieldRef, out tableRef, out tag);
            if (string.IsNullOrWhiteSpace(tableRef))
            {
                throw new UserInterfaceException(S._E("Unable to find table in {0}", fieldRef));
            }

            return tableRef + "." + tag;
        }

        /// <summary>
        /// compiles the fieldrefs of expressions and adds them to the object query as fields.
        /// related tables within an expression are evaluated as well and do not create a parsing error
        /// </summary>
        public static void AddExpressions(ObjectQuery query, IEnumerable<ExpressionMetaData> expressions, ObjectTable table, ref int relateTableCount, ref Dictionary<string, ObjectTable> tables)
        {
            const string relTableAlias = "ch_{0}";

            foreach (ExpressionMetaData expression in expressions)
            {
                foreach (string fieldRef in expression.FieldRefs)
                {
                    string tableRef;
                    string tag;

                    // if fieldRef begins with an [ its a related field
                    if (fieldRef.StartsWith("["))
                    {
                        ParseRelatedTableRef(fieldRef, out tableRef, out tag);
                        if (string.IsNullOrWhiteSpace(tableRef))
                        {
                            throw new UserInterfaceException(S._E("Unable to find table in {0}", fieldRef));
                        }

                        string key = tableRef + "." + tag;
                        if (!tables.ContainsKey(key))
                        {
                            //introduce unique table alias to avoid characters outside of allowed
                            //characters for table and class names e.g. '[' or ']'
                            string relTable = string.Format(relTableAlias, relateTableCount++);
                            var ot = query.AddRelatedTable(relTable, tableRef, table, tag);
                            tables[key] = ot;
                        }
                        //create a relative fieldRef without []
                        string relFieldRef = fieldRef.Replace("[", string.Empty).Replace("]", string.Empty).Replace(key, string.Empty);
                        query.AddField(tables[key].TableKey, relFieldRef, null);
                    }
                    else
                    {
                        if (table.Table.Fields.ContainsKey(fieldRef))
                            query.AddField(table.TableKey, fieldRef, null);
                    }

                }

            }
        }

        /// <summary>
        /// Parses the result and handles custom datatypes
        /// </summary>
        private static string ParseResult(object result, ITableMetaData table, ExpressionMetaData expression, ISessionContext sessionContext)
        {
            if (result is DateTime)
            {
                if (Global.UseServerTimeZone)
                {
                    var dt = (DateTime)result;
                    dt = dt.ToLocalTime();
                    return dt.ToString();
                }
                else
                {
                    string timeZoneDisplay = "UTC";

                    var dt = (DateTime)result;
                    if (dt.Kind != DateTimeKind.Utc)
                    {
                        dt = dt.ToUniversalTime();
                    }

                    if (sessionContext.Timezone() != null)
                    {
                        dt = TimeZoneInfo.ConvertTimeFromUtc(dt, sessionContext.Timezone());
                        timeZoneDisplay = sessionContext.Timezone().DisplayName;
                    }

                    var currentRequest = new CurrentRequest(ContextConverter.Convert(HttpContext.Current).Request); 
                    return dt.ToString(new CultureInfo(currentRequest.SessionContext.LanguageId()).DateTimeFormat) + " " + timeZoneDisplay;
                }
            }
            else if (result is decimal)
            {
                //must create a new string format, since we don't know what kind DBType decimal is
                return string.Format(GetDecimalPrecision(table, expression, sessionContext), result);
            }
            else
                return result == null ? string.Empty : UnwrapHTML(result.ToString());
        }

        /// <summary>
        /// Converts HTML file wraps for HTML field options.
        /// </summary>
        private static string UnwrapHTML(string value)
        {
            Regex regex = new Regex(@"(<html.*?>)|(<body.*?>)|(<head.*?>)|(</body>)|(</head>)|(</html>)",
                RegexOptions.IgnoreCase);
            value = regex.Replace(value, string.Empty);

            return value;
        }

        /// <summary>
        /// Looks through the expression's field refs; When finds a decimal field, 
        /// it determines the highest scale within all decimal fields in the expression and
        /// creates a formatting string.
        /// </summary>
        /// <example>
        /// decimal precision 0; result "{0:F0}"
        /// </example>      
        private static string GetDecimalPrecision(ITableMetaData table, ExpressionMetaData metadata, ISessionContext sessionContext)
        {
            int precision = 0;
            foreach (string fieldRef in metadata.FieldRefs)
            {
                if (table.Fields.ContainsKey(fieldRef))
                {
                    IFieldMetaData fieldMetadata = table.Fields[fieldRef];
                    //Note: DBDataType.Decimal = 6
                    if (fieldMetadata.DataType == DBDataType.Decimal)
                    {
                        if (fieldMetadata.Scale > precision)
                        {
                            precision = fieldMetadata.Scale;
                        }
                    }
                }
            }

            return "{" + string.Format("0:F{0}", precision) + "}";
        }

        /// <summary>
        /// Parses the $(number) expression tags. For example, "test $(0)" will produce "test value", where
        /// value is the value of the first ExpressionMetaData in the expression var.
        /// Decimals and DateTime will be formatted to the local culture
        /// </summary>
        public static string ParseFieldExpression(
            string expressionValue, 
            IReadOnlyList<ExpressionMetaData> expressions, 
            QueryFieldResolver resolver, 
            ITableMetaData table, 
            ISessionContext sessionContext)
        {
            foreach (Match match in expressionPattern.Matches(expressionValue))
            {
                var expressionIndex = 0;
                object value = null;
                var parsedValue = string.Empty;

                if (int.TryParse(match.Groups[1].Value, out expressionIndex))
                {
                    value = ExpressionEvalContext.GetValue(
                        expressions[expressionIndex],
                        resolver, null,
                        sessionContext, null, null,
                        table.TableRef, null, null, false, null);
                }

                if (expressions[expressionIndex].FieldRefs.Count == 1)
                {
                    //format the single result
                    parsedValue = ParseResult(value, table, expressions[expressionIndex], sessionContext);
                }
                else
                {
                    //don't parse datetime and custom types
                    parsedValue = value == null ? string.Empty : UnwrapHTML(value.ToString());
                }

                expressionValue = expressionValue.Replace(match.ToString(), HttpUtility.HtmlEncode(parsedValue));
            }

            return expressionValue.Replace("\"", "'");
        }
    }
}
