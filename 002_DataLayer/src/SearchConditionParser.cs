/*
 * Parses search-condition text into expressions and turns flat, bracketed condition lists into
 * LINQ predicates over Record. Single field values are HTML-decoded, parsed and prepared for SQL,
 * or evaluated against current, other and outer object data. BuildAdvancedSearchConditionList
 * first builds three lists that share the input's indexes: a default context name per condition, a
 * snapshot of the enclosing related-object links, and from those a map of name to relationship
 * chain. Each condition is then expanded by GetAdvancedSearchCondition.
 * RecursiveBuildAdvancedSearchInfoExpressions later folds the resulting flat list back into nested
 * AndAlso/OrElse trees, one recursion per bracket level or related-object subquery.
 */
using DataLayer.Html;
using DataLayer.Expressions;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using ObjectSchema;
using SaaS.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ExpressionMetaData = MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using DataLayer.Catalog;

namespace DataLayer
{
    public partial class SearchConditionParser
    {
        const int MaximumCallDepth = 150;
        public const char ListSeparator = ',';

        #region Table name
        /// <summary>
        /// Three cases: a name that already holds '#' is returned as is, a name with dots has every
        /// '.' replaced by '#', and any other name gets a trailing '#'. For example "A.b" gives
        /// "A#b" and "A" gives "A#". A null name throws at IndexOf.
        /// </summary>
        public static string ParseTableName(string tableName)
        {
            if (tableName.IndexOf('#') != -1)
                return tableName;
            if (tableName.IndexOf('.') != -1)
                return tableName.Replace('.', '#');
            else return tableName + "#";
        }

        /// <summary>
        /// Splits on every '.', but only the first two parts are used: "A.b.c" returns "A" with tag
        /// "b", and "A" returns "A" with an empty tag.
        /// </summary>
        public static string ParseTableName(string tableName, out string tag)
        {
            tag = string.Empty;

            string[] parts = tableName.Split(new char[]{'.'});
            string table = parts[0];
            if (parts.Length > 1) tag = parts[1];
            return table;
        }

        #endregion

        #region VALUE EXPRESSIONS
        // FIELD VALUE EXPRESSIONS
        public static bool IsValueExpression(string fieldValue)
        {
            if (String.IsNullOrEmpty(fieldValue))
                return false;

            // Only spaces and newlines are trimmed; tabs or carriage returns at either end make
            // the StartsWith/EndsWith tests fail.
            fieldValue = fieldValue.Trim(new char[] { ' ', '\n' });

            // The "(" may sit anywhere, so "$X(1)" and "$(" + ")" both pass, while " $X " fails
            // for lack of parentheses.
            return fieldValue.StartsWith("$") && fieldValue.Contains("(") && fieldValue.EndsWith(")");
        }
        #endregion

        #region expressions and functions

        public static bool IsExpression(string expression)
        {
            // Null or empty text is rejected before the class's _rexExpression pattern is
            // consulted.
            return !String.IsNullOrEmpty(expression) && _rexExpression.IsMatch(expression);
        }

        public static bool IsFieldReferenceExpression(string expression)
        {
            // Has no null guard, so a null argument reaches Regex.IsMatch, which throws
            // ArgumentNullException.
            return _fieldReferenceExpression.IsMatch(expression);
        }

        public static bool IsPlaceHolder(string fieldValue)
        {
            if (String.IsNullOrWhiteSpace(fieldValue))
                return false;

            fieldValue = fieldValue.Trim(new char[] { ' ', '\n' });

            if (fieldValue.Length == 0)
                return false;

            int discardedResult;
            // The && order keeps Substring from running on a lone "{", which would need a negative
            // length. "{12}" and "{-3}" pass since Int32.TryParse accepts a sign, while "{}" and
            // "{a}" fail.
            return fieldValue.StartsWith("{") && fieldValue.EndsWith("}") && Int32.TryParse(fieldValue.Substring(1, fieldValue.Length - 2), out discardedResult);
        }

