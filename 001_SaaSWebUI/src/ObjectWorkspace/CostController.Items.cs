/*
 * Maintains a record's cost items, the percentages by which one record's costs roll up into
 * another, and the history lines that record those costs. Cost items are read as string arrays in
 * the order RecId, Name, Cost, Recurrence, StartDate, EndDate, and a Cost starting with $ is an
 * expression evaluated against the owning record. GetRollUpGridRows builds the grid from the
 * record's own costs plus GetRollUpItems. CreateCostLineItems recomputes history by walking up the
 * roll-up links through GetDistributionData and RollUpCostLines. Most methods open and dispose
 * their own connection; GetRollUpChildren can borrow the caller's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataLayer;
using DataLayer.AbsoluteReferences;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ObjectWorkspace
{
    public partial class CostController
    {
        /// <summary>
        /// Resolves a table reference to its physical table name through read-only metadata, for
        /// the plain Insert, Update and Delete statements below.
        /// </summary>
        private static string TableName(string tableRef, ISessionContext context)
        {
            return Meta.Readonly.Get<ITableMetaData>(tableRef, context).TableName;
        }

        /// <summary>
        /// Null becomes an empty string, and other values are formatted with the invariant culture,
        /// so decimals use a dot whatever the server culture.
        /// </summary>
        private static string Text(ObjectDataValue value)
        {
            return value.IsNull() ? string.Empty : Convert.ToString(value.GetValue(), CultureInfo.InvariantCulture);
        }

        public static List<string[]> GetCostItems(string mainObjectId, ISessionContext context)
        {
            var items = new List<string[]>();
            var query = new ObjectQuery(context);
            ObjectTable table = query.AddTable(CostTableRef);
            // These six fields fix the array positions that GetRollUpGridRows and
            // CreateCostLineItems index into.
            query.AddFields(table.TableKey, "RecId", "Name", "Cost", "Recurrence", "StartDate", "EndDate");
            query.AddWhere(r => r.of[table, "ParentLink_RecID"] == (DataValue)mainObjectId);
            // The assignment expression hands the new connection to the using block, which
            // disposes it after the rows are read.
            using (query.Connection = new Connection(context))
            {
                foreach (Record r in query)
                {
                    items.Add(new[]
                    {
                        Text(r.of[table, "RecId"]), Text(r.of[table, "Name"]), Text(r.of[table, "Cost"]),
                        Text(r.of[table, "Recurrence"]), Text(r.of[table, "StartDate"]), Text(r.of[table, "EndDate"])
                    });
                }
            }
            return items;
        }

        public static void UpdateCostItem(string recId, string fieldName, object fieldValue, ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            using (var update = new Update(TableName(CostTableRef, context)) { Connection = connection })
            {
                // fieldName is used directly as the column name, and every update also stamps
                // LastModBy and LastModDateTime.
                update.SetValue(fieldName, fieldValue);
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)recId);
                update.Execute();
            }
        }

        /// <summary>
        /// Returns the new RecId. The parent's category is stored alongside its id.
        /// </summary>
        public static string AddCostItem(string mainObjectId, string mainObjectRef, ISessionContext context)
        {
            string recId = ODB.NewGuid(context.ApplicationID());
            using (IConnection connection = new Connection(context))
            using (var insert = new Insert(TableName(CostTableRef, context)) { Connection = connection })
            {
                insert.SetValue("RecId", recId);
                insert.SetValue("ParentLink_RecID", mainObjectId);
                insert.SetValue("ParentLink_Category", mainObjectRef);
                // A new item starts with Cost 0 stored as text, and with no name, recurrence or
                // dates.
                insert.SetValue("Cost", "0");
                insert.SetValue("CreatedBy", context.LoginID());
                insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                insert.SetValue("LastModBy", context.LoginID());
                insert.SetValue("LastModDateTime", DateTime.UtcNow);
                insert.Execute();
            }
            return recId;
        }

        public static void DeleteCostItem(string recId, ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            using (var delete = new Delete(TableName(CostTableRef, context)) { Connection = connection })
            {
                // Removes only the cost item row; no cost lines are touched here.
                delete.AddWhere(r => r.tf["RecId"] == (DataValue)recId);
                delete.Execute();
            }
        }

        public static string EvalExpression(string expression, string mainObjectId, string mainObjectRef, ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            {
                var resolver = new DatabaseFieldResolver(new ObjectReference(mainObjectRef, mainObjectId), connection, context);
                // The resolver is bound to the main record, so field references in the expression
                // read that record; a null result becomes an empty string.
                return ExpressionFunction.EvalFunctionExpression(expression, context, resolver) ?? string.Empty;
            }
        }

        public static List<string[]> GetRollUpChildren(string mainObjectId, string mainObjectRef, string childRelation, string parentRelation, IConnection outerConnection, ISessionContext context)
        {
            var children = new List<string[]>();
            var query = new ObjectQuery(context);
            ObjectTable main = query.AddTable(mainObjectRef);
            ObjectTable child = query.AddRelatedTable("child", mainObjectRef, main, childRelation, QueryJoinKind.Inner);
            // Each row is [child RecId, Name, roll-up percent], with the percent read over the
            // same connection while the outer query is still being read.
            query.AddFields(child.TableKey, "RecId", "Name");
            query.AddWhere(r => r.of[main, "RecId"] == (DataValue)mainObjectId);

            // A connection passed in stays open for the caller; only one created here is disposed
            // in finally.
            IConnection connection = outerConnection ?? new Connection(context);
            try
            {
                query.Connection = connection;
                foreach (Record r in query)
                {
                    string childId = Text(r.of[child, "RecId"]);
                    children.Add(new[] { childId, Text(r.of[child, "Name"]), GetRollUpPercent(mainObjectId, childId, connection, context) });
                }
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Dispose();
                }
            }
            return children;
        }

        private static string GetRollUpPercent(string parentObjectId, string objectId, IConnection connection, ISessionContext context)
        {
            var query = new ObjectQuery(context);
            ObjectTable rollup = query.AddTable(RollupTableRef);
            query.AddField(rollup.TableKey, "Percentage");
            query.AddWhere(r => r.of[rollup, "ParentLink_RecID"] == (DataValue)parentObjectId && r.of[rollup, "ChildLink_RecID"] == (DataValue)objectId);
            query.Connection = connection;
            // Only the first matching row is read. With none, the default is 100 percent, and a
            // null Percentage comes back as an empty string.
            foreach (Record r in query)
            {
                return Text(r.of[rollup, "Percentage"]);
            }
            return "100";
        }

        public static List<string[]> GetRollUpGridRows(string mainObjectId, string mainObjectRef, string parentRelation, string childRelation, ISessionContext context)
        {
            decimal ownCost = 0;
            foreach (string[] item in GetCostItems(mainObjectId, context))
            {
                decimal cost;
                // Expression costs are evaluated first. A value that still does not parse as an
                // invariant number is left out of the sum; parsed values go through FixCost with
                // the item's recurrence and dates.
                string value = item[2].StartsWith("$") ? EvalExpression(item[2], mainObjectId, mainObjectRef, context) : item[2];
                if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out cost))
                {
                    ownCost += FixCost(cost, item[3], item[4], item[5]);
                }
            }

            // The record's own row comes first, with empty second and third positions, its own
            // cost in positions 3 and 4, then 0, 100 and true; CalculateRollUpCosts works over it
            // together with the rows from GetRollUpItems.
            var rows = new List<string[]>
            {
                new[] { mainObjectId, string.Empty, string.Empty, ownCost.ToString(), ownCost.ToString(), "0", "100", "true" }
            };
            rows.AddRange(GetRollUpItems(mainObjectId, mainObjectRef, parentRelation, childRelation, new Stack<string>(), context));
            return CalculateRollUpCosts(rows);
        }

        public static void UpdateRollUpPercent(string objectRef, string objectId, string parentObjectId, string value, ISessionContext context)
        {
            string tableName = TableName(RollupTableRef, context);
            using (IConnection connection = new Connection(context))
            {
                int updated;
                // The percentage is updated in place when the parent and child already have a link
                // row. When nothing was updated, a new link row is inserted, so the first edit of
                // a defaulted 100 percent creates it.
                using (var update = new Update(tableName) { Connection = connection })
                {
                    update.SetValue("Percentage", value);
                    update.AddWhere(r => r.tf["ParentLink_RecID"] == (DataValue)parentObjectId && r.tf["ChildLink_RecID"] == (DataValue)objectId);
                    updated = update.Execute();
                }
                if (updated == 0)
                {
                    using (var insert = new Insert(tableName) { Connection = connection })
                    {
                        insert.SetValue("RecId", ODB.NewGuid(context.ApplicationID()));
                        insert.SetValue("ParentLink_RecID", parentObjectId);
                        insert.SetValue("ChildLink_RecID", objectId);
                        insert.SetValue("ChildLink_Category", objectRef);
                        insert.SetValue("Percentage", value);
                        insert.Execute();
                    }
                }
            }
        }

        public static void CreateCostLineItems(string objectRef, string objectId, string relationship, ISessionContext context)
        {
            // Without an id, each distinct record of objectRef that owns cost items is processed
            // in turn, and nothing else happens here.
            if (objectId == null)
            {
                // CostService.RunCostHistory names no record: the history of every record of objectRef that has cost items
                var query = new ObjectQuery(context);
                ObjectTable table = query.AddTable(CostTableRef);
                query.AddField(table.TableKey, "ParentLink_RecID");
                query.AddWhere(r => r.of[table, "ParentLink_Category"] == (DataValue)objectRef);
                List<string> ids;
                using (query.Connection = new Connection(context))
                {
                    // Distinct keeps each parent once even when it owns several cost items.
                    ids = query.Select(r => Text(r.of[table, "ParentLink_RecID"])).Distinct().ToList();
                }
                ids.ForEach(id => CreateCostLineItems(objectRef, id, relationship, context));
                return;
            }
            string tableName = TableName(CostLineTableRef, context);
            // Direct lines carry the parsed cost, or 0 when the cost does not parse; rolled-up
            // lines are appended to the same list later.
            List<CostLine> lines = GetCostItems(objectId, context)
                .Select(item => new CostLine
                {
                    name = item[1],
                    cost = ParseCost(item[2].StartsWith("$") ? EvalExpression(item[2], objectId, objectRef, context) : item[2], item),
                    sourceRecId = objectId,
                    sourceCategory = objectRef,
                    type = "Direct",
                    costItemRecId = item[0]
                })
                .ToList();

            var stackTrace = new Stack<string>();
            stackTrace.Push(objectId);
            // Direct lines are passed as a copy because RollUpCostLines loops over them while
            // appending to lines, which would otherwise change the list during enumeration. The
            // stack starts with this record, so a loop back to it stops.
            RollUpCostLines(objectRef, objectId, relationship, lines.ToList(), decimal.One, stackTrace, lines, context);

            using (IConnection connection = new Connection(context))
            {
                // Old lines are removed before the new ones are written, all over one connection,
                // and each insert gets a fresh RecId.
                using (var delete = new Delete(tableName) { Connection = connection })
                {
                    // the record's own lines and those its cost items rolled up into the records above it, not those its children rolled up into it
                    var items = new Query { Connection = connection };
                    items.AddTable(TableName(CostTableRef, context));
                    items.AddFields("RecId");
                    items.AddWhere(r => r.tf["ParentLink_RecID"] == (DataValue)objectId);
                    delete.AddWhere(r => (r.tf["SourceRecId"] == (DataValue)objectId && r.tf["Type"] == (DataValue)"Direct")
                        || (r.tf["Type"] == (DataValue)"RolledUp" && SQLFunctions.In(r.tf["CostItemRecId"], items)));
                    delete.Execute();
                }
                foreach (CostLine line in lines)
                {
                    using (var insert = new Insert(tableName) { Connection = connection })
                    {
                        insert.SetValue("RecId", ODB.NewGuid(context.ApplicationID()));
                        insert.SetValue("Name", line.name);
                        insert.SetValue("Cost", line.cost);
                        insert.SetValue("RolledUpExpense", line.rolledUpExpense);
                        insert.SetValue("SourceRecId", line.sourceRecId);
                        insert.SetValue("SourceCategory", line.sourceCategory);
                        insert.SetValue("Type", line.type);
                        insert.SetValue("CostItemRecId", line.costItemRecId);
                        insert.SetValue("CreatedBy", context.LoginID());
                        insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                        insert.Execute();
                    }
                }
            }
        }

        // the record's direct lines into every record they reach over the roll-up links, the percents multiplied as CalculateRollUpCosts does
        private static void RollUpCostLines(string objectRef, string objectId, string relationship, List<CostLine> direct, decimal runningAllocation, Stack<string> stackTrace, List<CostLine> lines, ISessionContext context)
        {
            // Each parent gets one RolledUp line per direct line, with Cost 0 and the allocated
            // share in RolledUpExpense, before the walk continues from that parent.
            foreach (string[] parent in GetDistributionData(objectRef, objectId, relationship, context))
            {
                // The stack is pushed but never popped, so a record already on it, whether reached
                // through a cycle or another branch, is not rolled into again.
                if (stackTrace.Contains(parent[0]))
                {
                    continue;
                }
                decimal percent;
                // A percent that does not parse, including the empty string of a null Percentage,
                // counts as 100.
                if (!decimal.TryParse(parent[2], NumberStyles.Number, CultureInfo.InvariantCulture, out percent))
                {
                    percent = 100;
                }
                // Example: a direct cost of 200 under a parent at 50 percent gives allocation 0.5
                // and 100 rolled up. A grandparent at 40 percent above that gives 0.2 and 40.
                decimal allocation = runningAllocation * percent / 100;
                foreach (CostLine line in direct)
                {
                    // Every level keeps objectRef as SourceCategory, since parents are found under
                    // the same table reference.
                    lines.Add(new CostLine
                    {
                        name = line.name,
                        cost = 0,
                        rolledUpExpense = line.cost * allocation,
                        sourceRecId = parent[0],
                        sourceCategory = objectRef,
                        type = "RolledUp",
                        costItemRecId = line.costItemRecId
                    });
                }
                stackTrace.Push(parent[0]);
                RollUpCostLines(objectRef, parent[0], relationship, direct, allocation, stackTrace, lines, context);
            }
        }

        private static decimal ParseCost(string value, string[] item)
        {
            decimal cost;
            // A cost that does not parse is 0 and skips FixCost.
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out cost) ? FixCost(cost, item[3], item[4], item[5]) : 0;
        }

        public static List<string[]> GetDistributionData(string objectRef, string objectId, string relationship, ISessionContext context)
        {
            var result = new List<string[]>();
            var query = new ObjectQuery(context);
            // the records whose children (by the relationship the callers name, CINamedRelChild) hold this one
            ObjectTable parent = query.AddTable(objectRef);
            ObjectTable main = query.AddRelatedTable("child", objectRef, parent, relationship, QueryJoinKind.Inner);
            // Each row is [parent RecId, Name, percent from that parent to this record], with the
            // percent read over the same connection.
            query.AddFields(parent.TableKey, "RecId", "Name");
            query.AddWhere(r => r.of[main, "RecId"] == (DataValue)objectId);
            using (IConnection connection = new Connection(context))
            {
                query.Connection = connection;
                foreach (Record r in query)
                {
                    string parentId = Text(r.of[parent, "RecId"]);
                    result.Add(new[] { parentId, Text(r.of[parent, "Name"]), GetRollUpPercent(parentId, objectId, connection, context) });
                }
            }
            return result;
        }

        public static List<string[]> GetCostHistoryItems(string objectRef, string objectId, ISessionContext context)
        {
            var result = new List<string[]>();
            var query = new ObjectQuery(context);
            ObjectTable lines = query.AddTable(CostLineTableRef);
            query.AddFields(lines.TableKey, "RecId", "Name", "Cost", "RolledUpExpense", "Type", "CreatedDateTime");
            // Both the record's Direct lines and the RolledUp lines whose SourceRecId is this
            // record come back, in no stated order.
            query.AddWhere(r => r.of[lines, "SourceRecId"] == (DataValue)objectId && r.of[lines, "SourceCategory"] == (DataValue)objectRef);
            using (query.Connection = new Connection(context))
            {
                foreach (Record r in query)
                {
                    result.Add(new[]
                    {
                        Text(r.of[lines, "RecId"]), Text(r.of[lines, "Name"]), Text(r.of[lines, "Cost"]),
                        Text(r.of[lines, "RolledUpExpense"]), Text(r.of[lines, "Type"]), Text(r.of[lines, "CreatedDateTime"])
                    });
                }
            }
            return result;
        }
    }
}
