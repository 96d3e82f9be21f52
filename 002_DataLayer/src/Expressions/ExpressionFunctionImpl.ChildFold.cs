/*
 * Implements helpers for expression functions. ChildFold aggregates a per-child sub-expression
 * over the child records of one parent record. It merges rows read through an ObjectQuery with
 * records that are still active in the current transaction, so each child is counted once and from
 * its transaction copy when it has one. TraverseHierarchicalChildFold calls ChildFold for one
 * node, then recurses through related records and adds the results together, using a shared list
 * of visited nodes to detect cycles. The remaining members default date/time arguments for SQL,
 * run or validate stored expressions, and do small string operations.
 */
using MetaDataDefinition;
using MetaDataDefinition.Exceptions;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json.Linq;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using DataLayer.Exceptions;
using DataLayer.Expressions;
using MetaDataDefinition.Revisions.R1.Entities;
using CaseElementSubExpression = MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData;

namespace DataLayer.Expressions
{
    public static partial class ExpressionFunctionImpl
    {
        /// <summary>
        /// Describes a function that takes no arguments and returns text. Its Eval looks up the
        /// default currency for the evaluation context's session and connection and returns that
        /// currency's sign.
        /// </summary>
        private static FunctionImpl GetDefaultCurrencySymbolFuncImpl() => new FunctionImpl()
        {
            Category = "System Functions",
            MinimumArgumentCount = 0,
            MaximumArgumentCount = 0,
            ResultType = typeof(string),
            ResultExpressionType = new SignatureType() { Type = TypeDescriptor.Text, Name = "currencySymbol" },
            ArgumentTypes = new List<SignatureType>(),
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Reports,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server | ExpressionFunction.ImplementationScope.Browser,
            Eval = (args, ec) =>
            {
                return CurrencyController.GetDefaultCurrencyInfo(ec.SessionContext, ec.Connection).CurrencySign;
            }
        };

        /// <summary>
        /// Runs q and keys each row by the child id read from childTable. Rows whose child is
        /// deleted in the transaction, or unlinked from parentRecId there, are dropped.
        /// Database-only ids come first, followed by transaction-active ids that are children of
        /// the master object and are neither deleted nor unlinked. Each active id resolves to its
        /// transaction record and every other id to an ObjectFieldResolver over its row.
        /// </summary>
        private static List<IFieldResolver> GetRecordResolvers (
             ObjectQuery q,
             string parentRecId,
             string childId,
             ObjectTable childTable,
             string relTag,
             ICachedRecordResolver transactionRecords,
             bool usePureValues = false)
        {
            string parentTableRef = q.FirstTable.Table.TableRef;
            string childTableRef = childTable.Table.TableRef;

            // Materialized once so that the Except, Concat and Any calls below do not enumerate
            // the resolver again.
            var activeRecords = transactionRecords.GetActiveRecordIds(childTableRef).ToList();

            List<KeyValuePair<string, DataModel>> resultSet = q
                .Select(r => new KeyValuePair<string, DataModel>(
                    r.of[childTable, childId].GetString(), 
                    new DataModel(r, usePureValues))
                )
                .Where(kvp =>
                    !transactionRecords.IsDeleted(kvp.Key) &&
                    !transactionRecords.IsUnlinked(kvp.Key, parentRecId))
                .ToList();

            // Create Master object
            var masterObjectInfo = new DependentInfo()
            {
                MasterObjectId = parentRecId,
                MasterObjectTableRef = parentTableRef,
                RelationshipTag = relTag
            };

            // Except yields distinct ids, so repeated database rows for one child collapse into
            // one entry. For example, database ids A and B with active ids B and C (C a child of
            // this master) give A from the row, then B and C from the transaction. B appears only
            // if IsChild accepts it.
            var returnValue = resultSet
                .Select(kvp => kvp.Key)
                .Except(activeRecords)
                .Concat(activeRecords.Where(id => 
                        transactionRecords.IsChild(id,masterObjectInfo) 
                    && !transactionRecords.IsDeleted(id) 
                    && !transactionRecords.IsUnlinked(id,parentRecId)
                 ))
                .Select(cId => activeRecords.Any(id => id == cId) 
                    ? (IFieldResolver)transactionRecords.GetRecord(cId) 
                    : (IFieldResolver)new ObjectFieldResolver(resultSet.First(r => r.Key == cId).Value, cId, usePureValues)
                ).ToList();
            

            return returnValue;
        }