		/// <summary>
		/// Decodes and trims the text, parses it in the Search function context with the given
		/// table refs and resolvers, then hands the tree to the preparer for SQL. Errors from
		/// either step are only inspected after both have run, and only the first message goes into
		/// the thrown SearchConditionException.
		/// </summary>
		public static ExpressionMetaData ParseFieldValueExpression(
			string fieldValue, 
			string fieldType, 
			string tableRef, 
			ISessionContext context, 
			string otherObjectTableRef, 
			bool doDetailedValidation, 
			IFieldResolver outerFieldResolver, 
			Dictionary<string, string> relatedObjectRefs,
			ExpressionPreparer expressionPreparer)
		{
            fieldValue = HtmlHelper.DecodeHtmlIfAny(
			fieldValue).Trim(new char[] { ' ', '\n' });

			// check syntax
			ExpressionStatus.Status status = new ExpressionStatus.Status(context, tableRef)
			{
				otherTableRef = otherObjectTableRef,
				doDetailedValidation = doDetailedValidation,
				otherTableDesignator = "OtherObject",
				outerFieldResolver = outerFieldResolver,
				relatedTableRefs = relatedObjectRefs,
				functionEvalContext = ExpressionFunction.EvalContext.Search
			};
			// Both the parser and the preparer share the same status object, so validation errors
			// from parsing are still pending while preparation runs.
			ExpressionMetaData result =
				expressionPreparer.PrepareExpressionForSQL(
					ExpressionParser2.ParseExpression(
						fieldValue,
						fieldType,
						status),
					context);
			// The check comes after preparation, so a parse failure is reported here rather than
			// as an exception from the parser call.
			if (!status.Ok()) {
				throw new SearchConditionException(
					S._E("Expression error: {0}.",
					new object[] { status.ErrorMessages[0] }));
			}

            return result;
        }

        /// <param name="fieldType">
        /// Used in case of a prompt exception.
        /// The current design doesn't always let
        /// us pass the proper fieldType info.
        /// </param>
        /// <exception cref="PromptException"/>
        public static object EvaluateExpressionFunction(
            ExpressionMetaData expr,
            string fieldType, 
            string tableRef,
            IFieldResolver currentObjectData,
            ISessionContext context,
            IFieldResolver otherObjectData,
            IFieldResolver outerObjectData,
            IPromptResolver prompt,
            bool useTzOffset = false,
            string compositeActionId = null,
            string parentActionExecutionInstanceId = null)
        {
            try
            {
                // Argument slots not exposed by this wrapper go to GetValue as null; the object,
                // tableRef, prompt and composite action details pass through in their positional
                // order.
                return ExpressionEvalContext.GetValue(
                    expr,
                    currentObjectData,
                    otherObjectData,
                    outerObjectData,
                    context,
                    null,
                    null,
                    tableRef,
                    null,
                    prompt,
                    useTzOffset,
                    null,
                    compositeActionId,
                    parentActionExecutionInstanceId
                    );
            }
            catch (PromptException ex)
            {
                // If we have a field type available,
                // use it for our prompt request object:
                if (DataLayer.Expressions.ExpressionFunctionImpl.IsPromptFunc(expr.Tree)
                    && null != ex.PromptData)
                    ex.PromptData.FieldType = fieldType;
                // A bare throw rethrows the same PromptException with its stack intact, now
                // carrying the field type when the tree was a prompt function.
                throw;
            }
        }

        [Obsolete("Replaced by ExpressionFunction.EvalFunctionExpression(string functionExpression, ISessionContext sessionContext, EvalContext evalContext = EvalContext.Any)")]
        public static string ParseFieldValueFunction(string fieldValue, ISessionContext context)
        {
            // Text that is not an expression is returned trimmed but otherwise unchanged.
            fieldValue = fieldValue.Trim(new char[] { ' ', '\n' });
            if (!IsExpression(fieldValue))
                return fieldValue;

            if (ExpressionFunction.IsFunction(fieldValue)) // "$F(.) expression"
            {
                try
                {
                    string functionName = ExpressionFunction.GetFunctionName(fieldValue);
                    // A function outside the Search context is rejected; the message notes
                    // deprecation only when FindFunction returns info marked IsDeprecated,
                    // otherwise it reports an unknown function.
                    if (!ExpressionFunction.IsSupportedFunction(functionName, ExpressionFunction.EvalContext.Search))
                    {
                        ExpressionFunction.FunctionInfo functionInfo = ExpressionFunction.FindFunction(functionName, false);
                        throw new Exception(functionInfo != null && functionInfo.Deprecation == ExpressionFunction.FunctionInfo.DeprecationStatus.IsDeprecated ?
                            S._S("Function '{0}' has been deprecated. {1}", new object[] { functionName, functionInfo.Notes ?? string.Empty }) :
                            S._S("Unknown function '{0}'.", new object[] { functionName }));
                    }
                    // The node gets only the function name and an empty argument list, so any
                    // arguments written inside the parentheses are not evaluated.
                    var fn = new ExpressionMetaData.FunctionNode()
                    {
                        FunctionName = functionName,
                        Kind = ExpressionMetaData.NodeKind.Function,
                        Arguments = new List<ExpressionMetaData.ExpressionNode>()
                    };

                    var expr = new ExpressionMetaData()
                    {
                        Tree = fn
                    };

                    // Evaluated with no current or other object data, so only the session context
                    // is available to the function; a null result becomes an empty string.
                    var result = ExpressionEvalContext.GetValue(expr, null, null, context);
                    return (result != null) ? result.ToString() : "";
                }
                catch (Exception ex)
                {
                    // This catch also wraps the unsupported-function exception thrown above; only
                    // its message is carried into the new exception.
                    throw new Exception(S._S("Parsing field value function '{0}' failed: {1}.", new object[]{fieldValue, ex.Message}));
                }
            }
            else // "unwrap simple field value"
            {
                string unwrappedValue = ExpressionFunction.UnwrapExpression(fieldValue);

                if (String.IsNullOrEmpty(unwrappedValue))
                    return unwrappedValue;

                // The unwrapped word "null", in any letter case, maps to a real null, whereas an
                // empty result is returned as the empty string.
                if (unwrappedValue.Equals("null", StringComparison.OrdinalIgnoreCase))
                    return null;

                return unwrappedValue;
            }
        }

