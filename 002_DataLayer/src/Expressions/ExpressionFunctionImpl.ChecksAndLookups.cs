/*
 * Checks and lookups shared by expression functions, in two kinds. The Check methods that take an
 * ExpressionStatus.Status run during validation: they add warnings or errors and clear a ref ok
 * flag or return false instead of throwing. Methods that take an ExpressionEvalContext run during
 * evaluation and mostly throw on bad arguments. Every method that can open a connection uses the
 * caller's connection when one is given; otherwise it creates one and closes only that one in
 * finally. Argument positions n are zero-based and are shown to users as n + 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using DataLayer.Actions;
using DataLayer.BusinessIncidents;
using DataLayer.Email;
using DataLayer.Exceptions;
using DataLayer.Expressions.NamedExpressions;
using DataLayer.GlyphLib;
using DataLayer.HopSchedules.Parser;
using DataLayer.HTTP;
using DataLayer.Import;
using DataLayer.JSSupport;
using DataLayer.KnowledgeArticles;
using DataLayer.MongoBase;
using DataLayer.Quickcreate;
using DataLayer.RelatedItems;
using DataLayer.ResetPassword;
using DataLayer.SavedSearches;
using DataLayer.Security;
using DataLayer.Security.SaaS;
using DataLayer.Security.Token;
using DataLayer.SLA;
using DataLayer.SmartTables;
using DataLayer.SocialOutlook;
using DataLayer.Translations;
using DataLayer.UtilityServices;
using DataLayer.Versioning;
using DataLayer.Workflows;
using ImportDefinitions;
using Metadata.Utils;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.Collections;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.FresherMetaData;
using MetaDataDefinition.Revisions.R1.ProgramData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.RuntimeMetaData;
using MetaDataDefinition.Revisions.R1.UIMetaData;
using MetaDataDefinition.Revisions.R1.ViewData;
using MetadataRead;
using ObjectLock.Common;
using static DataLayer.QuerySyntax;
using RecordOperations;
using SaaS.Communications.Connection;
using SaaS.Communications.Interface;
using SaaS.Security;
using SaaS.Shared;
using SaaS.Shared.Exceptions;
using SaaS.Shared.Fields;
using SaaS.Shared.Localization;
using SaaS.Shared.Runtime;
using SaaS.Shared.Utilities;
using SaaS.Shared.Utilities.ApplicationHelper;
using SaaS.Shared.Utilities.Common;
using SaaS.Shared.Utilities.CTE;
using Shared.Utilities;
using Regex = System.Text.RegularExpressions.Regex;
using TypeDescriptor = DataLayer.Expressions.TypeDescriptor;

namespace DataLayer.Expressions
{
    public static partial class ExpressionFunctionImpl
    {
        /// <summary>
        /// Returns the EnableTicketClassification flag of the layout's first form view whose
        /// MainFormName equals form under ordinal, case-sensitive comparison. Only when none
        /// matches does it fall back to form views with a child panel that lists form among its
        /// main forms. With no match at all it returns false, the default for bool from
        /// FirstOrDefault.
        /// </summary>
        private static bool CheckIfTicketClassificationIsEnabledForLayout(string layout, string form, ISessionContext context, IConnection outerConnection = null)
        {
            IConnection connection = outerConnection ?? new Connection(context);
            try
            {
                // Get the MainFormName and whether ticket classification is enabled from the form in which the current record is being viewed
                var formViews = Meta.Writable.Get<LayoutMetaData>(layout, context).Views.Where(t => t is FormViewMetaData).Cast<FormViewMetaData>();
                var matchingFormViews = formViews.Where(n => n.MainFormName.Equals(form)).ToList();
                if (matchingFormViews.Count() == 0)
                {
                    matchingFormViews = formViews.Where(n => n.ChildPanels.Any(cp => cp.MainForms.Any(mf => mf.Value.Equals(form)))).ToList();
                }
                return matchingFormViews.Select(f => f.EnableTicketClassification).FirstOrDefault();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Validation check that a constant text argument names an existing HOP schedule by name or
        /// by id. Arguments that are not constant or not text return true, because their value is
        /// only known at evaluation. GetDef reports an unknown schedule with ApplicationException,
        /// which becomes an error listing suggestions, and the method returns false.
        /// </summary>
        public static bool CheckHOPCalendar(TypedValue hopIdOrName, ExpressionStatus.Status status, string function, int n)
        {
            IConnection connection;
            if (hopIdOrName.IsCTE && hopIdOrName.Type == TypeDescriptor.Text)
            {
                string dirty = (string)hopIdOrName.Value;
                connection = status.outerConnection == null ? new Connection(status.context) : status.outerConnection;
                try
                {
                    HOPdatabase.GetDef((string)hopIdOrName.Value, connection);
                }
                catch (ApplicationException)
                {
                    // The suggestion list is read inside the catch, before finally closes a
                    // connection created here, so this lookup must stay ahead of the finally
                    // block.
                    status.AddError(S._S("{0} is neither the name nor the id of a HOP schedule{1}", dirty, ExpressionSuggestions.ChoicesOrDoYouMean<string, HopListItem>(dirty, HOPdatabase.GetHopList(connection), status, h => h.name, v => v, w => w.name)));
                    return false;
                }
                finally
                {
                    if (status.outerConnection == null)
                        connection.Close();
                }
            }
            return true;
        }


        /// <summary>
        /// Evaluation counterpart of CheckHOPCalendar: reads argument n as text and loads its
        /// definition on the evaluation connection. An unknown schedule becomes a plain Exception
        /// with a one-based position, so n = 0 reports argument 1.
        /// </summary>
        public static HOPdefinition GetHOPScheduleArg(ExpressionEvalContext ec, object[] args, int n, string function)
        {
            string hopIdOrName = GetTextArg(args, n, function);
            try
            {
                return HOPdatabase.GetDef(hopIdOrName, ec.Connection);
            }
            catch (ApplicationException)
            {
                throw new Exception(S._S("HOP schedule {0} does not exist in argument {1} of {2}.", hopIdOrName, n + 1, function));
            }
        }

        /// <summary>
        /// Validates an optional time-zone argument at position n. A missing or null argument
        /// passes, and a non-constant one gets a warning and false. A constant whose value is not a
        /// string passes unchecked. An unknown name gets a warning with a did-you-mean hint drawn
        /// from the IANA zone names. Only warnings are added here, never errors.
        /// </summary>
        private static bool CheckTimeZone(IList<TypedValue> args, int n, string function, ExpressionStatus.Status status)
        {
            if (args.Count > n && args[n] != null)
            {
                TypedValue tz = args[n];
                if (!tz.IsCTE)
                {
                    status.AddWarning(S._S("The time zone in argument {0} of {1} must be a constant string.", n + 1, function));
                    return false;
                }
                string tzn = tz.Value as string;
                if (tzn == null)
                    return true;
                if (DateTimeConversions.GetTimeZoneInfo(tzn) == null)
                {
                    status.AddWarning(S._S("Invalid time zone {0} in argument {1} of {2}{3}",
                                        tzn, n + 1, function, ExpressionSuggestions.DoYouMean(tzn, DateTimeConversions.GetAllIANATimeZones(), status)));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when argument n is absent or null, leaving the zone to the caller's
        /// conversion. A non-string argument makes the cast throw InvalidCastException, and an
        /// unknown name throws with a one-based position.
        /// </summary>
        private static TimeZoneInfo GetTimeZoneArg(ExpressionEvalContext ec, object[] args, int n, string function)
        {
            TimeZoneInfo tz = null;
            if (args.Length > n && args[n] != null)
            {
                string tzName = (string)args[n];
                tz = DateTimeConversions.GetTimeZoneInfo(tzName);
                if (tz == null)
                {
                    throw new Exception(S._S("Invalid time zone {0} in argument {1} of {2}.",
                                        tzName, n + 1, function));
                }
            }
            return tz;
        }

        /// <summary>
        /// A null name falls back to the session's time zone name, and the result is passed through
        /// TryGetWindowsTimeZone.
        /// </summary>
        private static string GetTimeZoneForSQL(string timeZone, ISessionContext context)
        {
            if (timeZone == null)
                timeZone = context.TimezoneName();
            return DateTimeConversions.TryGetWindowsTimeZone(timeZone);
        }

        /// <summary>
        /// Counts whole months from the first date argument to the second, after converting both to
        /// local time in the optional zone argument at position 2. The dates are swapped when
        /// needed so the count is worked out with date1 &lt;= date2, and the remembered sign is
        /// applied at the end. Calling with the arguments reversed therefore returns the same count
        /// negated.
        /// </summary>
        private static long DiffMonths(object[] args, ExpressionEvalContext ec)
        {
            DateTime date1 = GetDateTimeArg(args, 0, "DiffMonths", ec.SessionContext);
            DateTime date2 = GetDateTimeArg(args, 1, "DiffMonths", ec.SessionContext);
            TimeZoneInfo tz = GetTimeZoneArg(ec, args, 2, "DiffMonths");
            long sign = 1;
            date1 = date1.ToLocal(ec.SessionContext, tz);
            date2 = date2.ToLocal(ec.SessionContext, tz);

            if (date1 > date2)  // Enforce date1 <= date2
            {
                DateTime temp = date2;
                date2 = date1;
                date1 = temp;
                sign = -1;
            }

            // Let dmh1 == midnight local on the first day of the month of date1, and likewise dmh2.
            // Compute the month difference between dmh1 and dmh2; the day and time of day are ignored here.
            DateTime dmh1 = new DateTime(date1.Year, date1.Month, 1, 0, 0, 0, date1.Kind);
            DateTime dmh2 = new DateTime(date2.Year, date2.Month, 1, 0, 0, 0, date2.Kind);
            // For 31 Jan to 28 Feb this gives 1, and because day 31 is later than day 28 below,
            // the result drops to 0. For 15 Jan 10:00 to 15 Mar 10:00 it stays 2, because an equal
            // day and time subtracts nothing.
            long result = (dmh2.Year - dmh1.Year) * 12 + dmh2.Month - dmh1.Month;

            // Compare the day and time of day in date1 to the day and time of day in date2
            TimeSpan tod1 = new TimeSpan(date1.Day, date1.Hour, date1.Minute, date1.Second, date1.Millisecond);
            TimeSpan tod2 = new TimeSpan(date2.Day, date2.Hour, date2.Minute, date2.Second, date2.Millisecond);

            if (tod1 > tod2  // e.g. 2/12/09 11pm to 9/5/09 3am -- result was computed as 9/1/09-2/1/09, but we need to subtract a month
             && result >= 1)
            {
                result--;
            }
            return result * sign;
        }

        /// <summary>
        /// Converts a local time to UTC. If the conversion throws for any reason, it retries with
        /// the time one hour earlier, so that result comes out an hour early. An exception from the
        /// retry propagates to the caller.
        /// </summary>
        private static DateTime SafeToUtc(DateTime dt, TimeZoneInfo tz, ExpressionEvalContext ec)
        {
            try
            {
                dt = dt.ToUtc(ec.SessionContext, tz);
            }
            catch
            {
                dt = dt.AddHours(-1d).ToUtc(ec.SessionContext, tz);
            }
            return dt;
        }

        /// <summary>
        /// Finds the parent of the current record through its ParentLink_RecID column. It queries
        /// the current object type for the current record id, inner-joined to the related table on
        /// that table's primary key, and returns a reference into the related table. It returns
        /// null when no row comes back, for example when the link is empty or the parent row does
        /// not exist. SingleOrDefault throws if more than one row matches.
        /// </summary>
        private static IObjectReference ResolveParent(string relatedTableRef, ExpressionEvalContext ec)
        {
            string thisId = ec.ThisRecord.Id;
            ObjectQuery query = new ObjectQuery(ec.SessionContext);
            query.Connection = ec.Connection;
            ITableMetaData primaryTable = Meta.Readonly.Get<ITableMetaData>(relatedTableRef, ec.SessionContext);
            ObjectTable ot = query.AddTable(ec.ObjectType);
            string otId = ot.Table.PrimaryKeyFieldRef;
            query.AddField(ot.TableKey, "ParentLink_RecID");
            query.AddJoin("parent", relatedTableRef, ot, QueryJoinKind.Inner, r => r.of["parent", primaryTable.PrimaryKeyFieldRef] == r.of[ot.TableKey, "ParentLink_RecID"]);
            query.AddWhere(r => r.of[ot.TableKey, otId] == thisId, false);
            var row = query.Select(r => r.of[ot.TableKey, "ParentLink_RecID"].GetString()).SingleOrDefault();
            if (row == null)
                return null;
            return new ObjectReference(primaryTable.TableRef, row);
        }

        /// <summary>
        /// Builds the relationship key from the current user's table to StandardUserTeam# with the
        /// tag Rev2, formatted as [StandardUserTeam#.T], where T is the tag of the relationship
        /// found. It throws ExpressionException when no such relationship exists.
        /// </summary>
        private static string GetStandardUserTeamRelKey(ISessionContext sessionContext)
        {
            ITableMetaData usertable = AuthorizationSaaS.CachedUserInfo.GetCurrentUserTable(sessionContext);
            IRelationshipMetaData relationship = usertable.FindRelationship(sessionContext, Meta.Readonly.Get<ITableMetaData>("StandardUserTeam#", sessionContext), "Rev2");
            if (relationship == null)
                throw new ExpressionException(S._E("Unable to resolve relationship from {0} to {1}.",
                                                   usertable.TableRef, "StandardUserTeam#"));
            return string.Format("[{0}#.{1}]", "StandardUserTeam", relationship.Tag);
        }

        /// <summary>
        /// Turns an argument into an object reference. Blank text throws. Text that does not start
        /// with $ is taken as a record id of the current object type, so "123" refers to record 123
        /// of that type. Otherwise the unwrapped content decides: empty gives null, and this in any
        /// casing gives the current record. Parent(...) resolves the parent through the
        /// relationship key in its first argument, and any other content gives null.
        /// </summary>
        private static IObjectReference ResolveObjectReference(string expression, ExpressionEvalContext ec)
        {
            if (string.IsNullOrWhiteSpace(expression))
                throw new ArgumentNullException("expression");
            if (expression[0] != '$')
                return new ObjectReference(ec.ObjectType, expression);
            string contents = ExpressionFunction.UnwrapExpression(expression);
            if (contents.Length == 0)
                return null;
            if (string.Equals(contents, "this", StringComparison.OrdinalIgnoreCase))
                return new ObjectReference(ec.ObjectType, ec.ThisRecord.Id);
            if (contents.StartsWith("Parent(", StringComparison.OrdinalIgnoreCase))
            {
                var arguments = ExpressionFunction.GetFunctionArguments(contents);
                return ExpressionFunctionImpl.ResolveParent(TableExtension.TableRefFromRelationshipKey(arguments[0]), ec);
            }
            return null;
        }

        /// <summary>
        /// This function gets the id of a quick action by name
        /// </summary>
        /// <param name="name">Name of the quick action</param>
        /// <param name="context">Session context</param>
        /// <param name="outerConnection">(Optional) Connection</param>
        /// <returns>Returns the id of the matching quick action if there is one</returns>
        private static string GetActionIDByName(string name, string tableRef, ISessionContext context, IConnection outerConnection = null)
        {
            // Matches on both Name and TableRef; when nothing matches, SingleOrDefault returns
            // null.
            IConnection connection = outerConnection ?? new Connection(context);
            try
            {
                using (Query q = new Query())
                {
                    q.Connection = connection;
                    q.AddTable((QuerySyntax.Table)"Bradalin_def_quick_actions");
                    q.AddField("Id");
                    q.AddWhere(r => r.tf["Name"] == name);
                    q.AddWhere(r => r.tf["TableRef"] == tableRef);
                    return q.Select(r => r.tf["Id"].GetString()).SingleOrDefault();
                }
            }
            catch (InvalidOperationException e)
            {
                // More than one match makes SingleOrDefault throw InvalidOperationException. That
                // case is recognized by its exact message text and turned into
                // AmbiguousQuickActionException. Any other InvalidOperationException is rethrown
                // with its stack trace intact.
                if (e.Message == "Sequence contains more than one element")
                    throw new ExpressionFunctionImpl.AmbiguousQuickActionException();
                else
                    throw;
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// This function gets the id of a quick action by name
        /// </summary>
        /// <param name="name">Name of the quick action</param>
        /// <param name="context">Session context</param>
        /// <param name="outerConnection">(Optional) Connection</param>
        /// <returns>Returns the id of the matching quick action if there is one</returns>
        private static string GetActionIDByName(string name, ISessionContext context, IConnection outerConnection = null)
        {
            // Matches on Name alone across all tables, so one name used on two tables counts as
            // ambiguous and ends in AmbiguousQuickActionException below.
            IConnection connection = outerConnection ?? new Connection(context);
            try
            {
                using (Query q = new Query())
                {
                    q.Connection = connection;
                    q.AddTable((QuerySyntax.Table)"Bradalin_def_quick_actions");
                    q.AddField("Id");
                    q.AddWhere(r => r.tf["Name"] == name);
                    return q.Select(r => r.tf["Id"].GetString()).SingleOrDefault();
                }
            }
            catch (InvalidOperationException e)
            {
                if (e.Message == "Sequence contains more than one element")
                    throw new ExpressionFunctionImpl.AmbiguousQuickActionException();
                else
                    throw;
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// This function gets the names of all quick actions
        /// </summary>
        /// <param name="context">Session context</param>
        /// <param name="outerConnection">(Optional) Connection</param>
        /// <returns>Returns a list of quick action names</returns>
        private static IEnumerable<string> GetAllActionNames(ISessionContext context, IConnection outerConnection = null)
        {
            IConnection connection = outerConnection ?? new Connection(context);
            try
            {
                using (Query q = new Query())
                {
                    q.Connection = connection;
                    q.AddTable((QuerySyntax.Table)"Bradalin_def_quick_actions");
                    q.AddField("Name");
                    // ToList reads every name inside the using block and before finally can close
                    // a connection created here, so the caller gets a finished list rather than a
                    // query over closed resources.
                    return q.Select(r => r.tf["Name"].GetString()).ToList();
                }
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// This function gets the names of all quick actions for an object
        /// </summary>
        /// <param name="context">Session context</param>
        /// <param name="outerConnection">(Optional) Connection</param>
        /// <returns>Returns a list of quick action names</returns>
        private static IEnumerable<string> GetAllActionNamesForObject(string tableRef, ISessionContext context, IConnection outerConnection = null)
        {
            IConnection connection = outerConnection ?? new Connection(context);
            try
            {
                using (Query q = new Query())
                {
                    q.Connection = connection;
                    q.AddTable((QuerySyntax.Table)"Bradalin_def_quick_actions");
                    q.AddField("Name");
                    q.AddWhere(r => r.tf["TableRef"] == tableRef);
                    // Materialized the same way as in GetAllActionNames, but limited to the
                    // actions of tableRef.
                    return q.Select(r => r.tf["Name"].GetString()).ToList();
                }
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Looks up the table by reference. An unknown table gets a warning, clears ok and returns
        /// null. When the lookup succeeds but the canonical TableRef differs in casing, it warns,
        /// clears ok and rewrites the caller's tableRef to the canonical form, so later checks use
        /// the right name. The method only ever clears ok, so one flag can collect the results of
        /// several checks.
        /// </summary>
        private static ITableMetaData CheckTableRef(ref string tableRef, string functionName, ExpressionStatus.Status status, ref bool ok)
        {
            ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(tableRef, status.context, status.outerConnection);
            if (tableMetaData == null)
            {
                status.AddWarning(S._S("{0} is not a business object in a call to {1}.", tableRef, functionName));
                ok = false;
            }
            else if (tableRef != tableMetaData.TableRef)
            {
                status.AddWarning(S._S("{0} is case sensitive argument with incorrect casing in a call to {1}.", tableRef, functionName));
                ok = false;
                tableRef = tableMetaData.TableRef;
            }
            return tableMetaData;
        }

        /// <summary>
        /// Warns and clears ok when tableMetaData has no relationship with relTag to
        /// otherTableMetaData; the relationship returned is then null.
        /// </summary>
        private static IRelationshipMetaData CheckRelationship(ITableMetaData tableMetaData, ITableMetaData otherTableMetaData,
                                                               string relTag, string functionName, ExpressionStatus.Status status, ref bool ok)
        {
            IRelationshipMetaData rel = tableMetaData.FindRelationship(status.context, otherTableMetaData, relTag, status.outerConnection);
            if (rel == null)
            {
                status.AddWarning(S._S("There is no relationship [{1}.{2}] from {0} in a call to {3}.", tableMetaData.TableRef, otherTableMetaData.TableRef, relTag, functionName));
                ok = false;
            }
            return rel;
        }

        /// <summary>
        /// Resolves a designer name to a table reference. An unknown name is reported as an error,
        /// unlike the warnings of CheckTableRef and CheckRelationship, and the method returns null.
        /// </summary>
        private static string CheckBODesignerName(string designerName, string functionName, ExpressionStatus.Status status, ref bool ok)
        {
            string otherTableRef = MetadataUtils.FindTableRefByDesignerName(designerName, status.context);
            if (otherTableRef == null)
            {
                ok = false;
                status.AddError(S._S("The argument of a call to {1}, {0}, is not a valid object name.", designerName, functionName));
            }
            return otherTableRef;
        }

        /// <summary>
        /// Validates argument n as a subexpression in a child status whose own table is tableRef
        /// and whose other table is otherTableRef. A Null-typed argument is skipped. An argument
        /// that is already a SubExpressionNode has its tree checked against the expected type. A
        /// constant string is parsed, and when transformations are on and node is a FunctionNode,
        /// argument n is replaced by the parsed subexpression. The child's messages, failure and
        /// transformation flag are then merged into status.
        /// </summary>
        private static void CheckSubExpression(ExpressionNode node, int n, string function, TypedValue expression, string tableRef, string otherTableRef, ExpressionStatus.Status status, ref bool ok)
        {
            if (expression.Type == TypeDescriptor.Null)
                return;
            ExpressionStatus.Status s = new ExpressionStatus.Status(status, tableRef, otherTableRef)
            {
                thisTableRef = tableRef,
                otherTableDesignator = "OtherObject",
                functionEvalContext = status.functionEvalContext
            };
            if (expression.Type.IsSubExpression)
            {
                if (expression.Value is SubExpressionNode)
                {
                    ExpressionValidator.CheckExpression(((SubExpressionNode)expression.Value).Expr.Tree, null, expression.Type.ExpressionType, s);
                }
                else if (expression.IsCTE && expression.Value is string)
                {
                    string exprType = ExpressionParser2.ToExpressionType(expression.Type.ExpressionType);
                    // Parsing happens even when transformations are off, so syntax problems in the
                    // text still reach the child status and clear ok.
                    ExpressionMetaData subExpr = ExpressionParser2.ParseExpression(ExpressionFunction.WrapExpression((string)expression.Value), exprType, s);
                    if (status.doTransformations)
                    {
                        FunctionNode fn = node as FunctionNode;
                        if (fn != null)
                        {
                            // Once the text is replaced by a parsed node, GetSubExpressionArg
                            // returns it directly instead of parsing the string at every
                            // evaluation.
                            fn.Arguments[n] = new SubExpressionNode { Kind = NodeKind.ConstantExpression, Expr = subExpr };
                            status.transformationsApplied = true;
                            status.AddSimplificationMessage(node, S._S("Text containing an expression has been replaced by a subexpression in call to {0}.", function));
                        }
                    }
                }
            }
            if (!s.Ok())
                ok = false;
            status.CopyMessagesFrom(s);
            status.transformationsApplied |= s.transformationsApplied;
        }

        /// <summary>
        /// Evaluation counterpart of CheckBODesignerName that throws ExpressionException for an
        /// unknown designer name.
        /// </summary>
        private static string GetTableRefFromDesignName(string designerName, string functionName, IExpressionEvalContext ec)
        {
            string otherTableRef = MetadataUtils.FindTableRefByDesignerName(designerName, ec.SessionContext);
            if (otherTableRef == null)
            {
                throw new ExpressionException(S._E("{0} is not an object name in call to {1}.", designerName, functionName));
            }
            return otherTableRef;
        }


        /// <summary>
        /// Returns null for a missing or null argument n. A SubExpressionNode yields its stored
        /// expression; anything else is turned into text and parsed on every call.
        /// </summary>
        private static IExpressionMetaData GetSubExpressionArg(object[] args, int n, string function,
                                                              string thisTableRef, string otherTableRef, ExpressionEvalContext ec)
        {
            if (n >= args.Length || args[n] == null)
                return null;
            var r = args[n] as ISubExpressionNode;
            if (r == null)
            {
                var parsedArg = ParseSubExpression(args[n].ToString(), function, thisTableRef, otherTableRef, ec);
                return parsedArg;
            }
            return r.Expr;
        }

        /// <summary>
        /// Parses the wrapped text with the server evaluation context and with detailed validation
        /// turned off. It throws ExpressionException carrying the composed status messages when
        /// parsing fails.
        /// </summary>
        private static ExpressionMetaData ParseSubExpression(string expression, string function, string thisTableRef, string otherTableRef, ExpressionEvalContext ec)
        {
            expression = ExpressionFunction.WrapExpression(expression);
            ExpressionStatus.Status status = new ExpressionStatus.Status(ec.SessionContext, thisTableRef, otherTableRef)
            {
                functionEvalContext = ExpressionFunction.EvalContext.Server,
                                                    doDetailedValidation = false
                                                   };
            ExpressionMetaData res = ExpressionParser2.ParseExpression(expression, status);
            if (!status.Ok())
                throw new ExpressionException(S._E("{0}; Invalid expression \"{1}'\" in call to {2}.", status.ComposeMessage(), expression, function));
            return res;
        }
    }
}