        /// <summary>
        /// Substitutes a literal holding defValue when the argument is missing or is a literal
        /// whose value is null. Any other node, including a non-literal expression, is returned
        /// unchanged.
        /// </summary>
        private static IExpressionNode ArgValueOrDefault(IExpressionNode arg, object defValue)
        {
            if (arg == null || (arg is LiteralNode lin && lin.Value == null))
            {
                return new LiteralNode()
                {
                    Kind = NodeKind.SYM_LITERAL,
                    Value = defValue
                };
            }

            return arg;
        }

        /// <summary>
        /// Builds three SQL arguments. The first defaults to 0, the second to the current UTC time,
        /// and the third is the time zone. The string form of argument 2, or the session's time
        /// zone name when it is absent, is resolved by GetTimeZoneForSQL and wrapped in a literal.
        /// </summary>
        private static IExpressionNode[] GetDateTimeSQLArgs(IReadOnlyList<IExpressionNode> args, ISessionContext context)
        {
            var effectiveTZ = GetTimeZoneForSQL(ArgValueOrDefault(args.Count > 2 ? args[2] : null, context.TimezoneName()).ToString(),context);

            return new IExpressionNode[]
                {ArgValueOrDefault(args.Count > 0 ? args[0] : null, 0),
                 ArgValueOrDefault(args.Count > 1 ? args[1] : null, DateTime.UtcNow),
                 new LiteralNode {Kind = NodeKind.SYM_LITERAL, Value = effectiveTZ}
                };
        }

        /// <summary>
        /// Same shape as GetDateTimeSQLArgs, except that both date arguments default to the current
        /// UTC time. args[0] is indexed directly, so the list must hold at least one element.
        /// </summary>
        private static IExpressionNode[] GetDiffDateTimeSQLArgs(IReadOnlyList<IExpressionNode> args, ISessionContext context)
        {
            var effectiveTZ = GetTimeZoneForSQL(ArgValueOrDefault(args.Count > 2 ? args[2] : null, context.TimezoneName()).ToString(),context);

            return new IExpressionNode[]
                {ArgValueOrDefault(args[0], DateTime.UtcNow),
                 ArgValueOrDefault(args.Count > 1 ? args[1] : null, DateTime.UtcNow),
                 new LiteralNode {Kind = NodeKind.SYM_LITERAL, Value = effectiveTZ}
                };
        }

        /// <summary>
        /// Argument layout: 0 is the table, 1 the record id, 2 is "table.tag" for the hierarchy
        /// link, and 3 is the field used to label nodes. Arguments 4–6 become ChildFold's
        /// relationship, sub-expression and operator, and the optional argument 7 becomes its
        /// predicate. traversedNodes is shared across the whole recursion.
        /// </summary>
        private static object TraverseHierarchicalChildFold(object[] args, ExpressionEvalContext ec, List<Tuple<string, string>> traversedNodes)
        {
            var ecLocal = ec;
            string parentTableRef = GetTextArg(args, 0, "HierarchicalChildFold");
            string parentRecId = GetTextArg(args, 1, "HierarchicalChildFold");
            string relationshipField = GetTextArg(args, 2, "HierarchicalChildFold");
            string childFieldRef = GetTextArg(args, 3, "HierarchicalChildFold");
            GetTextArg(args, 6, "HierarchicalChildFold");