        #endregion

        #region fieldName/tableName
        /// <summary>
        /// Without a map or a dot the name passes through and tableName is "". Otherwise the text
        /// before the first dot is looked up in relPathMap and the text after the last dot is
        /// appended, so middle segments are dropped: "A.x.f" with A mapped to "[P]" gives "[P]f"
        /// and tableName "A". A prefix missing from the map throws KeyNotFoundException.
        /// </summary>
        public static string ParseFieldName(string fieldName, Dictionary<string, string> relPathMap, out string tableName)
        {
            if (relPathMap == null)
            {
                tableName = "";
                return fieldName;
            }

            int i = fieldName.IndexOf('.');
            if (i == -1)
            {
                tableName = "";
                return fieldName;
            }

            string tableDesignation = fieldName.Substring(0, i);

            i = fieldName.LastIndexOf('.');
            fieldName = fieldName.Substring(i + 1);

            tableName = tableDesignation;
            return relPathMap[tableDesignation] + fieldName;
        }

        public static string ParseFieldName(string fieldName, Dictionary<string, string> relPathMap)
        {
            string tab;
            return ParseFieldName(fieldName, relPathMap, out tab);
        }

        #endregion

        /// <summary>
        /// Reads a comma-separated argument list: each token value becomes a field access on the
        /// given ObjectTable, and every other value becomes a constant. Each resolved field
        /// reference is also appended to the caller's expressionFields list. Empty input gives an
        /// empty list, and a trailing comma ends the loop without error because reading past it
        /// leaves r at -1.
        /// </summary>
        public static List<Expression> ParseFunctionArguments(string args, ObjectTable ot, List<string> expressionFields, Dictionary<string, string> relPathMap)
        {
            List<Expression> exprs = new List<Expression>();

            StringReader sr = new StringReader(args);

            // r holds the one-character lookahead shared with the reader helpers through ref, so
            // it must be primed before the first SkipSpace.
            int r = sr.Read();
            TokenReader.SkipSpace(sr, ref r);

            while (r != -1)
            {
                object temp = TextReaderJsonSource.ReadSingleValue(sr, ref r, "_$.");

                if (temp.GetType() == typeof(TextReaderJsonSource.Token))
                {
                    string fieldRef = ParseFieldName(((TextReaderJsonSource.Token)temp).Text, relPathMap);
                    // Only the lambda body is kept, and that body still refers to this lambda's
                    // own rec parameter.
                    Expression<Func<Record, DataValue>> d = (rec => rec.of[ot, fieldRef]);

                    exprs.Add(d.Body);
                    expressionFields.Add(fieldRef);
                }
                else
                {
                    exprs.Add(Expression.Constant(temp));
                }

                TokenReader.SkipSpace(sr, ref r);

                if (r == -1)
                    break;

                // After a value, anything other than the end of input or a comma aborts the whole
                // list.
                if (r != ',')
                    throw new Exception(S._S("ReadFunctionArguments: , expected"));

                r = sr.Read();
                TokenReader.SkipSpace(sr, ref r);
            }

            return exprs;
        }

