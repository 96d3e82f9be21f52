/*
 * Reads and writes business rule definitions in one table, where each row stores the whole rule as
 * JSON in Definition plus copies of a few rule fields as columns to filter on. The public methods
 * build a filter or command and hand it to Read, Write or Delete. Read and Write take an optional
 * connection and open and dispose their own only when none is given, and Write runs its callback
 * in a transaction. User-designed rules are logged through the change logger, while subscription
 * rules carry an expiration date and are removed by CleanUpExpiredRecords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Log;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.BusinessRules
{
    public static class BusinessRule
    {
        /// <summary>
        /// Default table for every query and command here; only FindBusinessRule can read from
        /// another table.
        /// </summary>
        public const string BusinessRulesTable = "Frs_def_businessrules";

        public static List<BusinessRuleDef> GetUserBusinessRules(ISessionContext sessionContext, string tableRef, IConnection connection = null)
        {
            // The rules that an administrator designs for an object type: not the ones a single record (subscription) owns.
            return Read(sessionContext, connection, q =>
            {
                q.AddWhere(r => r.tf["TableRef"] == tableRef);
                q.AddWhere(r => r.tf["ObjectId"] == null);
            });
        }

        /// <summary>
        /// Matches on Name alone, whatever the TableRef, and returns the first rule found or null
        /// when none matches.
        /// </summary>
        public static BusinessRuleDef GetBusinessRule(ISessionContext sessionContext, string businessRuleName, IConnection connection = null)
        {
            return Read(sessionContext, connection, q => q.AddWhere(r => r.tf["Name"] == businessRuleName)).FirstOrDefault();
        }

        /// <summary>
        /// A null tableName falls back to the default table, and a null or empty tableRef drops the
        /// TableRef filter, so the rule is then found by name in any object type.
        /// </summary>
        public static BusinessRuleDef FindBusinessRule(IConnection connection, ISessionContext sessionContext, string tableRef, string ruleName, string tableName)
        {
            return Read(sessionContext, connection, q =>
            {
                q.AddWhere(r => r.tf["Name"] == ruleName);
                if (!string.IsNullOrEmpty(tableRef))
                    q.AddWhere(r => r.tf["TableRef"] == tableRef);
            }, tableName ?? BusinessRulesTable).FirstOrDefault();
        }

        public static void InsertUserBusinessRule(ISessionContext sessionContext, BusinessRuleDef businessRuleDef, IConnection connection = null)
        {
            Write(sessionContext, connection, cn =>
            {
                // The duplicate check runs on the same connection inside the transaction and looks
                // at Name only, so a name already used by another object type also blocks the
                // insert.
                if (GetBusinessRule(sessionContext, businessRuleDef.Name, cn) != null)
                    throw new ActionException(S._E("Business rule {0} already exists.", businessRuleDef.Name));

                using (var insert = new Insert(BusinessRulesTable) { Connection = cn })
                {
                    insert.SetValue("RecId", ODB.NewGuid());
                    SetRuleValues(insert, businessRuleDef, sessionContext);
                    insert.Execute();
                }
                // Logging runs after the insert on the same connection, so a failure here also
                // keeps Commit from being reached.
                CommonChangeLogger.Instance.LogInsertWithChangeLog(businessRuleDef, businessRuleDef, sessionContext, cn);
            });
        }

        public static void UpdateUserBusinessRule(ISessionContext sessionContext, BusinessRuleDef businessRuleDef, IConnection connection = null)
        {
            Write(sessionContext, connection, cn =>
            {
                using (var update = new Update(BusinessRulesTable) { Connection = cn })
                {
                    SetRuleValues(update, businessRuleDef, sessionContext);
                    update.AddWhere(r => r.tf["Name"] == businessRuleDef.Name);
                    // Rows are matched by Name only; zero affected rows means no rule has this
                    // name, and the exception leaves Write before Commit and before any change log
                    // entry.
                    if (update.Execute() == 0)
                        throw new ActionException(S._E("Business rule {0} does not exist.", businessRuleDef.Name));
                }
                CommonChangeLogger.Instance.LogUpdate(typeof(BusinessRuleDef), businessRuleDef.Name, businessRuleDef.TableRef, sessionContext,
                    JsonObject.ObjectToJson(businessRuleDef), cn);
            });
        }

        public static void DeleteBusinessRule(ISessionContext sessionContext, string tableRef, string name)
        {
            // Deletes without a change log entry, always on a new connection of its own; an empty
            // tableRef deletes by name in every object type.
            Write(sessionContext, null, cn => Delete(cn, q =>
            {
                q.AddWhere(r => r.tf["Name"] == name);
                if (!string.IsNullOrEmpty(tableRef))
                    q.AddWhere(r => r.tf["TableRef"] == tableRef);
            }));
        }

        public static void DeleteBusinessRuleWithAudit(ISessionContext sessionContext, string name, string tableRef, IConnection connection = null)
        {
            Write(sessionContext, connection, cn =>
            {
                // The old definition is read before the delete so the log can record what was
                // removed; when it is missing the log gets null in its place along with the
                // deleted row count.
                var old = GetBusinessRule(sessionContext, name, cn);
                int rows = Delete(cn, q => q.AddWhere(r => r.tf["Name"] == name));
                // The given tableRef wins; only when it is null is the TableRef of the old rule
                // used.
                CommonChangeLogger.Instance.LogDeleteWithChangeLog(typeof(BusinessRuleDef), name, tableRef ?? old?.TableRef, sessionContext,
                    old == null ? null : JsonObject.ObjectToJson(old), cn, rows, old);
            });
        }

        public static TableMetaData UpdateBusinessObjectState(ISessionContext sessionContext, string tableRef)
        {
            // A rule change touches its business object, so that every cache of the object's metadata is read again.
            var table = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
            // An unknown tableRef is not an error: nothing is updated and the caller gets null.
            if (table == null)
                return null;
            // the update stamps LastModified; the read value is the one that the stored row is checked against
            return Meta.Writable.Update(table, sessionContext);
        }

        public static bool ExistsBusinessRuleBySubscriptionId(IConnection connection, string subscriptionId)
        {
            // Reads only the Name column; the result is true when at least one rule row carries
            // this subscription id.
            using (var query = new Query(null) { Connection = connection })
            {
                query.AddTable(BusinessRulesTable);
                query.AddFields("Name");
                query.AddWhere(r => r.tf["SubscriptionId"] == subscriptionId);
                return query.Select(r => (string)r.tf["Name"]).Any();
            }
        }

        public static int DeleteBusinessRuleBySubscriptionId(IConnection connection, string subscriptionId, ISessionContext sessionContext)
        {
            // Removes every rule row of the subscription, expired or not, outside any transaction,
            // and returns how many were deleted.
            return Delete(connection, q => q.AddWhere(r => r.tf["SubscriptionId"] == subscriptionId));
        }

        /// <summary>
        /// Runs on the caller's connection with no transaction of its own. ExpirationDate is UTC
        /// now plus expirationPeriod minutes: a period of 30 set at 10:00 UTC expires at 10:30 UTC.
        /// </summary>
        public static void InsertSubscriptionBusinessRule(IConnection connection, BusinessRuleDef rule, string subscriptionId, int expirationPeriod, ISessionContext sessionContext)
        {
            using (var insert = new Insert(BusinessRulesTable) { Connection = connection })
            {
                insert.SetValue("RecId", ODB.NewGuid());
                SetRuleValues(insert, rule, sessionContext);
                insert.SetValue("SubscriptionId", subscriptionId);
                insert.SetValue("ExpirationDate", DateTime.UtcNow.AddMinutes(expirationPeriod));
                insert.Execute();
            }
        }

        public static void RefreshSubscriptionBusinessRule(IConnection connection, string subscriptionId, int expirationPeriod, ISessionContext sessionContext)
        {
            // Moves the expiration of every row of the subscription to expirationPeriod minutes
            // from now, so a subscription that keeps refreshing is not removed by
            // CleanUpExpiredRecords; zero matching rows is not reported.
            using (var update = new Update(BusinessRulesTable) { Connection = connection })
            {
                update.SetValue("ExpirationDate", DateTime.UtcNow.AddMinutes(expirationPeriod));
                update.AddWhere(r => r.tf["SubscriptionId"] == subscriptionId);
                update.Execute();
            }
        }

        public static void CleanUpExpiredRecords(string applicationId)
        {
            using (var connection = new Connection(applicationId))
            {
                DateTime now = DateTime.UtcNow;
                // Rows with no ExpirationDate are kept, and InsertUserBusinessRule does not set
                // one; a row goes once its UTC expiration lies strictly before now.
                Delete(connection, q => q.AddWhere(r => r.tf["ExpirationDate"] != null && r.tf["ExpirationDate"] < (DataValue)now));
            }
        }

        private static List<BusinessRuleDef> Read(ISessionContext sessionContext, IConnection connection, Action<Query> where, string tableName = BusinessRulesTable)
        {
            // The connection is disposed in finally only when it was opened here, so a caller's
            // connection stays open for further work.
            IConnection cn = connection ?? new Connection(sessionContext);
            try
            {
                using (var query = new Query(null) { Connection = cn })
                {
                    query.AddTable(tableName);
                    query.AddFields("Name", "Definition");
                    where(query);
                    // Rules are rebuilt from the Definition JSON alone; rows whose JSON yields
                    // null are dropped rather than returned.
                    return query.Select(r => JsonObject.JsonToObject<BusinessRuleDef>((string)r.tf["Definition"])).Where(d => d != null).ToList();
                }
            }
            finally
            {
                if (connection == null)
                    cn.Dispose();
            }
        }

        private static void Write(ISessionContext sessionContext, IConnection connection, Action<IConnection> write)
        {
            IConnection cn = connection ?? new Connection(sessionContext);
            try
            {
                // Commit is called only after the callback returns normally; an exception thrown
                // by the callback skips it.
                using (var transaction = cn.StartTransaction())
                {
                    write(cn);
                    transaction.Commit();
                }
            }
            finally
            {
                if (connection == null)
                    cn.Dispose();
            }
        }

        private static int Delete(IConnection connection, Action<Delete> where)
        {
            using (var delete = new Delete(BusinessRulesTable) { Connection = connection })
            {
                where(delete);
                return delete.Execute();
            }
        }

        /// <summary>
        /// The columns repeat rule fields for filtering while Definition holds the full rule that
        /// Read rebuilds; LastModified is UTC now on every write and ModifiedBy is null without a
        /// session context.
        /// </summary>
        private static void SetRuleValues(InsertUpdate command, BusinessRuleDef rule, ISessionContext sessionContext)
        {
            command.SetValue("Name", rule.Name);
            command.SetValue("TableRef", rule.TableRef);
            command.SetValue("OtherTableRef", rule.OtherTableRef);
            command.SetValue("ActionType", rule.ActionType);
            command.SetValue("ObjectId", rule.ObjectId);
            command.SetValue("Disable", rule.Disable);
            command.SetValue("Definition", JsonObject.ObjectToJson(rule));
            command.SetValue("LastModified", DateTime.UtcNow);
            command.SetValue("ModifiedBy", sessionContext?.LoginID());
        }
    }
}
