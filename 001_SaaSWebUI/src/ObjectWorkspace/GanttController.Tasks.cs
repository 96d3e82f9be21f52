/*
 * Reads one record's Gantt chart data in two ways: the milestones and tasks under it, and the
 * dependency links between them. Both paths look up the chart definition and open a connection and
 * an ObjectQuery. They join the record's table to its milestone table and, for tasks, the
 * milestone table to its task table, then keep only rows under the given record id. GetObjectTasks
 * builds items row by row from that join. GetDependencies adds one more join through a link tag
 * and turns each pair of ids into a deduplicated From/To edge.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ObjectWorkspace
{
    public partial class GanttController
    {
        /// <summary>
        /// Returns an empty list when the chart name resolves to no chart or no object id is given.
        /// Otherwise it returns milestones and tasks in one flat list, with tasks pointing to their
        /// milestone through ParentId.
        /// </summary>
        public static List<GanttTask> GetObjectTasks(string ganttChartName, string objectId, ISessionContext sessionContext)
        {
            var result = new List<GanttTask>();
            IGanttChartMetaData ganttChart = GetGanttChart(ganttChartName, sessionContext);
            if (ganttChart == null || string.IsNullOrEmpty(objectId))
            {
                return result;
            }

            // One list serves every row, and it is passed by ref to CreateMilestoneRecord each
            // time.
            var processed = new List<string>();
            using (var connection = new Connection(sessionContext))
            using (var query = new ObjectQuery(sessionContext) { Connection = connection })
            {
                ObjectTable parentTable = query.AddTable(ganttChart.TableRef);
                // An inner join, so only records that have milestones yield rows.
                ObjectTable milestoneTable = query.AddRelatedTable(null, ganttChart.MilestoneTableRef, parentTable, ganttChart.MilestoneRelationship?.RelationshipTagFromRelationshipKey(), QueryJoinKind.Inner);
                // A left outer join, so a milestone with no tasks still gives one row whose task
                // columns are empty.
                ObjectTable taskTable = query.AddRelatedTable(null, ganttChart.TaskTableRef, milestoneTable, ganttChart.TaskRelationship?.RelationshipTagFromRelationshipKey(), QueryJoinKind.LeftOuter);

                // Each table's field list drops empty field refs and repeats. A field that is both
                // a date field and used by an expression is therefore added once.
                query.AddFields(milestoneTable.TableKey, new[]
                {
                    milestoneTable.Table.PrimaryKeyFieldRef,
                    ganttChart.MilestoneStartDateFieldRef,
                    ganttChart.MilestoneEndDateFieldRef,
                    ganttChart.MilestonePercentCompleteFieldRef
                }.Concat(ganttChart.MilestoneExpressions.SelectMany(e => e.FieldRefs)).Where(f => !string.IsNullOrEmpty(f)).Distinct());
                query.AddFields(taskTable.TableKey, new[]
                {
                    taskTable.Table.PrimaryKeyFieldRef,
                    ganttChart.TaskStartDateFieldRef,
                    ganttChart.TaskEndDateFieldRef,
                    ganttChart.TaskPercentCompleteFieldRef
                }.Concat(ganttChart.TaskExpressions.SelectMany(e => e.FieldRefs)).Where(f => !string.IsNullOrEmpty(f)).Distinct());
                query.AddWhere(r => r.of[parentTable, parentTable.Table.PrimaryKeyFieldRef] == objectId);

                // Each row carries one milestone and at most one task. A milestone with three
                // tasks therefore comes back in three rows.
                foreach (Record r in query)
                {
                    var milestone = CreateMilestoneRecord(r, milestoneTable, ganttChart, sessionContext, ref processed);
                    if (milestone != null)
                    {
                        result.Add(milestone);
                    }

                    var task = CreateTaskRecord(r, taskTable, ganttChart, sessionContext);
                    if (task != null)
                    {
                        // The task's parent is the milestone from the same joined row. The id is
                        // also copied to MilestoneRecId.
                        task.ParentId = r.of[milestoneTable, milestoneTable.Table.PrimaryKeyFieldRef].GetValue().ToString();
                        task.MilestoneRecId = task.ParentId;
                        result.Add(task);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Task-to-task links: the join goes down to the task table before following the task link
        /// tags.
        /// </summary>
        private static List<GanttDependency> GetTaskDependency(IGanttChartMetaData ganttChart, string objectId, ISessionContext sessionContext)
        {
            return GetDependencies(ganttChart, objectId, sessionContext, true, ganttChart.TaskTableRef, ganttChart.TaskPredecessorTag, ganttChart.TaskSuccessorTag);
        }

        /// <summary>
        /// Milestone-to-milestone links: the join stops at the milestone table.
        /// </summary>
        private static List<GanttDependency> GetMilestoneDependency(IGanttChartMetaData ganttChart, string objectId, ISessionContext sessionContext)
        {
            return GetDependencies(ganttChart, objectId, sessionContext, false, ganttChart.MilestoneTableRef, ganttChart.MilestonePredecessorTag, ganttChart.MilestoneSuccessorTag);
        }

        /// <summary>
        /// Builds edges from item to linked item through one relationship tag. When both tags are
        /// set, the successor tag wins. A blank tag or object id gives an empty list without
        /// querying.
        /// </summary>
        private static List<GanttDependency> GetDependencies(IGanttChartMetaData ganttChart, string objectId, ISessionContext sessionContext,
            bool forTasks, string itemTableRef, string predecessorTag, string successorTag)
        {
            var result = new List<GanttDependency>();
            bool useSuccessor = !string.IsNullOrEmpty(successorTag);
            string linkTag = useSuccessor ? successorTag : predecessorTag;
            if (string.IsNullOrEmpty(linkTag) || string.IsNullOrEmpty(objectId))
            {
                return result;
            }

            using (var connection = new Connection(sessionContext))
            using (var query = new ObjectQuery(sessionContext) { Connection = connection })
            {
                ObjectTable parentTable = query.AddTable(ganttChart.TableRef);
                ObjectTable itemTable = query.AddRelatedTable(null, ganttChart.MilestoneTableRef, parentTable, ganttChart.MilestoneRelationship?.RelationshipTagFromRelationshipKey(), QueryJoinKind.Inner);
                if (forTasks)
                {
                    // For tasks, itemTable is replaced by the task table, so the link join below
                    // starts from tasks instead of milestones.
                    itemTable = query.AddRelatedTable(null, ganttChart.TaskTableRef, itemTable, ganttChart.TaskRelationship?.RelationshipTagFromRelationshipKey(), QueryJoinKind.Inner);
                }
                ObjectTable linkedTable = query.AddRelatedTable(null, itemTableRef, itemTable, linkTag, QueryJoinKind.Inner);

                ObjectField itemId = query.AddField(itemTable.TableKey, itemTable.Table.PrimaryKeyFieldRef);
                ObjectField linkedId = query.AddField(linkedTable.TableKey, linkedTable.Table.PrimaryKeyFieldRef);
                query.AddWhere(r => r.of[parentTable, parentTable.Table.PrimaryKeyFieldRef] == objectId);

                var seen = new HashSet<string>();
                foreach (Record r in query)
                {
                    if (r.of[itemId].IsNull() || r.of[linkedId].IsNull())
                    {
                        continue;
                    }

                    string item = r.of[itemId].GetValue().ToString();
                    string linked = r.of[linkedId].GetValue().ToString();
                    // Edges always point from earlier to later. With the successor tag, item A
                    // linked to B gives A to B. With the predecessor tag, the same row gives B to
                    // A.
                    var dependency = useSuccessor
                        ? new GanttDependency { From = item, To = linked }
                        : new GanttDependency { From = linked, To = item };
                    // The key "From|To" drops the same edge met again in another joined row.
                    if (seen.Add(dependency.From + "|" + dependency.To))
                    {
                        result.Add(dependency);
                    }
                }
            }

            return result;
        }
    }
}