        /// <summary>
        /// Builds expression node for a Function on fields
        /// </summary>
        public static Expression<Func<Record, DataValue>> BuildFunctionCall(string functionName, ICollection<Expression> args)
        {
            // A fresh parameter is created for each call, and the body is built against that
            // parameter.
            var pe = Expression.Parameter(typeof(Record), "rec");
            return Expression.Lambda<Func<Record, DataValue>>(DataLayer.Expressions.ExpressionUtils.BuildFunctionCallBody(pe, functionName, args), new ParameterExpression[] { pe });
        }

        #region Advanced Search Info (obsolete)
        [Obsolete]
        public static Expression<Func<Record, bool>> BuildAdvancedSearchInfoWhere(ICollection<GscSearchCondition> gscSearchConditions, string tableKey, ISessionContext context)
        {
            // Each GscSearchCondition is cast to AdvancedSearchCondition and handled by the
            // internal builder starting at table key tableKey.
            return BuildAdvancedSearchInfoExpressions(gscSearchConditions.Select(sc => (AdvancedSearchCondition)sc).ToList(), tableKey, context);
        }
        #endregion
        #region Advanced Search Info Where

        public static List<GscSearchCondition> BuildGscSearchConditionList(
            string searchTableRef,
            string currentObjectTableRef,
            IFieldResolver currentObjectData,
            ICollection<SearchCondition> scs,
            ISessionContext context,
            string otherObjectTableRef,
            IFieldResolver otherObjectData)
        {
            // Calls the full builder with no outer object, no prompt and no detailed validation,
            // then casts each result to GscSearchCondition and drops those whose
            // IsValidGscCondition is false.
            return BuildAdvancedSearchConditionList(searchTableRef,
                currentObjectTableRef,
                currentObjectData,
                scs,
                context,
                otherObjectTableRef,
                otherObjectData,
                null,
                null,
                null,
                false)
                    .Select(sc => (GscSearchCondition)sc)
                    .Where(sc => sc.IsValidGscCondition)
                    .ToList();
        }
        #endregion Advanced Search Info Where

        #region Advanced Search info expressions

        internal static Expression<Func<Record, bool>> BuildAdvancedSearchInfoExpressions(List<AdvancedSearchCondition> conditionList, string tableKey, ISessionContext context)
        {
            // Starts at bracket level 0; when no condition yields an expression, the method
            // returns null rather than an always-true lambda.
            Expression e = RecursiveBuildAdvancedSearchInfoExpressions(conditionList, tableKey, context, bracketLevel: 0);
            if (e != null)
            {
                var r = Expression.Parameter(typeof(Record), "r");
                return Expression.Lambda<Func<Record, bool>>(e, r);
            }
            else
                return null;
        }

        /// <summary>
        /// Joins strictly left to right: the rule of the incoming term combines it with everything
        /// accumulated so far. For example A, then B with "or", then C with "and" yields (A OR B)
        /// AND C. The first term's rule is ignored because e is still null.
        /// </summary>
        internal static Expression JoinAdvancedSearchInfoExpressions(Expression e, Expression te, string rule)
        {
            if (e == null)
                return te;

            if (rule == null)
                rule = "and";

            // Rule matching is case-insensitive, and a null rule counts as "and"; any other word
            // throws.
            switch (rule.ToLower())
            {
                case "and":
                    e = Expression.AndAlso(e, te);
                    break;
                case "or":
                    e = Expression.OrElse(e, te);
                    break;
                default:
                    throw new Exception(S._S("BuildSearchInfoWhere: unsupported logical operation in search condition: {0}", new object[] { rule }));
            }
            return e;
        }

        /// <summary>
        ///  This  method determines the key that should be used to look up table values
        ///  for a RelatedObjectQuery condition.
        ///  
        ///  If the related table is the same as the table being searched, the table is joined
        ///  twice: once for the main query and once for the subquery of the RelatedObjectQuery.
        ///  In that case the subquery table gets a different key (table name, subtype when it is
        ///  a sub table, and "_1"); otherwise the related table name is used as the key.
        /// </summary>
        /// <param name="tableKey">the key being used for the table used in the query</param>
        /// <param name="sc">the RelatedObjectQuery search condition</param>
        /// <param name="context">the session</param>
        /// <param name="tableRef">output the tableRef for the table used by the condition</param>
        /// <returns>The key to use to lookup related tables in a call to RecursiveBuildAdvancedSearchInfoExpressions</returns>
        internal static string GetRelatedTableKey(string tableKey, AdvancedSearchCondition sc, ISessionContext context, out string tableRef)
        {
            string[] parts = sc.RelatedObjectId.Split('.');
            tableRef = parts[0];
            // The comparison uses the metadata table name, not the tableRef, so two refs naming
            // the same table still get the suffixed key.
            ITableMetaData tmd = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            string relatedTableKey = tmd.TableName;

            if (relatedTableKey == tableKey)
            {
                string typeKey = tmd.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.SubTable ? ("_" + tmd.SubtypeName) : string.Empty;
                relatedTableKey = tmd.TableName + typeKey + "_" + 1;
            }

            return relatedTableKey;
        }