            // Text before the first dot names the related table, and text after it is the
            // relationship tag. Without a dot the tag is empty.
            string[] relationshipFieldParts = relationshipField.Split('.');
            string childTableRef = relationshipFieldParts[0];
            string relationshipTag = relationshipFieldParts.Length > 1 ? relationshipFieldParts[1] : string.Empty;
            string parentNodeValue = String.Empty;
            #region Get Reference Node

            // Reads the current node's label (childFieldRef) so it can be shown in a cycle error.
            // If several rows came back, the last one would win.
            var query = new ObjectQuery(ecLocal.SessionContext, false) { Connection = ecLocal.Connection };
            var pt = query.AddTable(parentTableRef);
            var ptId = pt.Table.PrimaryKeyFieldRef;
            query.AddFields(pt.TableKey, new List<string>{"RecId", "Name"});
            query.AddWhere(r => r.of[pt, ptId] == parentRecId);
            query.ReturnComplexTypes = true;

            foreach (var childRecord in query)
            {
                parentNodeValue = (string)childRecord.of[pt.TableKey, childFieldRef];
            }

            #endregion

            // Left-joins the current record to its related records through the relationship tag.
            // It collects each related record's id together with its label, and these become the
            // next nodes to visit.
            var GetParentIdsQuery = new ObjectQuery(ecLocal.SessionContext, false) { Connection = ecLocal.Connection };
            var pt2 = GetParentIdsQuery.AddTable(parentTableRef);
            var pt2Id = pt2.Table.PrimaryKeyFieldRef;

            var ct = GetParentIdsQuery.AddRelatedTable(
                null,
                childTableRef,
                pt2,
                relationshipTag,
                QueryJoinKind.Left,
                null);

            childTableRef = ct.Table.TableRef;
            GetParentIdsQuery.AddField(ct.TableKey, ct.Table.PrimaryKeyFieldRef);
            GetParentIdsQuery.AddFields(ct.TableKey, new List<string> { "RecId", childFieldRef });
            GetParentIdsQuery.AddWhere(r => r.of[pt2, pt2Id] == parentRecId);
            GetParentIdsQuery.ReturnComplexTypes = true;

            Dictionary<string, string> parentIds = new Dictionary<string, string>();
            foreach (var childRecord in GetParentIdsQuery)
            {
                string parentId = (string)childRecord.of[ct.TableKey, "RecId"];
                string reference = (string)childRecord.of[ct.TableKey, childFieldRef];
                // Uses the indexer rather than Add, so a repeated id overwrites its earlier entry
                // instead of throwing.
                parentIds[parentId] = reference;
            }

            // Children's results are always merged with Add, whatever operator argument 6 names.
            var combine = (Combine)((a, b, ecf) => Add(a,b,ecf));
            // Reorders the arguments into ChildFold's layout: table, id, relationship,
            // sub-expression, operator.
            var functionArgs = new List<object> {args[0],args[1],args[4],args[5],args[6]};
            
            // The predicate is forwarded only when it was supplied and is non-null, which keeps
            // ChildFold's optional argument 5 absent otherwise.
            if (args.Length > 7 && args[7]!=null)
            {
                functionArgs.Add(args[7]);
            }
            // Get value for the parent node recursively.
            object objectValue = ChildFold(functionArgs.ToArray(), ecLocal);

