/*
 * Implements expression functions that follow a named relation from a starting record to its
 * related records, along with two argument validators for Prompt and a year-based date window.
 * Each relation function builds an ObjectQuery on the evaluation context's session and connection
 * and adds the start table. It then left-outer-joins the related table through the relation named
 * before the dot in a "Relation.Field" path, and filters on the start record's key or the current
 * login. ForEachChild and IsTrueForAllChildren pass the query to GetRecordResolvers and evaluate a
 * sub-expression, parsed against the related table, once per child through
 * ExpressionEvalContext.GetValue. EvalField instead loads expression text stored in a field,
 * parses it, and evaluates it against that same record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

using DataLayer.Security;
using DataLayer.Utilities;
using DataLayer.DataInterface;
using DataLayer.Expressions.Contract;
using DataLayer.StoredPrompts;

namespace DataLayer.Expressions
{
    public static partial class ExpressionFunctionImpl
    {
        /// <summary>
        /// Turns a count of years into a day count and reuses GetLastDays, so the window length
        /// follows the calendar rather than a fixed 365 days per year.
        /// </summary>
        public static object LastYears(object[] args, ExpressionEvalContext ec)
        {
            ISessionContext context = ec.SessionContext;
            // The span is today minus the same date N years back, so leap days count: with N = 1
            // on 2024-03-01 the earlier date is 2023-03-01 and the span is 366 days. A missing
            // argument defaults to 0, giving 0 days.
            var _d = (DateTime.Today - (DateTime.Today.AddYears(-((int)ExpressionFunctionImpl.GetInt32Arg(args, 0, "LastYears", 0))))); var d = new TimeSpan(_d.Ticks);
            return GetLastDays(context, d.Days);
        }

        /// <summary>
        /// Returns, as a string array, the non-blank values of one field on the records related to
        /// the signed-in user's row in the user table.
        /// </summary>
        public static object CurrentUserRelatedObjectFieldValues(object[] args, ExpressionEvalContext ec)
        {
            string srcPath = GetTextArg(args, 0, "CurrentUserRelatedObjectFieldValues", null);
            string srcFieldRef = GetTextArg(args, 1, "CurrentUserRelatedObjectFieldValues", null);
            string userTableRef = ((ITableMetaDataBrief)Authorization.GetCurrentUserTable(ec.SessionContext)).TableRef;

            // srcPath has the form "Relation" or "Relation.Field"; without a dot the related-table
            // field reference is empty and AddRelatedTable receives String.Empty.
            string[] srcParts = srcPath.Split(new char[] { '.' });
            string relationAttributeName = srcParts[0];
            string relatedTableFieldRef = srcParts.Length > 1 ? srcParts[1] : String.Empty;

            string loginId = "";
            loginId = ec.SessionContext.LoginID();

            var q = new ObjectQuery(ec.SessionContext, false, PasswordFieldBehavior.UI, null) { Connection = ec.Connection };
            var ut = q.AddTable(userTableRef);
            // The left outer join keeps the user row even when no related record exists; that row
            // yields a null value which the whitespace filter below drops, so such a user gets an
            // empty array.
            var rt = q.AddRelatedTable(null, relationAttributeName, ut, relatedTableFieldRef, QueryJoinKind.LeftOuter);
            var rtOf = q.AddField(rt.TableKey, srcFieldRef);

            // The user's row is located by matching its LoginID column to the session's login ID.
            q.AddWhere(r => r.of[ut.TableKey, "LoginID"] == loginId);

            return q.Select(r => (string)r.of[rtOf])
                .Where(v => !String.IsNullOrWhiteSpace(v))
                .ToArray();
        }

        /// <summary>
        /// Validates the first argument of a stored-prompt call: returns false with errorMsg set
        /// when the name is empty or no stored prompt has that name, otherwise true with errorMsg
        /// emptied.
        /// </summary>
        public static bool PromptAssert(object[] args, ref string errorMsg, ISessionContext context)
        {
            var retVal = true;
            errorMsg = String.Empty;
            // Convert.ToString turns a null argument into an empty string, so a null name also
            // takes the error branch below instead of throwing.
            string promptName = Convert.ToString(args[0]);
            if (promptName == String.Empty)
            {
                errorMsg = S._S("Stored prompt name can not be null.");
                return false;
            }

            if (new StoredPromptRepository(context).GetStoredPromptByPromptName(args[0].ToString()) == null
                && new StoredPromptRepository(context).GetStoredPromptByPromptName(args[0].ToString()) == null)
            {
                errorMsg = S._S($"Stored prompt '{args[0]}' does not exists or deleted from system.");
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Checks the second argument only when it is present and non-empty; when it is missing the
        /// call passes. A name that MetadataUtils cannot resolve to a record ID fails with errorMsg
        /// set.
        /// </summary>
        public static bool PromptValidationListAssert(object[] args, ref string errorMsg, ISessionContext context)
        {
            var retVal = true;
            errorMsg = String.Empty;
            if (args.Length > 1 && args[1] != null && args[1].ToString().Length > 0)
            {
                string validationListName = (args[1].ToString());

                if (String.IsNullOrEmpty(MetadataUtils.FindValidationListRecIdByName(validationListName, context)))
                {
                    errorMsg = S._S("Validation list doesn't exist in second argument of Prompt() function");
                    retVal = false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Arguments are the parent table, parent record ID, a "Relation[.Field]" path, a
        /// sub-expression evaluated per child, and from index 4 on optional ordering fields.
        /// Returns the non-null per-child results concatenated into one string with no separator.
        /// </summary>
        public static object ForEachChild(object[] args, ExpressionEvalContext ec)
        {
            string parentTableRef = GetTextArg(args, 0, "ForEachChild", null);
            string parentRecId = GetTextArg(args, 1, "ForEachChild", null);
            string[] srcParts = GetTextArg(args, 2, "ForEachChild", null).Split(new char[] { '.' });
            string relationAttributeName = srcParts[0];
            string relatedTableFieldRef = srcParts.Length > 1 ? srcParts[1] : String.Empty;
            var q = new ObjectQuery(ec.SessionContext, false, PasswordFieldBehavior.UI, null) { Connection = ec.Connection };
            var pt = q.AddTable(parentTableRef);
            var ptId = pt.Table.PrimaryKeyFieldRef;
            var ct = q.AddRelatedTable(null, relationAttributeName, pt, relatedTableFieldRef, QueryJoinKind.LeftOuter);
            var ctId = ct.Table.PrimaryKeyFieldRef;
            string relatedTableRef = ((ITableMetaDataBrief)ct.Table).TableRef;
            // The sub-expression is parsed against the related table, so its field references name
            // child fields; those fields are added to the query so evaluation can read them.
            IExpressionMetaData expressionMeta = GetSubExpressionArg(args, 3, "ForEachChild", relatedTableRef, null, ec);
            q.AddFields(ct.TableKey, expressionMeta.FieldRefs);
            q.AddWhere(r => r.of[pt, ptId] == parentRecId);

            string orderField = null;
            //default to ascending
            bool isOrderAscending = true;

            //all elements will be ordered by same order (in case when more that one field input)
            if (args.Length > 4)
            {
                // Each non-empty argument from index 4 names a child field, optionally followed by
                // " asc" or " desc" in any case; the suffix sets the direction and is cut off,
                // e.g. "Priority desc" loses 5 characters and becomes "Priority", ordered
                // descending.
                for (int i = 4; i < args.Length; i++)
                {
                    orderField = GetTextArg(args, i, "ForEachChild", null);

                    if (!String.IsNullOrEmpty(orderField))
                    {
                        if (orderField.EndsWith(" desc", StringComparison.OrdinalIgnoreCase))
                        {
                            isOrderAscending = false;
                            orderField = orderField.Substring(0, orderField.Length - 5);
                            orderField = orderField.TrimEnd();

                            q.AddOrderBy(r => r.of[ct, orderField], OrderByDirection.Descending);
                        }
                        else if (orderField.EndsWith(" asc", StringComparison.OrdinalIgnoreCase))
                        {
                            orderField = orderField.Substring(0, orderField.Length - 4);
                            orderField = orderField.TrimEnd();

                            q.AddOrderBy(r => r.of[ct, orderField], OrderByDirection.Ascending);
                        }
                        else
                        {
                            // With no suffix the query's default ordering direction applies.
                            q.AddOrderBy(r => r.of[ct, orderField]);
                        }

                        // The ordering field is also selected, under its name with any suffix
                        // removed.
                        q.AddField(ct.TableKey, orderField);

                    }
                }
            }

            StringBuilder result = new StringBuilder(); //reusing same variable for the results
            string lastResult = null;

            // GetRecordResolvers turns the query rows into per-child resolvers, receiving the
            // parent ID, the child key field, the related field reference and the caller's record
            // resolver.
            var resolvers = GetRecordResolvers(q, parentRecId, ctId, ct, relatedTableFieldRef, ec.RecordResolver);

            // Null results are skipped; lastResult keeps the text of the last non-null result for
            // the trailing-literal check below.
            foreach (var res in resolvers.Select(resolver => ExpressionEvalContext.GetValue(expressionMeta, resolver, null, ec.SessionContext, ec.Connection)).Where(res => res != null))
            {
                lastResult = res.ToString();
                result.Append(res.ToString());
            }

            // we also need to special case "a and b" to make the entire array true in that case!
            if (lastResult != null 
                && expressionMeta.Tree != null && expressionMeta.Tree.Kind == NodeKind.BinaryOp)
            {
                // When the sub-expression is a logical AND whose right side is a literal, and the
                // last child's text ends with that literal's text, that text is cut from the end
                // of the combined result. For example, results "A;" and "B;" with literal ";"
                // concatenate to "A;B;" and end as "A;B".
                var boneNode = expressionMeta.Tree as BinaryNode;
                if (boneNode.Op == BinaryOp.LAnd
                    && boneNode.Right != null && boneNode.Right.Kind == NodeKind.Literal)
                {
                    var litRightNode = boneNode.Right as ILiteralNode;
                    if (litRightNode.Value != null) // result string should not contain the final "and"
                    {
                        string andStr = litRightNode.Value.ToString();
                        if (lastResult.EndsWith(andStr))
                        {
                            // Only the final occurrence is removed; earlier children keep theirs,
                            // so the literal ends up between children but not after the last one.
                            result = result.Remove(result.Length - andStr.Length, andStr.Length);
                        }
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Reads the text of fieldName from record recId of objTableRef, treats it as expression
        /// source, and evaluates it in the context of that same record. Returns null when no row or
        /// no value is found.
        /// </summary>
        public static object EvalField(object[] args, ExpressionEvalContext ec)
        {
            string objTableRef = GetTextArg(args, 0, "EvalField", null);
            string recId = GetTextArg(args, 1, "EvalField", null);
            string fieldName = GetTextArg(args, 2, "EvalField", null);

            var q = new ObjectQuery(ec.SessionContext, false, PasswordFieldBehavior.UI, null) { Connection = ec.Connection };
            var fetchTable = q.AddTable(objTableRef);
            var fetchId = fetchTable.Table.PrimaryKeyFieldRef;
            q.AddWhere(r => r.of[fetchTable, fetchId] == recId);
            q.AddField(fetchTable.TableKey, fieldName);
            // FirstOrDefault gives null when no record has that ID, which the check below turns
            // into a null result.
            var fieldValue = q.Select(r => (string)r.of[fetchTable, fieldName]).FirstOrDefault();

            if (fieldValue == null)
            {
                return null;
            }
            string expression = Convert.ToString((object)fieldValue);

            // The stored text is parsed against objTableRef for server-side evaluation without
            // detailed validation; any parse error aborts with an ApplicationException carrying
            // only the first error message.
            var expStatus = new ExpressionStatus.Status(ec.SessionContext, objTableRef, null, null) { functionEvalContext = ExpressionFunction.EvalContext.Server, doDetailedValidation = false };
             var expressionMetadata = ExpressionParser2.ParseExpression(expression, expStatus) as MetaDataDefinition.Revisions.R1.ExpressionMetaData;
            if (!expStatus.Ok())
                throw new ApplicationException("EvalField: expression error: " + expStatus.ErrorMessages[0].ToString());

            // If the expression simplifies to a simple literal, then just return it!
            if (expressionMetadata.Tree.Kind == NodeKind.Literal)
                return ((ILiteralNode)expressionMetadata.Tree).Value;

            // otherwise, have to get that query back and evaluation it!
            var q2 = new ObjectQuery(ec.SessionContext, false, PasswordFieldBehavior.UI, null) { Connection = ec.Connection };
            // When the expression is not a plain literal, a second query on the same record
            // selects every field the parsed expression references, so the QueryFieldResolver can
            // supply them during evaluation.
            var evalTable = q2.AddTable(objTableRef);
            var evalId = evalTable.Table.PrimaryKeyFieldRef;
            q2.AddWhere(r => r.of[evalTable, evalId] == recId);
            foreach (string fieldRef in expressionMetadata.FieldRefs)
                q2.AddFields(evalTable.TableKey, fieldRef);

            // Evaluates once per matching row and keeps the first result; null if the record no
            // longer matches.
            return q2.Select(r => ExpressionEvalContext.GetValue(expressionMetadata, new QueryFieldResolver(r, evalTable.TableKey), null, ec.SessionContext, ec.Connection)).FirstOrDefault();
        }

        /// <summary>
        /// Takes the same first four arguments as ForEachChild and returns true only when the
        /// sub-expression yields true for every resolver.
        /// </summary>
        public static object IsTrueForAllChildren(object[] args, ExpressionEvalContext ec)
        {
            string parentTableRef = GetTextArg(args, 0, "IsTrueForAllChildren", null);
            string parentRecId = GetTextArg(args, 1, "IsTrueForAllChildren", null);
            string[] srcParts = GetTextArg(args, 2, "IsTrueForAllChildren", null).Split(new char[] { '.' });
            string relationAttributeName = srcParts[0];
            string relatedTableFieldRef = srcParts.Length > 1 ? srcParts[1] : String.Empty;
            var q = new ObjectQuery(ec.SessionContext, false, PasswordFieldBehavior.UI, null) { Connection = ec.Connection };
            var pt = q.AddTable(parentTableRef);
            var ptId = pt.Table.PrimaryKeyFieldRef;
            var ct = q.AddRelatedTable(null, relationAttributeName, pt, relatedTableFieldRef, QueryJoinKind.LeftOuter);
            string relatedTableRef = ((ITableMetaDataBrief)ct.Table).TableRef;
            var ctId = ct.Table.PrimaryKeyFieldRef;
            IExpressionMetaData expressionMetadata = GetSubExpressionArg(args, 3, "IsTrueForAllChildren", relatedTableRef, null, ec);
            q.AddFields(ct.TableKey, expressionMetadata.FieldRefs);
            q.AddWhere(r => r.of[pt, ptId] == parentRecId);

            // All stops at the first false and returns true for an empty sequence. Each result is
            // cast to bool, so a null or non-boolean result throws instead of counting as false.
            return GetRecordResolvers(q, parentRecId, ctId, ct, relatedTableFieldRef, ec.RecordResolver, true).All(resolver => (bool)ExpressionEvalContext.GetValue(expressionMetadata, resolver, null, ec.SessionContext, ec.Connection));
        }
    }
}