        /// <summary>
        /// Makes one pass over a flat list in which each condition carries a bracket level. At any
        /// time the loop is either collecting the body of a related-object query, collecting a
        /// deeper bracket group, or handling a condition at its own level. Collected bodies are
        /// built by a recursive call at the next level and joined into r with the logical rule of
        /// the condition that opened them. For example A(0), B(1, or), C(1), close(1), D(0) gives
        /// (A OR (B AND C)) AND D.
        /// </summary>
        internal static Expression RecursiveBuildAdvancedSearchInfoExpressions(List<AdvancedSearchCondition> conditionList, string tableKey, ISessionContext context, int bracketLevel)
        {
            Expression r = null;
            var nestedConditionList = new List<AdvancedSearchCondition>();
            string nestedLogical = null;
            int nestedBracketLevel = 0;
            int relatedObjectBracketLevel = 0;
            string relatedObjectQueryLogical = null;
            var relatedObjectQuery = new List<AdvancedSearchCondition>();
            AdvancedSearchCondition relatedObjectCondition = null;
            foreach (AdvancedSearchCondition c in conditionList)
            {

                // A missing join rule means "and", matching JoinAdvancedSearchInfoExpressions.
                string thisLogical = c.JoinRule != null ? c.JoinRule.ToLower() : "and";

                //if this condition is a RelatedObjectQuery, then save up the conditions for the later
                //subquery processing, for now, nothing to do at this level
                if (relatedObjectBracketLevel > 0)
                {
                    // Only a closing bracket at exactly the subquery's level ends it; deeper
                    // brackets and nested related-object queries are collected and resolved by the
                    // recursive call. The closing bracket itself is consumed here and not added to
                    // the subquery.
                    if (c.IsClosingBracket && (c.BracketLevel == relatedObjectBracketLevel))
                    {
                        // The subquery gets its own table key so that a self-related table is
                        // looked up under a different name from the outer query.
                        string relatedTableKey = GetRelatedTableKey(tableKey, relatedObjectCondition, context, out string relatedTableRef);

                        //Sub-query conditions for conditions having related objects
                        var r22 = RecursiveBuildAdvancedSearchInfoExpressions(relatedObjectQuery, relatedTableKey, context, bracketLevel:relatedObjectBracketLevel);

                        List<string> joins = GetRelatedObjectJoins(relatedObjectQuery, relatedObjectCondition, relatedTableRef, context);

                        //Add subquery to parent query
                        var r2 = RelatedObjectQueryToExpression(relatedObjectCondition, r22, relatedTableKey, joins, context);
                        r = JoinAdvancedSearchInfoExpressions(r, r2, relatedObjectQueryLogical);

                        relatedObjectQueryLogical = null;
                        relatedObjectQuery.Clear();
                        relatedObjectBracketLevel = 0;
                    }
                    else
                    {
                        relatedObjectQuery.Add(c);
                        continue;
                    }
                }
                else if (c.IsRelatedObjectQuery && c.BracketLevel == bracketLevel)
                {
                    // The subquery's body is expected one level deeper than the query condition,
                    // and the query condition's own rule is later used to join the whole subquery.
                    relatedObjectBracketLevel = c.BracketLevel + 1;
                    relatedObjectQueryLogical = thisLogical;
                    relatedObjectCondition = c;
                }
                else
                {
                    // A closing bracket at the open group's level must not be collected, because
                    // it is what ends the group and triggers the flush below.
                    if (!c.IsClosingBracket || c.BracketLevel != nestedBracketLevel)
                    {
                        if (c.BracketLevel > bracketLevel)
                        {
                            if (nestedLogical == null)
                            {
                                // The group's joining rule comes from its first member, the
                                // condition that opened the bracket.
                                nestedLogical = thisLogical;
                                nestedBracketLevel = bracketLevel + 1;
                            }
                            nestedConditionList.Add(c);
                            continue;
                        }
                    }

                    // A condition back at this level, or the group's closing bracket, first
                    // flushes the collected group so that it is joined before the current
                    // condition.
                    if (nestedConditionList.Any())
                    {
                        var er = RecursiveBuildAdvancedSearchInfoExpressions(nestedConditionList, tableKey, context, bracketLevel + 1);
                        if (er != null)
                            r = JoinAdvancedSearchInfoExpressions(r, er, nestedLogical);
                        nestedLogical = null;
                        nestedConditionList.Clear();
                    }

                    // Closing brackets add no term, and conditions whose conversion returns null
                    // are skipped without affecting the join order.
                    if (!c.IsClosingBracket)
                    {
                        var e1 = AdvancedSearchConditionToExpression(c, tableKey, context);

                        if (e1 != null)
                            r = JoinAdvancedSearchInfoExpressions(r, e1, thisLogical);
                    }
                }
            }

            // A group still open when the list ends is flushed here with its recorded rule.
            if (nestedConditionList.Any())
            {
                var er = RecursiveBuildAdvancedSearchInfoExpressions(nestedConditionList, tableKey, context, bracketLevel + 1);
                if (er != null)
                    r = JoinAdvancedSearchInfoExpressions(r, er, nestedLogical);
            }

            return r;
        }
        #endregion