            if (parentIds.Count() > 0) 
            { 
                List<object> nodeValue = new List<object>();
                // The current node is recorded before its children are visited. Entries are never
                // removed, so an id reached twice, even through two different parents, is reported
                // as a cycle, and the message lists the labels of every node visited so far.
                traversedNodes.Add(new Tuple<string, string>(parentRecId, parentNodeValue));
                foreach (var parent in parentIds)
                {
                    if (traversedNodes.Select(t => t.Item1).ToList().Contains(parent.Key))
                    {
                        var offending = traversedNodes.Select(t => t.Item2).ToList();
                        string offendersString = string.Join(", ", offending);
                        throw new Exception(S._S($"Cycle detected while traversing the hierarchy for '{parentTableRef}'. Double-check the following nodes for cycles: {offendersString}"));
                    }

                    // Overwrites the shared args array in place before recursing, so after this
                    // method returns args[1] holds the last child visited rather than the caller's
                    // id.
                    args[1] = parent.Key;
                    nodeValue.Add(TraverseHierarchicalChildFold(args, ecLocal, traversedNodes));
                }

                // Seeds with this node's own fold. For example, an own value of 10 and child
                // results of 3 and 5 give Add(Add(10,3),5) = 18.
                objectValue = nodeValue.Aggregate(objectValue, (a, b) => combine(a, b, ecLocal));
            }

            return objectValue;
        }

        /// <summary>
        /// Argument layout: 0 is the parent table and 1 the parent id. 2 is "childTable.tag", 3 the
        /// sub-expression evaluated per child, 4 the operator, and 5 an optional child predicate.
        /// The result is a decimal, double, int or whatever Add, Min and Max produce, such as
        /// Currency.
        /// </summary>
        private static object ChildFold(object[] args, ExpressionEvalContext ec) 
        {
            var ecLocal = ec;
            string parentTableRef = GetTextArg(args, 0, "ChildFold");
            string parentRecId = GetTextArg(args, 1, "ChildFold");
            string childTableRef = GetTextArg(args, 2, "ChildFold");
            string childComputation = GetTextArg(args,4,"ChildFold");

            string[] childTableParsed = childTableRef.Split('.');

            string foreignKey = childTableParsed[0];
            string relationshipTag = childTableParsed.Length > 1 ? childTableParsed[1] : string.Empty;

            // The sub-expression is resolved against the child table name taken from argument 2,
            // before that name is replaced by the joined table's reference.
            CaseElementSubExpression subExpressionChildComputation = GetSubExpressionArg(args, 3, "ChildFold", foreignKey, null, ecLocal);

            var query = new ObjectQuery(ecLocal.SessionContext, false) { Connection = ecLocal.Connection };
            var pt = query.AddTable(parentTableRef);
            var ptId = pt.Table.PrimaryKeyFieldRef;
            var ct = query.AddRelatedTable(
                null,
                foreignKey,
                pt,
                relationshipTag,
                QueryJoinKind.Left,
                null);
            // From here on foreignKey holds the resolved child table reference, which the
            // predicate and the active-record lookup use.
            foreignKey = ct.Table.TableRef;
            var ctRecIdField = query.AddField(ct.TableKey,ct.Table.PrimaryKeyFieldRef);
            // Fetches the child primary key plus every field the sub-expression reads, so it can
            // be evaluated against each returned row.
            query.AddFields(ct.TableKey, subExpressionChildComputation.FieldRefs);
            query.AddWhere(r => r.of[pt, ptId] == parentRecId);

            query.ReturnComplexTypes = true;

            var customChildPredicate = GetSubExpressionArg(args, 5, "ChildFold", foreignKey, null, ecLocal);
            if (customChildPredicate != null)
            {
                query.AddFields(ct.TableKey,customChildPredicate.FieldRefs);
                // The predicate is both fetched as fields and applied as a SQL filter, so only
                // matching database children reach the evaluation below.
                query.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(customChildPredicate, new QueryFieldResolver(ct.TableKey), null, ecLocal.SessionContext));
            }

            #region Copied variables from EvaluateFoldExpression method (in ExpressionToSQL)
            CaseElementSubExpression subExpressionRecord = subExpressionChildComputation;
            CaseElementSubExpression subFilterMask = customChildPredicate;
            IFieldResolver previousResolver = new QueryFieldResolver(ct.TableKey);

            // Get all the active records, whether saved in DB or new ones created in current transaction.
            var activeRecordIds = ecLocal.RecordResolver.GetActiveRecordIds(foreignKey);
            #endregion

