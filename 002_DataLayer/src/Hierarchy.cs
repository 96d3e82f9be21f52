/*
 * Loads one record and its chain of ancestors from a self-referencing table with a recursive
 * common table expression, then links the rows into HierarchyItem nodes keyed by id. A parent row
 * usually arrives after its child, so the rows are linked in two passes.
 */
namespace DataLayer
{
    using System;
    using System.Collections.Generic;

    using DataLayer;

    using Mindbox.Data.Linq;
    using Mindbox.Data.Linq.SqlServer;

    using SaaS.Shared;
    using SaaS.Shared.Dynamics;

    public class Hierarchy
    {
        private const string GET_TREE_BRANCH_CTE_QUERY = "WITH cte(RecId, ParentRecId) AS (SELECT {0}, {1} FROM {2} WHERE {0} = @initialValue UNION ALL SELECT pr.{0}, pr.{1} FROM {2} pr INNER JOIN cte ON pr.{0} = cte.[ParentRecId] WHERE cte.[RecId] != cte.[ParentRecId]) SELECT RecId, ParentRecId FROM cte";

        /// <summary>
        /// Returns an empty dictionary when the table metadata is not found. value is the primary
        /// key of the starting record, and parentFieldRef is the column that holds the parent's
        /// key.
        /// </summary>
        public static Dictionary<string, HierarchyItem> BuildTreeBranch(string value, string tableRef, string parentFieldRef, ISessionContext context)
        {
            if (value == null) throw new ArgumentNullException("value");
            var tableMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
            if (tableMeta == null) return new Dictionary<string, HierarchyItem>();

            using (var u1 = new Query())
            {
                u1.AddTable(new QuerySyntax.Table(tableMeta.TableName, "t"));
                u1.AddField("t.["+tableMeta.PrimaryKeyFieldRef+"]");
                u1.AddField("t.[" + parentFieldRef + "]");
                // Recursive member: each step fetches the row whose key equals the ParentRecId of
                // a row already in cte.
                u1.AddJoin("t", new QuerySyntax.Table("cte"), MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["t.[" + tableMeta.PrimaryKeyFieldRef + "]"] == r.tf["cte.ParentRecId"]);
                // Rows that point at themselves end the recursion instead of rejoining forever.
                u1.AddWhere(r => r.tf["cte.RecId"] != r.tf["cte.ParentRecId"]);
                using (var l1 = new Query())
                {
                    l1.AddTable(new QuerySyntax.Table(tableMeta.TableName, "t"));
                    l1.AddField("t.[" + tableMeta.PrimaryKeyFieldRef + "]");
                    l1.AddField("t.[" + parentFieldRef + "]");
                    // Anchor member: only the starting record.
                    l1.AddWhere(r => r.tf["t.[" + tableMeta.PrimaryKeyFieldRef + "]"] == value);
                    l1.IsUnionAllMode = true;
                    l1.AddUnionWith(u1);
                    using (var q1 = new Query())
                    {
                        // The cte columns map in order to the key and parent fields selected by l1
                        // and u1.
                        q1.AddCommonTableExpression("cte", new[] { "RecId", "ParentRecId" }, l1);
                        q1.AddTable("cte");
                        q1.AddFields("RecId", "ParentRecId");
                        var treeBranch = new Dictionary<string, HierarchyItem>();
                        var orphanTreeItems = new List<HierarchyItem>();
                        using (q1.Connection = new Connection(context))
                        {
                            foreach (var r in q1)
                            {
                                HierarchyItem item = new HierarchyItem
                                {
                                    Id = r.tf["RecId"].FetchString(),
                                    ParentId = (r.tf["ParentRecId"].GetValue() as string) ?? string.Empty
                                };
                                // Dictionary.Add throws if the same RecId comes back twice.
                                treeBranch.Add(item.Id, item);
                                if (string.IsNullOrEmpty(item.ParentId)) continue;
                                // Example: starting at C with C→B→A, the rows come as C, B, A; C
                                // and B find no parent yet and wait as orphans, and A has none.
                                if (!treeBranch.ContainsKey(item.ParentId))
                                {
                                    orphanTreeItems.Add(item);
                                }
                                else
                                {
                                    treeBranch[item.ParentId].AddChildNode(item);
                                }
                            }
                        }

                        // Second pass, run once every row is in the dictionary: C goes under B and
                        // B under A, leaving A as the only Top node.
                        foreach (var orphanTreeItem in orphanTreeItems)
                        {
                            // A parent id that names no returned row leaves the item unattached.
                            if (!treeBranch.ContainsKey(orphanTreeItem.ParentId)) continue;
                            treeBranch[orphanTreeItem.ParentId].AddChildNode(orphanTreeItem);
                        }
                        return treeBranch;
                    }
                }
            }

        }
    }
}
