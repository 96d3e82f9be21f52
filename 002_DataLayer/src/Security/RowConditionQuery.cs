/*
 * Turns a business object's row-level security condition into a LINQ predicate over Record, or
 * into a true/false result column, so queries can filter or flag rows the current user may read or
 * write. RowConditionToExpression dispatches on the condition kind and recurses through groups,
 * then applies the condition's Not flag. The user-associated kinds first load a set of values for
 * the current user, tenant or subtree and test the row field against that set with
 * SQLFunctions.In. Those sets come from nested UncheckedObjectQuery lookups and stay cached for
 * five minutes per application, login and role.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Runtime.CompilerServices;

using HEAT.Cache;
using HEAT.Cache.Configuration;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Security
{
    public class RowConditionQuery
    {
        /// <summary>
        /// Shared by the associated-list, subtree and tenant caches, so every cached set expires
        /// five minutes after insertion.
        /// </summary>
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration() { Expiration = TimeSpan.FromMinutes(5) };
        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Query used for the security lookups themselves: both overrides are empty, so this
        /// subclass adds no row-access where clause and no type-selector SQL text to its own
        /// statements.
        /// </summary>
        internal class UncheckedObjectQuery : ObjectQuery
        {
            public UncheckedObjectQuery(ISessionContext context)
                : base(context, false, PasswordFieldBehavior.UI, null)
            {
            }

            protected override void AddRowAccessWhere(ObjectTable ot, bool useOuterJoin, int iterations = 0, bool localValueForRowAccessExpression = true)
            {
            }

            protected override void AddTypeSelectorSQLText(ObjectTable ot, ITableMetaData tableDef)
            {
            }

            /// <summary>
            /// Resolves a field name on the given table, including joined paths, and registers it
            /// so it is selected. A linked field also brings in its link-id field, through the
            /// view-access check. The joins collected during the lookup are applied before the
            /// resolved field is returned.
            /// </summary>
            public ObjectField AddUserField(ObjectTable userTable, string fieldName)
            {
                ObjectTable withinTable;
                ObjectField withinField;
                ObjectTableMap.RequestedJoins requestedJoins = null;

                // Captured before the lookup so the access-denied message names the table the
                // caller asked for.
                string tableName = userTable.TableKey;

                ObjectTableMap.FindStatus status = FindFieldInternal(userTable, fieldName, out withinTable, out withinField, ref requestedJoins);
                if (status == ObjectTableMap.FindStatus.fieldFound || status == ObjectTableMap.FindStatus.notInResultSet)
                {
                    // Both found and not-in-result-set statuses put the field into the fields of
                    // the table that actually holds it, which may be a joined table rather than
                    // userTable.
                    withinTable.Fields[withinField.Field.FieldName] = withinField;

                    if (withinField.Field.Link != null)
                    {
                        ObjectField addedLinkField;
                        AddFieldCheckViewAccess(withinTable.TableKey, withinField.Field.Link.LinkIdFieldRef, null, out addedLinkField, ref requestedJoins);
                    }
                }
                // Only noAccess throws; any other status falls through and returns withinField as
                // FindFieldInternal set it.
                if (status == ObjectTableMap.FindStatus.noAccess)
                {
                    throw new ObjectQueryAccessDeniedException(S._E("Access denied to field {0}.{1}.", tableName, fieldName));
                }
                AddRequestedJoins(requestedJoins);
                return withinField;
            }
        }

        #region Entry points
        /// <summary>
        /// Returns null when Authorization yields no row condition, which callers can treat as no
        /// read restriction. Otherwise it returns the condition as a read predicate on table t.
        /// </summary>
        public static Expression<Func<Record, bool>> GetReadAccessWhere(ObjectTable t, ITableMetaData tableMeta, ISessionContext context, bool useOuterJoin = false, bool getBaseCondition = true
            , bool localValueForRowAccessExpression = true)
        {
            Expression<Func<Record, bool>> rowAccessExpression = null;
            IRowConditionDefinition condition = Authorization.GetBusinessObjectRowCondition(context, tableMeta, getBaseCondition);
            if (condition != null)
            {
                rowAccessExpression = RowConditionToExpression(RowConditionPermission.Read, condition, t, context, useOuterJoin, localValueForRowAccessExpression);
            }
            string recIdRef = t.Table.PrimaryKeyFieldRef;
            // With an outer join a missing joined row has a null primary key; OR-ing that test in
            // keeps such rows. For example, a left-joined table with no match still lets the outer
            // row through.
            if (rowAccessExpression != null && useOuterJoin && !String.IsNullOrEmpty(recIdRef))
            {
                Expression<Func<Record, bool>> recIdIsNull = r => r.of[t, recIdRef] == null;
                rowAccessExpression = Expression.Lambda<Func<Record, bool>>(Expression.OrElse(rowAccessExpression.Body, recIdIsNull.Body), rowAccessExpression.Parameters);
            }
            return rowAccessExpression;
        }

        /// <summary>
        /// Adds a computed column holding true or false per row for write access. The bool
        /// predicate is mapped through a conditional to constants and then converted to DataValue,
        /// because the expression field must return DataValue. The outer-join option is not passed,
        /// so it keeps its false default.
        /// </summary>
        public static ExpressionField AddWriteAccessField(IRowConditionDefinition rowConditionDef, ObjectQuery q, ObjectTable t, ISessionContext context)
        {
            Expression<Func<Record, bool>> rowAccessExpression = RowConditionToExpression(RowConditionPermission.Write, rowConditionDef, t, context);
            Expression ifExpr = Expression.Convert(Expression.Condition(rowAccessExpression.Body, Expression.Constant(true), Expression.Constant(false)), typeof(DataValue));

            return q.AddExpressionField(Expression.Lambda<Func<Record, DataValue>>(ifExpr, rowAccessExpression.Parameters), null, null);
        }

        /// <summary>
        /// Same shape as AddWriteAccessField but evaluates the condition with Read permission.
        /// </summary>
        public static ExpressionField AddReadAccessField(IRowConditionDefinition rowConditionDef, ObjectQuery q, ObjectTable t, ISessionContext context)
        {
            Expression<Func<Record, bool>> rowAccessExpression = RowConditionToExpression(RowConditionPermission.Read, rowConditionDef, t, context);
            Expression ifExpr = Expression.Convert(Expression.Condition(rowAccessExpression.Body, Expression.Constant(true), Expression.Constant(false)), typeof(DataValue));

            return q.AddExpressionField(Expression.Lambda<Func<Record, DataValue>>(ifExpr, rowAccessExpression.Parameters), null, null);
        }
        #endregion

        private static Expression<Func<Record, bool>> RowConditionToExpression(RowConditionPermission requestedPermission, IRowConditionDefinition rowCondition, ObjectTable t, ISessionContext context
            , bool useOuterJoin = false, bool localValueForRowAccessExpression = true)
        {
            // A leaf condition granted only for Read makes every row fail when Write is requested.
            // Group conditions skip this check and apply it to each child through the recursion.
            if (rowCondition.Kind != RowConditionKind.Group && rowCondition.Permission == RowConditionPermission.Read && requestedPermission == RowConditionPermission.Write)
            {
                return r => false;
            }
            Expression<Func<Record, bool>> ret;
            switch (rowCondition.Kind)
            {
                case RowConditionKind.Expression:
                    // An expression condition is re-parsed from its string on every call, and the
                    // result is stored back on the condition object before translation.
                    if ((rowCondition as IExpressionRowCondition) != null)
                    {
                        ExpressionStatus.Status status = new ExpressionStatus.Status(context, t.Table.TableRef);
                        status.functionEvalContext = ExpressionFunction.EvalContext.DataSegregation;
                        status.doDetailedValidation = false;  // don't validate functions because in some cases a function may be context sensitive (i.e.: UserIsAuthenticated())

                        string exprStr = (rowCondition as IExpressionRowCondition).ExpressionString;
                        // For the numericEmpty UI type, every EmptyString() call in the text
                        // becomes NumericEmpty() before parsing, so a blank test fits a numeric
                        // field.
                        if (rowCondition.uiType == "numericEmpty")
                        {
                            exprStr = exprStr.Replace("EmptyString()", "NumericEmpty()");
                        }
                        var parsedExpr = ExpressionParser2.ParseExpression(exprStr, status);
                        (rowCondition as ExpressionRowCondition).Expression = parsedExpr;
                    }

                    // Runs for every Expression-kind condition, including one that failed the
                    // interface check above, in which case its Expression property is used as
                    // already set.
                    ret = ExpressionRowConditionToExpression(rowCondition as IExpressionRowCondition, t, context);
                    break;
                case RowConditionKind.CurrentUser:
                    ret = CurrentUserRowConditionToExpression(rowCondition as ICurrentUserRowCondition, t, context, useOuterJoin);
                    break;
                case RowConditionKind.UserAssociatedList:
                    ret = UserAssociatedListRowConditionToExpression(rowCondition as IUserAssociatedListRowCondition, t, context, useOuterJoin, localValueForRowAccessExpression);
                    break;
                case RowConditionKind.UserAssociatedTenants:
                    ret = UserAssociatedTenantsRowConditionToExpression(rowCondition as IUserAssociatedTenantsRowCondition, t, context, useOuterJoin);
                    break;
                case RowConditionKind.UserAssociatedSubtree:
                    ret = UserAssociatedSubtreeRowConditionToExpression(rowCondition as IUserAssociatedSubtreeRowCondition, t, context, useOuterJoin);
                    break;
                case RowConditionKind.Group:
                    ret = GroupRowConditionToExpression(requestedPermission, rowCondition as IGroupRowCondition, t, context, useOuterJoin);
                    break;
                default:
                    throw new RowConditionException(S._E("Unknown row condition kind: {0}.", rowCondition.Kind));
            }

            // Handle negation if present for any type of row condition.
            if (rowCondition.Not)
            {
                // Not wraps the whole result, including any outer-join null test OR-ed in by the
                // kind handlers. For example, a negated CurrentUser condition under an outer join
                // becomes NOT(field == user OR field == null).
                ret = Expression.Lambda<Func<Record, bool>>(Expression.Not(ret.Body), ret.Parameters);
            }

            return ret;
        }

        /// <summary>
        /// Translates the parsed expression to a SQL-capable predicate, resolving field references
        /// against t's table key.
        /// </summary>
        private static Expression<Func<Record, bool>> ExpressionRowConditionToExpression(IExpressionRowCondition rowCondition, ObjectTable t, ISessionContext context)
        {
            return ExpressionToSQL.GetSQLExpression<bool>(rowCondition.Expression, new QueryFieldResolver(t.TableKey), null, context);
        }

        private static Expression<Func<Record, bool>> CurrentUserRowConditionToExpression(ICurrentUserRowCondition rowCondition, ObjectTable t, ISessionContext context, bool useOuterJoin = false)
        {
            // A row field whose reference ends in "LoginID" is compared with the session login ID.
            // Any other field, for example one ending "Email", is compared with the current user's
            // email address.
            string userId = rowCondition.RowFieldRef.EndsWith("LoginID")
                ? context.LoginID()
                : Authorization.GetCurrentUserEmailAddress(context);
            // Under an outer join this also accepts a null value in the compared field itself, not
            // in the primary key.
            if (useOuterJoin)
            {
                Expression<Func<Record, bool>> nullLoginId = r => r.of[t, rowCondition.RowFieldRef] == userId;
                Expression<Func<Record, bool>> recIdIsNull = r => r.of[t, rowCondition.RowFieldRef] == null;

                return Expression.Lambda<Func<Record, bool>>(Expression.OrElse(nullLoginId.Body, recIdIsNull.Body), nullLoginId.Parameters);
            }
            Expression<Func<Record, bool>> exp = r => r.of[t, rowCondition.RowFieldRef] == userId;
            return exp;
        }

        /// <summary>
        /// getLocalized receives localValueForRowAccessExpression from the dispatcher and selects
        /// localized or original values from the user's associated field.
        /// </summary>
        private static Expression<Func<Record, bool>> UserAssociatedListRowConditionToExpression(IUserAssociatedListRowCondition rowCondition, ObjectTable t, ISessionContext context, bool useOuterJoin = false
            , bool getLocalized = true)
        {
            HashSet<string> list = GetCurrentUserAssociatedList(rowCondition.AssociatedRelKey, rowCondition.AssociatedFieldName, context, getLocalized);

            // A user with no associated values sees no rows; this constant false wins even under
            // an outer join, which gets no null allowance here.
            if (list == null || list.Count == 0)
            {
                Expression<Func<Record, bool>> falseExp = r => false;
                return falseExp;
            }

            if (useOuterJoin)
            {
                Expression<Func<Record, bool>> objIds = r => SQLFunctions.In(r.of[t, rowCondition.RowFieldRef], list);
                Expression<Func<Record, bool>> recIdIsNull = r => r.of[t, rowCondition.RowFieldRef] == null;
                return Expression.Lambda<Func<Record, bool>>(Expression.OrElse(objIds.Body, recIdIsNull.Body), objIds.Parameters);
            }
            Expression<Func<Record, bool>> exp = r => SQLFunctions.In(r.of[t, rowCondition.RowFieldRef], list);
            return exp;
        }

        /// <summary>
        /// Cache lookup keyed by application, login, role (null becomes empty), relation key, field
        /// name, localized flag and language pack. A miss runs the database fetch, and any non-null
        /// result, including an empty set, is stored for five minutes.
        /// </summary>
        internal static HashSet<string> GetCurrentUserAssociatedList(string associatedRelKey, string associatedFieldName, ISessionContext context, bool getLocalized = false)
        {
            // A blank relation key is replaced by a fixed placeholder in the cache key only; the
            // fetch still receives the original associatedRelKey.
            string relKey = String.IsNullOrWhiteSpace(associatedRelKey) ? "associatedRelKey" : associatedRelKey;

            HeatCacheKey cacheKey = new HeatCacheKey(HeatCacheItemType.UserAssociatedList, context.ApplicationID(), context.LoginID(), context.CurrentRole() ?? "", relKey, associatedFieldName, getLocalized ? "localized" : "original")
            {
                LanguagePack = context.LanguagePack()
            };
            HashSet<string> result = HeatCacheController.Cache.GetValue<HashSet<string>>(cacheKey);

            if (result == null)
            {
                result = FetchCurrentUserAssociatedList(associatedRelKey, associatedFieldName, context, getLocalized);

                if (result != null)
                {
                    HeatCacheController.Cache.Insert<HashSet<string>>(cacheKey, result, _cacheConfig);
                }
            }

            return result;
        }

        private static HashSet<string> FetchCurrentUserAssociatedList(string associatedRelKey, string associatedFieldName, ISessionContext context, bool fetchLocalized = false)
        {
            // The result set is built inside the using block, so the query is fully enumerated
            // before the connection is disposed.
            using (Connection connection = new Connection(context))
            {
                UncheckedObjectQuery q = new UncheckedObjectQuery(context);
                q.Connection = connection;

                ObjectTable userTable = q.AddTable(Authorization.GetCurrentUserTable(context).TableRef);
                // The field name is the relation key and field name joined with no separator, and
                // the path is resolved by AddUserField.
                ObjectField of = q.AddUserField(userTable, associatedRelKey + associatedFieldName);
                string recId = Authorization.GetCurrentUserBusinessObjectID(context);
                // Restricts the user table to the single record whose primary key is the current
                // user's business object ID.
                q.AddWhere(r => r.of[userTable, userTable.Table.PrimaryKeyFieldRef] == recId);
                if (fetchLocalized)
                {
                    // Localized reads use r.of, while the other branch reads r.original_of, the
                    // unlocalized stored value.
                    return new HashSet<string>(q.Select(r => RecordValueAsString(r.of[of])));
                }
                else
                {
                    return new HashSet<string>(q.Select(r => RecordValueAsString(r.original_of[of])));
                }
            }
        }

        /// <summary>
        /// Turns a field value into a string for set membership. Null becomes null. A DateTime uses
        /// the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss) so it reads the same under any culture.
        /// Anything else uses ToString.
        /// </summary>
        private static string RecordValueAsString(ObjectDataValue dv)
        {
            object val = dv.GetValue();

            if (val is DateTime?)
            {
                DateTime? nVal = val as DateTime?;
                if (!nVal.HasValue) 
                {
                    return null;
                }

                return nVal.Value.ToString("s");
            }
            else if (val == null) 
            {
                return null;
            }
            else
            {
                return val.ToString();
            }
        }

        /// <summary>
        /// Same caching pattern as the associated list, but keyed by the key's string form. A null
        /// role and an empty relation key both become "_" in the key.
        /// </summary>
        internal static HashSet<string> GetCurrentUserAssociatedSubtree(string associatedRelKey, string parentRelKey, string associatedFieldName, ISessionContext context)
        {
            HeatCacheKey cacheKey = new HeatCacheKey(HeatCacheItemType.UserAssociatedSubtree, context.ApplicationID(), context.LoginID(), context.CurrentRole() ?? "_", String.IsNullOrEmpty(associatedRelKey) ? "_" : associatedRelKey, parentRelKey, associatedFieldName);
            string cacheKeyString = cacheKey.ToString();
            HashSet<string> result = HeatCacheController.Cache.GetValue<HashSet<string>>(cacheKeyString);

            if (result == null)
            {
                result = FetchCurrentUserAssociatedSubtree(associatedRelKey, parentRelKey, associatedFieldName, context);

                if (result != null)
                {
                    HeatCacheController.Cache.Insert<HashSet<string>>(cacheKeyString, result, _cacheConfig);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Breadth-first walk: it starts from the user's own associated values and repeatedly adds
        /// the values of rows whose parent field holds a value already found. It stops when a round
        /// yields nothing new.
        /// </summary>
        private static HashSet<string> FetchCurrentUserAssociatedSubtree(string associatedRelKey, string parentRelKey, string associatedFieldName, ISessionContext context)
        {
            if (parentRelKey == null)
            {
                throw new ArgumentNullException("parentRelKey");
            }
            // Case-insensitive, so values differing only in case count once in the collected
            // subtree.
            HashSet<string> ret = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (Connection connection = new Connection(context))
            {
                UncheckedObjectQuery q = new UncheckedObjectQuery(context);
                q.Connection = connection;

                ObjectTable userTable = q.AddTable(Authorization.GetCurrentUserTable(context).TableRef);
                ObjectField of = q.AddUserField(userTable, associatedRelKey + associatedFieldName);
                string recId = Authorization.GetCurrentUserBusinessObjectID(context);
                q.AddWhere(r => r.of[userTable, userTable.Table.PrimaryKeyFieldRef] == recId);
                // This first query reads localized values (r.of) from the user's associated field.
                HashSet<string> current = new HashSet<string>(q.Select(r => RecordValueAsString(r.of[of])));
                while (current.Count > 0)
                {
                    ret.UnionWith(current);
                    // Children are searched in the table that actually holds the associated field,
                    // taken from the resolved field rather than from the user table.
                    current = FetchNextSubtree(current, parentRelKey, associatedFieldName, of.ObjectTable.Table.TableRef, context, connection);
                    // Dropping values already collected lets cycles end. For example, user value A
                    // has children B and C, and B's child is A: the rounds are {A}, {B, C}, then
                    // {A} minus seen, which is empty, so the loop stops.
                    current.ExceptWith(ret);
                }
            }
            return new HashSet<string>(ret.Distinct());
        }

        /// <summary>
        /// Splits the parent values into IN lists of at most 50 and unions the results. For
        /// example, 120 ids run as batches of 50, 50 and 20, and exactly 50 ids run as a single
        /// batch.
        /// </summary>
        private static HashSet<string> FetchNextSubtree(IEnumerable<string> current, string parentRelKey, string associatedFieldName, string tableRef, ISessionContext context, IConnection connection)
        {
            HashSet<string> ret = new HashSet<string>();
            const Int32 BatchSize = 50;
            List<string> ids = new List<String>(BatchSize);
            foreach (string id in current)
            {
                // The flush happens before adding, so a full batch is sent only when a 51st id
                // arrives; the final partial batch is always sent after the loop.
                if (ids.Count >= BatchSize)
                {
                    ret.UnionWith(FetchNextSubtreePortion(ids, parentRelKey, associatedFieldName, tableRef, context, connection));
                    ids.Clear();
                }
                ids.Add(id);
            }
            ret.UnionWith(FetchNextSubtreePortion(ids, parentRelKey, associatedFieldName, tableRef, context, connection));
            return ret;
        }
        /// <summary>
        /// Runs on the caller's open connection and does not dispose it. It returns the
        /// associatedFieldName value of each row whose parent field is in ids.
        /// </summary>
        private static IEnumerable<string> FetchNextSubtreePortion(IEnumerable<string> ids, string parentRelKey, string associatedFieldName, string tableRef, ISessionContext context, IConnection connection)
        {
            UncheckedObjectQuery q = new UncheckedObjectQuery(context);
            q.Connection = connection;
            ObjectTable objectTable = q.AddTable(tableRef);
            ObjectField f = q.AddUserField(objectTable, associatedFieldName);
            // The parent field is named by joining the parent relation key and the associated
            // field name, mirroring how the user field is named.
            string parentField = parentRelKey + associatedFieldName;
            q.AddWhere(r => SQLFunctions.In(r.of[objectTable, parentField], ids), false);                

            return new HashSet<string>(q.Select(r => RecordValueAsString(r.of[f])));
        }

        private static Expression<Func<Record, bool>> UserAssociatedSubtreeRowConditionToExpression(IUserAssociatedSubtreeRowCondition rowCondition, ObjectTable t, ISessionContext context, bool useOuterJoin = false)
        {
            HashSet<string> subtree = GetCurrentUserAssociatedSubtree(rowCondition.AssociatedRelKey, rowCondition.ParentRelKey, rowCondition.AssociatedFieldName, context);

            // As with the associated list, an empty subtree denies all rows even under an outer
            // join.
            if (subtree == null || subtree.Count == 0)
            {
                Expression<Func<Record, bool>> falseExp = r => false;
                return falseExp;
            }

            if (useOuterJoin)
            {
                Expression<Func<Record, bool>> objIds = r => SQLFunctions.In(r.of[t, rowCondition.RowFieldRef], subtree);
                Expression<Func<Record, bool>> recIdIsNull = r => r.of[t, rowCondition.RowFieldRef] == null;
                return Expression.Lambda<Func<Record, bool>>(Expression.OrElse(objIds.Body, recIdIsNull.Body), objIds.Parameters);
            }
            Expression<Func<Record, bool>> exp = r => SQLFunctions.In(r.of[t, rowCondition.RowFieldRef], subtree);
            return exp;
        }

        /// <summary>
        /// No empty check is needed because the tenant set always contains at least the current
        /// application ID.
        /// </summary>
        private static Expression<Func<Record, bool>> UserAssociatedTenantsRowConditionToExpression(IUserAssociatedTenantsRowCondition rowCondition, ObjectTable t, ISessionContext context, bool useOuterJoin = false)
        {
            HashSet<string> tenants = GetCurrentUserAssociatedTenants(context);

            if (useOuterJoin)
            {
                Expression<Func<Record, bool>> objIds = r => SQLFunctions.In(r.of[t, rowCondition.RowFieldRef], tenants);
                Expression<Func<Record, bool>> recIdIsNull = r => r.of[t, rowCondition.RowFieldRef] == null;
                return Expression.Lambda<Func<Record, bool>>(Expression.OrElse(objIds.Body, recIdIsNull.Body), objIds.Parameters);
            }
            Expression<Func<Record, bool>> exp = r => SQLFunctions.In(r.of[t, rowCondition.RowFieldRef], tenants);

            return exp;
        }

        /// <summary>
        /// Cached per application, login and role (null becomes empty) under the key's string form,
        /// with the shared five-minute expiry.
        /// </summary>
        internal static HashSet<string> GetCurrentUserAssociatedTenants(ISessionContext context)
        {
            HeatCacheKey cacheKey = new HeatCacheKey(HeatCacheItemType.UserAssociatedTenants, context.ApplicationID(), context.LoginID(), context.CurrentRole() ?? "");

            string cacheKeyString = cacheKey.ToString();
            HashSet<string> result = HeatCacheController.Cache.GetValue<HashSet<string>>(cacheKeyString);

            if (result == null)
            {
                result = FetchCurrentUserAssociatedTenants(context);

                if (result != null)
                {
                    HeatCacheController.Cache.Insert<HashSet<string>>(cacheKeyString, result, _cacheConfig);
                }
            }

            return result;
        }

        private static HashSet<string> FetchCurrentUserAssociatedTenants(ISessionContext context)
        {
            HashSet<string> ret = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            using (Connection connection = new Connection(context))
            {
                UncheckedObjectQuery q = new UncheckedObjectQuery(context);
                q.Connection = connection;

                ObjectTable tenantsTable = q.AddTable("BRADALIN_SlaveTenants#");
                // Left-outer-joins the current user table to the tenants table through the
                // "segregation" relationship and filters on the login ID, collecting each distinct
                // TenantUrl.
                ObjectTable userTable = q.AddRelatedTable("e", Authorization.GetCurrentUserTable(context).TableRef, tenantsTable, "segregation", MetaDataDefinition.QueryJoinKind.LeftOuter, null);
                string loginId = context.LoginID();
                q.AddWhere(r => r.of[userTable, "LoginID"] == loginId);
                q.AddField(tenantsTable.TableKey, "TenantUrl");
                q.Distinct = true;
                foreach (Record r in q)
                {
                    ret.Add(r.of[tenantsTable.TableKey, "TenantUrl"].FetchString());
                }

                // The current application is always added, so a user linked to no tenants still
                // gets a one-element set and sees that application's rows.
                if (!ret.Contains(context.ApplicationID()))
                {
                    ret.Add(context.ApplicationID());
                }
            }

            return ret;
        }

        /// <summary>
        /// An empty group allows every row. Otherwise the children are folded left, so three
        /// children give ((c0 op c1) op c2): And uses AndAlso, and any other operator uses OrElse.
        /// </summary>
        private static Expression<Func<Record, bool>> GroupRowConditionToExpression(RowConditionPermission permission, IGroupRowCondition rowCondition, ObjectTable t, ISessionContext context, bool useOuterJoin = false)
        {
            if (rowCondition.Conditions.Count == 0)
            {
                Expression<Func<Record, bool>> trueExp = r => true;
                return trueExp;
            }
            // Children receive the requested permission and outer-join flag, so a read-only child
            // turns false inside a write check. localValueForRowAccessExpression is not forwarded
            // and keeps its default of true.
            Expression<Func<Record, bool>> groupExpr = RowConditionToExpression(permission, rowCondition.Conditions[0], t, context, useOuterJoin);
            int count = rowCondition.Conditions.Count;
            for (int i = 1; i < count; i++)
            {
                Expression<Func<Record, bool>> currentExpr = RowConditionToExpression(permission, rowCondition.Conditions[i], t, context, useOuterJoin);

                groupExpr = Expression.Lambda<Func<Record, bool>>(rowCondition.Operator == RowConditionOperator.And ?
                    Expression.AndAlso(groupExpr.Body, currentExpr.Body) :
                    Expression.OrElse(groupExpr.Body, currentExpr.Body), groupExpr.Parameters);
            }
            return groupExpr;
        }
    }
}