            // Children that are active in the transaction are excluded from SQL. They are
            // evaluated from their transaction copies below, and excluding them here keeps them
            // from being counted twice.
            if (activeRecordIds.Any())
            {
                query.AddWhere(r => !SQLFunctions.In(r.of[ctRecIdField], activeRecordIds));
            }

            Combine combine = null;
            // Decimal zero seeds SUM, and it stays the result for MIN and MAX when no child yields
            // a value.
            object value = decimal.Zero;
            int count = 0, tcount = 0;

            // COUNT leaves combine null. That is fine because every use of combine below sits in a
            // MIN/MAX branch. Any unlisted operator throws an ExpressionException.
            switch (childComputation.ToUpper())
            {
                case "MAX":
                    combine = (a, b, ecf) => Max(a, b, ecf);
                    break;
                case "MIN":
                    combine = (a, b, ecf) => Min(a, b, ecf);
                    break;
                case "AVG":
                case "SUM":
                case "AVERAGE":
                case "+":
                    combine = (a, b, ecf) => Add(a, b, ecf);
                    break;
                case "COUNT":
                    break;
                default:
                    throw new ExpressionException(S._E("\"{0}\" is not a valid aggregation operator. \"+\", \"SUM\", \"MIN\", \"MAX\", \"COUNT\", \"AVG\" and \"AVERAGE\" are the only operators currently supported in the fifth parameter of Childfold.",
                        childComputation));
            }

            // Execute the SQL Query and get the list of values computed in each record.
            var resultSetLocal = query.Where(r => !r.of[ctRecIdField].IsNull()).ToList();
            // Null results are discarded, so they neither contribute to the aggregate nor to
            // count.
            List<object> valuesInLocalDB = resultSetLocal
                .Select(row =>
                    EvaluateFoldExpression(subExpressionRecord, subFilterMask, row, previousResolver, ecLocal))
                .Where(r => r is MetaDataDefinition.Revisions.R1.Currency || r != null)
                .ToList();
            count = valuesInLocalDB.Count();

            if (childComputation.ToUpper() == "+"
                || childComputation.ToUpper() == "AVERAGE"
                || childComputation.ToUpper() == "AVG"
                || childComputation.ToUpper() == "SUM")
            {
                value = valuesInLocalDB
                        .Aggregate(value, (a, b) => { return Add(a, b, ecLocal); });
            }
            else if (childComputation.ToUpper() == "MIN"
                || childComputation.ToUpper() == "MAX")
            {
                // MIN and MAX aggregate without a seed, so the zero seed never competes with real
                // values. An empty list keeps the seed.
                value = valuesInLocalDB.Any()
                        ? valuesInLocalDB.Aggregate((a, b) => { return combine(a, b, ecLocal); })
                        : value;
            }
            else
            {
                // COUNT is given its real value only after both sources have been counted.
                value = 0;
            }

            if (subFilterMask != null)
            {
                // Transaction records are outside the SQL query, so the predicate is checked for
                // each of them in memory instead.
                activeRecordIds = activeRecordIds.Where(id => IsFilterMatch(ecLocal, id, subFilterMask)).ToList();
            }