        public static List<AdvancedSearchCondition> BuildAdvancedSearchConditionList(
            string searchTableRef,
            string currentObjectTableRef,
            IFieldResolver currentObjectData,
            IEnumerable<ISearchCondition> scs,
            ISessionContext context,
            string otherObjectTableRef,
            IFieldResolver otherObjectData,
            string outerObjectTableRef,
            IFieldResolver outerObjectData,
            IPromptResolver prompt,
            bool doDetailedValidation,
            string compositeActionId = null,
            string parentActionExecutionInstanceId = null
            )
        {
            var condListWithRelatedRefs = new List<SearchConditionWithRelatedRefs>();

            var conditionList = new List<AdvancedSearchCondition>();

            // We know each condition's object id, but in the expressions, we just refer to the [0]. [1], etc. 
            // To generate the expression tree we use the object id's to lookup the first and second table referred to.
            // However when more than one field referenced, expression need to know how to disambiguate in the case of
            // repeated tables. 
            // It's important to remember that each SearchCondition refers to a Field from a Table, so it's handled like
            // a Field conceptually.
            List<ISearchCondition> condList = scs.ToList();
            // Materialised once because the helpers index into it repeatedly; the name list and
            // relation list built next stay index-aligned with condList.
            List<string> defaultNamesList = BuildDefaultContextNames(condList, context);
            List<List<RelInfo>> relList = BuildRelInfoList(condList);

            // Each condition gets a map from other conditions' default names (and "Related") to
            // relationship chain strings relative to its own position.
            for (int i = 0; i < condList.Count(); i++)
            {
                var condWithRelatedRefs = new SearchConditionWithRelatedRefs(condList[i]);
                condWithRelatedRefs.RelatedObjectRefs = BuildRelatedObjectRefs(i, condList, defaultNamesList, relList);
                condListWithRelatedRefs.Add(condWithRelatedRefs);
            }

            // For each parsed search condition, build an expression:
            foreach (SearchConditionWithRelatedRefs ci in condListWithRelatedRefs)
            {
                // One search condition may expand into several AdvancedSearchConditions; they are
                // appended in input order so bracket levels still line up for the recursive
                // builder.
                IEnumerable<AdvancedSearchCondition> expressionList = GetAdvancedSearchCondition(
                        searchTableRef,
                        currentObjectTableRef, currentObjectData, context, 
                        otherObjectTableRef, otherObjectData, outerObjectTableRef, outerObjectData, 
                        prompt, 
                        ci.Condition, 
                        ci.RelatedObjectRefs,
                        doDetailedValidation,
                        compositeActionId: compositeActionId,
                        parentActionExecutionInstanceId: parentActionExecutionInstanceId);

                conditionList.AddRange(expressionList);
            }

            return conditionList;
        }