            if (activeRecordIds.Any())
            {
                #region Copied variables from EvaluateFoldExpression method (in ExpressionToSQL)
                // Create Master object
                var masterObjectInfo = new DependentInfo()
                {
                    MasterObjectId = parentRecId,
                    MasterObjectTableRef = parentTableRef,
                    RelationshipTag = relationshipTag
                };

                // Only active records that are children of this parent under the same relationship
                // tag are included, and null results are dropped as with the database values.
                var valuesInTransactions = activeRecordIds
                    .Where(id => ecLocal.RecordResolver.IsChild(id, masterObjectInfo))
                    .Select(id => EvaluateFoldExpression(subExpressionRecord, subFilterMask,
                        (IFieldResolver)ecLocal.RecordResolver.GetRecord(id), previousResolver, ecLocal))
                    .Where(r => r is MetaDataDefinition.Revisions.R1.Currency || r != null).ToList();
                tcount = valuesInTransactions.Count();

                if (childComputation.ToUpper() == "+"
                 || childComputation.ToUpper() == "AVERAGE"
                 || childComputation.ToUpper() == "AVG"
                 || childComputation.ToUpper() == "SUM")
                {
                    value = valuesInTransactions
                           .Aggregate(value, (a, b) => Add(a, b, ecLocal));
                }
                else if (childComputation.ToUpper() == "MIN"
                 || childComputation.ToUpper() == "MAX")
                {
                    if (valuesInTransactions.Any())
                    {
                        // When the database produced no values, value still holds the zero seed.
                        // The transaction result is then taken alone, so MIN over transaction
                        // values 5 and 8 gives 5 rather than 0.
                        var childRecordFoldValue = valuesInTransactions
                                               .Aggregate((a, b) => { return combine(a, b, ecLocal); });
                        // Combine the values from the local client database values and
                        // changes stored in a transaction.
                        value = count > 0 ? combine(value, childRecordFoldValue, ecLocal) : childRecordFoldValue;
                    }
                }
                else
                {
                    value = 0;
                }
                #endregion
            }

            // AVG and AVERAGE reuse the running sum and divide by the total number of values from
            // both sources. For example, a sum of 30 over 2 database values and 1 transaction
            // value gives 10.
            if (childComputation.Equals("average", StringComparison.InvariantCultureIgnoreCase) ||
                childComputation.Equals("avg", StringComparison.InvariantCultureIgnoreCase))
            {
                if (value is Currency)
                {
                    // A Currency sum keeps its code and divides only the amount.
                    decimal amount = Convert.ToDecimal(((Currency)value).Value) / (decimal)(count + tcount);
                    string currencyCode = ((Currency)value).Code;
                    value = new Currency(amount, currencyCode);
                }
                else
                {
                    // The result becomes a double, and it is 0 when there were no values at all.
                    value = count + tcount > 0 ? (Convert.ToDouble(value) / (count + tcount)) : 0;
                }

            }
            else if (childComputation.Equals("count", StringComparison.InvariantCultureIgnoreCase))
            {
                // COUNT is the number of non-null sub-expression results across the database and
                // the transaction, not the number of child records.
                value = count + tcount;
            }

            return value;
        }

        /// <summary>
        /// Parses expressionText for tableRef and throws with the composed status message on any
        /// parse error. A literal tree is returned directly; anything else is evaluated with
        /// NullFieldResolver, meaning no record is attached.
        /// </summary>
        private static object ExecuteExpression(ISessionContext sessionContext, Connection connection, string tableRef, string expressionText)
        {
            var status = new ExpressionStatus.Status(sessionContext, tableRef, null, null, null)
            {
                functionEvalContext = ExpressionFunction.EvalContext.Any,
                doDetailedValidation = false,
                doNotCheckFields = false,
                doNotCheckOtherFields = false
            };

            ExpressionMetaData expressionMeta = ExpressionParser2.ParseExpression(expressionText, status);

            if (!status.Ok())
            {
                throw new ApplicationException("Expression error: " + status.ComposeMessage());
            }

            if (expressionMeta?.Tree == null)
            {
                throw new ApplicationException("Status is Ok but expression is null.");
            }

            if (expressionMeta.Tree.Kind == NodeKind.SYM_LITERAL)
            {
                return ((ILiteralNode)expressionMeta.Tree).Value;
            }

            ExpressionEvalContext ec = new ExpressionEvalContext(expressionMeta.FieldRefs.ToList(), NullFieldResolver.Instance, null, null, sessionContext, connection);

            return ExpressionEval.GetNodeValue(expressionMeta.Tree, ec);
        }

        /// <summary>
        /// Only Date/Time, Boolean and Number prompts are checked. Dates are parsed with the en-US
        /// culture, numbers with the current culture, and any other prompt type passes unchecked.
        /// </summary>
        private static void ValidateStoredPromptDefaultValue(string promptType, string defaultValue, string expression)
        {
            if (promptType == "Date/Time")
            {
               var culture = CultureInfo.CreateSpecificCulture("en-US");
               var styles = DateTimeStyles.None;
                if (!DateTime.TryParse(defaultValue, culture, styles, out var _))
                {
                    throw new ApplicationException($"Default value expression : {expression} is not returning valid date.");
                }
            }
            else if (promptType == "Boolean" && !bool.TryParse(defaultValue, out var _))
            {
                throw new ApplicationException($"Default value expression : {expression} is not returning valid boolean.");
            }
            else if (promptType == "Number" && !decimal.TryParse(defaultValue, out var _))
            {
                throw new ApplicationException($"Default value expression : {expression} is not returning valid number.");
            }
        }

        /// <summary>
        /// Repeats value enough times to cover length, then cuts to exactly length. For example,
        /// "ab" with length 5 gives a count of 3, so "ababab" is cut to "ababa".
        /// </summary>
        private static string RepeatString(string value, int length)
        {
            int count = (int)Math.Ceiling(((double)length / value.Length));
            return string.Concat(Enumerable.Repeat(value, count)).Substring(0, length);
        }

        /// <summary>
        /// Returns the index just past the first occurrence of followingText, or the text's length
        /// when it is absent. For example, "Order by Name" with "by" gives 6 + 2 = 8.
        /// </summary>
        public static int GetStartIndexOfForSearch(string inputText, string followingText)
        {
            if (inputText.IndexOf(followingText) > -1)
            {
                return inputText.IndexOf(followingText) + followingText.Length;
            }

            return inputText.Length;
        }

        /// <summary>
        /// For example, "Order by Name desc" with "by": the search starts at 8, one leading space
        /// is skipped, "Name desc" has its first space at 4, and the end index is 8+4+1 = 13, so
        /// the result is "Name". When followingText is absent the result is empty.
        /// </summary>
        public static string GetNextWord(string inputText, string followingText)
        {
            var startIndexForSearch = GetStartIndexOfForSearch(inputText, followingText);

            string textAfterDelimeter = inputText.Substring(startIndexForSearch);

            // Trim space from left
            int trimmedLength = 0;
            // Counts only leading space characters, so that the index found in the trimmed text
            // can be mapped back onto inputText.
            for (int i = 0; i < textAfterDelimeter.Length; i = i + 1)
            {
                if (textAfterDelimeter[i] != ' ')
                {
                    break;
                }

                trimmedLength = trimmedLength + 1;
            }

            int wordIndex = textAfterDelimeter.Trim().IndexOf(" ");

            int endIndex = wordIndex > -1 ? startIndexForSearch + wordIndex + trimmedLength : inputText.Length;

            return inputText.Substring(startIndexForSearch, endIndex - startIndexForSearch).Trim();
        }

        /// <summary>
        /// Null and empty strings are returned unchanged, and only the first character changes
        /// case, using the current culture.
        /// </summary>
        private static string ToUpperCaseFirst(string inputText)
        {
            if (string.IsNullOrEmpty(inputText))
            {
                return inputText;
            }
            return char.ToUpper(inputText[0]) + inputText.Substring(1);
        }

        /// <summary>
        /// Returns the first match's text, or null when the input is null or empty or nothing
        /// matches.
        /// </summary>
        private static string GetFirstRegexMatch(string inputText, Regex regex)
        {
            if (string.IsNullOrEmpty(inputText))
            {
                return null;
            }

            Match match = regex.Match(inputText);

            if (!match.Success)
            {
                return null;
            }

            return match.Value;
        }
    }
}