        // = the default name for each search condition's table. When the same table is used more than once in a query,
        //      the names get an incrementing suffix, i.e. [Person_1], then [Person_2], etc.
        private static List<string> BuildDefaultContextNames(List<ISearchCondition> condList, ISessionContext sessionContext)
        {
            List<string> defaultContextNamesList = new List<string>();
            for (int i = 0; i < condList.Count(); i++)
            {
                ISearchCondition sc = condList[i];

                // A related-object query is named after its master object, other conditions after
                // their own object, and closing brackets get no name.
                string defaultname = null;
                if (sc.IsClosingBracket)
                {
                    defaultname = null;
                }
                else if (sc.IsRelatedObjectQuery)
                {
                    defaultname = sc.MasterObjectId;
                }
                else
                {
                    defaultname = sc.ObjectId;
                }

                // Only the part before the first '.' of the object id is used as the table ref for
                // the metadata lookup.
                string tableRef = String.IsNullOrEmpty(defaultname) ? defaultname : defaultname.Split('.')[0];

                // An empty id is treated like a closing bracket and gets a null entry.
                if (defaultname == "")
                    defaultname = null;

                if (defaultname != null)
                {
                    defaultname = tableRef;
                    // The display name with spaces removed is the base; numbering starts at 1 even
                    // for the first use, so two uses of a table shown as "Work Order" give
                    // "WorkOrder_1" and "WorkOrder_2".
                    defaultname = Meta.Readonly.Get<ITableMetaData>(defaultname, sessionContext).DisplayName.Replace(" ", "");

                    int id = 1;
                    string tryThisName = String.Format("{0}_{1}", defaultname, id);
                    while (defaultContextNamesList.Contains(tryThisName))
                    {
                        id++;
                        tryThisName = String.Format("{0}_{1}", defaultname, id);
                    }

                    defaultContextNamesList.Add(tryThisName); //just keeping track of all the default names so we never add the same one again.
                }
                else
                {
                    //If tableRef==null, then this is a closing bracket. We don't need to track the default name for closing brackets, since
                    //it has no default name, but to keep the list aligned with the condList (because other functions
                    //look up by index on the condList), we have to add a null.
                    defaultContextNamesList.Add(defaultname); //add a null, see above
                }
            }
            return defaultContextNamesList;
        }

        // This function builds the information needed so that the fields in each search condition know what
        // context to attach to relationship fields.
        private static List<List<RelInfo>> BuildRelInfoList(List<ISearchCondition> condList)
        {
            List<RelInfo> relInfoList = new List<RelInfo>(); // Current relationship chain
            List<int> relBracketInfoList = new List<int>(); //This keeps track of the relationship indicated by the related object query, which starts and ends with brackets.
            List<List<RelInfo>> relInfoListByCondList = new List<List<RelInfo>>(); // For each condition, what was the RelInfoList at the time
            

            //Iterate through condition list
            for (int i = 0; i < condList.Count(); i++)
            {
                ISearchCondition sc = condList[i];
                // A related-object id without a '.' makes parts[1] throw IndexOutOfRangeException.
                // The level pushed is the one the matching closing bracket is expected to carry.
                if (sc.IsRelatedObjectQuery)
                {
                    string[] parts = sc.RelatedObjectId.Split(new char[] { '.' });
                    relInfoList.Add(new RelInfo(sc.MasterObjectId, parts[1], parts[0]));
                    relBracketInfoList.Add(sc.BracketLevel + 1);
                }
                else if (sc.IsClosingBracket && relBracketInfoList.Count > 0 && sc.BracketLevel == relBracketInfoList.Last())
                {
                    relBracketInfoList.RemoveAt(relBracketInfoList.Count - 1);
                    relInfoList.RemoveAt(relInfoList.Count - 1);
                }

                // A copy is stored so that later pushes and pops don't change earlier snapshots. A
                // query's snapshot includes its own link and a closing bracket's snapshot is taken
                // after the pop, so Q(0), X(1), close(1), Y(0) give depths 1, 1, 0, 0.
                relInfoListByCondList.Add(new List<RelInfo>(relInfoList));
            }
            return relInfoListByCondList;
        }

        private static void AddRelName(List<string> relNames, string obj, string tag)
        {
            // Produces "[obj.tag]"; chain strings are plain concatenations of these segments.
            string relPath = string.Format("[{0}.{1}]",obj,tag);
            relNames.Add(relPath);
        }

        private static string GetRelChainString(ISearchCondition sc, List<string> relNames)
        {
            string relChainString = "";
            foreach (string rp in relNames)
                relChainString += rp;

            //now the condition with the default table, and not the current table, has been accounted for
            if (sc.MasterObjectId != sc.ObjectId && !sc.IsRelatedObjectQuery)
                relChainString += "[" + sc.ObjectId + "]"; //the table path refers to the current search condition table

            return relChainString;
        }

        /// <summary>
        /// Computes, for condition i, the relationship chain string to reach every other named
        /// condition, keyed by that condition's default name. A backward scan climbs out through
        /// enclosing related-object queries, and a forward scan steps out at later closing
        /// brackets. Closing brackets get an empty map.
        /// </summary>
        private static Dictionary<string, string> BuildRelatedObjectRefs(int i, List<ISearchCondition> condList, List<string> defaultNames, List<List<RelInfo>> relInfoList)
        {
            Dictionary<string, string> relatedObjectRefs = new Dictionary<string, string>();
            if (condList[i].IsClosingBracket)
                return relatedObjectRefs;

            ISearchCondition sc = condList[i];

            List<string> relNamesStartAt1 = new List<string>();

            
            // Depth is the number of related-object links open at this condition.
            int currentCondLevel = relInfoList[i].Count();
            if (sc.IsRelatedObjectQuery)
                currentCondLevel--; //for the related object query itself, ignore its own relationship

            int currentCondLevelOriginal = currentCondLevel;

            ISearchCondition currentCond;

            // Scan back down the list and build the relationship chains for the preceding conditions
            for (int j = i - 1; j >= 0; j--)
            {
                currentCond = condList[j];

                int currentCondLevelWithJ = relInfoList[j].Count();
                // Earlier conditions deeper than the current level are skipped; a related-object
                // query exactly one level deeper is still taken because it opened the scope being
                // climbed out of.
                if (currentCondLevelWithJ <= currentCondLevel || (currentCond.IsRelatedObjectQuery && currentCondLevelWithJ == currentCondLevel + 1))
                {
                    // Meeting an enclosing query drops the level to just below it and appends that
                    // query's link, so conditions further back get the longer chain.
                    if (currentCond.IsRelatedObjectQuery && currentCondLevel >= currentCondLevelWithJ)
                    {
                        currentCondLevel = currentCondLevelWithJ - 1;
                        AddRelName(relNamesStartAt1, relInfoList[j][currentCondLevel].Obj1, relInfoList[j][currentCondLevel].Tag);

                        string relatedQueryName = "Related";
                        // "Related" is set only once, at the nearest enclosing related-object
                        // query, since later matches in the backward scan are further out.
                        if (!relatedObjectRefs.ContainsKey(relatedQueryName))
                        {
                            string relString = GetRelChainString(currentCond, relNamesStartAt1);
                            relatedObjectRefs[relatedQueryName] = relString;
                        }
                    }

                    // Names are assigned after any climb at this index, so an enclosing query's
                    // own name already includes its link.
                    if (defaultNames[j] != null)
                    {
                        string relString = GetRelChainString(currentCond, relNamesStartAt1);
                        relatedObjectRefs[defaultNames[j]] = relString;
                    }
                }
            }

            //reset the relNamesStartAt1 list to empty
            relNamesStartAt1 = new List<string>();

            // The forward scan restarts from i's own depth with an empty chain, so i itself maps
            // to "" or to just its own object segment.
            currentCondLevel = currentCondLevelOriginal;
            
            //We need the full relationship chain starting at index i
	        for (int j = i; j <condList.Count(); j++)
	        {
                currentCond = condList[j];
                int currentCondLevelWithJ = relInfoList[j].Count();
                
                // Later conditions nested deeper are skipped, except a related-object query
                // opening one level below, which is named with the current chain.
                if (currentCondLevelWithJ <= currentCondLevel || (currentCond.IsRelatedObjectQuery && currentCondLevelWithJ == currentCondLevel + 1))
                {
                    // Naming happens before the level drop below, so the condition that steps out
                    // (typically a closing bracket, which has no name) is what extends the chain
                    // for those after it.
                    if (defaultNames[j] != null)
                    {
                        string relChain = GetRelChainString(currentCond, relNamesStartAt1);
                        relatedObjectRefs[defaultNames[j]] = relChain;
                    }

                    // For example with i at depth 1, a closing bracket whose snapshot has depth 0
                    // lowers the level to 0 and appends a link, and every later depth-0 condition
                    // gets that longer chain.
                    if (currentCondLevel > currentCondLevelWithJ)
                    {
                        currentCondLevel = currentCondLevelWithJ;

                        //we need to jump back down one, but not lower than 0
                        if (currentCondLevelWithJ > 0)
                        {
                            //-1 because the current level is the # of iteration up the chain, and that # is used to look up a value in the chain.
                            AddRelName(relNamesStartAt1, relInfoList[j][currentCondLevelWithJ - 1].Obj2, relInfoList[j][currentCondLevelWithJ - 1].Tag);
                        }
                        else if (relInfoList[i].Count() > 0)
                        {
                            // At depth 0 there is no link left in the closing condition's
                            // snapshot, so the first link recorded for condition i is used
                            // instead.
                            AddRelName(relNamesStartAt1, relInfoList[i][0].Obj1, relInfoList[i][0].Tag);
                        }
                    }
                }

             }
            

            return relatedObjectRefs;
        }
    }
}
