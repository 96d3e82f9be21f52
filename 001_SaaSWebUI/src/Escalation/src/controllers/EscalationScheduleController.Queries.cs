/*
 * Reads escalation schedules. Every lookup goes through QuerySchedules, which opens a connection
 * per call, applies a filter built by the caller to the schedule table and returns entities sorted
 * by Name. The single-schedule and by-parent lookups fill HasChildren with a second query for each
 * schedule. GetUsedFields walks up the parent chain through GetScheduleById.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using SaaS.WebUI.Escalation.src.entities;

namespace SaaS.WebUI.Escalation.src.controllers
{
    public partial class EscalationScheduleController
    {
        /// <summary>
        /// Never returns null: a blank id or a missing record yields an empty entity, and
        /// GetUsedFields relies on its empty RecId to stop walking.
        /// </summary>
        public EscalationScheduleEntity GetScheduleById(string scheduleId)
        {
            if (string.IsNullOrEmpty(scheduleId))
            {
                return new EscalationScheduleEntity();
            }

            var schedule = QuerySchedules(table => r => r.of[table, "RecId"] == scheduleId).FirstOrDefault();
            if (schedule == null)
            {
                return new EscalationScheduleEntity();
            }

            // Children are the schedules whose parent-link field equals this RecId; the whole
            // child list is loaded only to test whether it is empty.
            schedule.HasChildren = QuerySchedules(table => r => r.of[table, "ParentEscScheduleLin_RecID"] == schedule.RecId).Count > 0;
            return schedule;
        }

        public List<EscalationScheduleEntity> GetSchedulesByParentId(string parentId)
        {
            return GetSchedulesByParentId(parentId, 0);
        }

        /// <summary>
        /// The same rank is set on every returned schedule, and the one-argument overload passes 0;
        /// each schedule costs one extra query for HasChildren.
        /// </summary>
        public List<EscalationScheduleEntity> GetSchedulesByParentId(string parentId, int rank)
        {
            var schedules = QuerySchedules(table => r => r.of[table, "ParentEscScheduleLin_RecID"] == parentId);
            foreach (var schedule in schedules)
            {
                schedule.Rank = rank;
                schedule.HasChildren = QuerySchedules(table => r => r.of[table, "ParentEscScheduleLin_RecID"] == schedule.RecId).Count > 0;
            }
            return schedules;
        }

        /// <summary>
        /// Collects distinct FieldName values from the schedule and its ancestors, nearest first.
        /// The visited set ends the walk if parent links loop; for A→B→A, A and B are each visited
        /// once and the walk stops when A repeats.
        /// </summary>
        public List<string> GetUsedFields(string scheduleId)
        {
            var fields = new List<string>();
            var schedule = GetScheduleById(scheduleId);
            var visited = new HashSet<string>();
            while (!string.IsNullOrEmpty(schedule.RecId) && visited.Add(schedule.RecId))
            {
                if (!string.IsNullOrEmpty(schedule.FieldName) && !fields.Contains(schedule.FieldName))
                {
                    fields.Add(schedule.FieldName);
                }

                schedule = GetScheduleById(schedule.ParentId);
            }
            return fields;
        }

        /// <summary>
        /// Only queues one delete per schedule whose parent link is the setting, on the caller's
        /// transaction; running and committing the deletes is left to the caller.
        /// </summary>
        public void DeleteScheduleBySettingId(string settingId, ObjectTransaction tran, SaveResponseErrors errors)
        {
            foreach (var schedule in QuerySchedules(table => r => r.of[table, "ParentLink_RecID"] == settingId))
            {
                tran.AddDelete(ScheduleTableRef, schedule.RecId);
            }
        }

        /// <summary>
        /// The where delegate is called with this query's table so the caller's lambda can name its
        /// columns. Rows are read inside the using block because the connection is disposed after
        /// it.
        /// </summary>
        private List<EscalationScheduleEntity> QuerySchedules(System.Func<ObjectTable, System.Linq.Expressions.Expression<System.Func<Record, bool>>> where)
        {
            var schedules = new List<EscalationScheduleEntity>();
            using (Connection conn = new Connection(context))
            {
                ObjectQuery query = new ObjectQuery(this.context, false);
                ObjectTable table = query.AddTable(ScheduleTableRef);
                query.Connection = conn;
                query.AddFields(ScheduleTableRef, GetScheduleFields());
                query.AddWhere(where(table), false);
                query.AddOrderBy(r => r.of[table, "Name"], OrderByDirection.Ascending, true);
                foreach (Record r in query)
                {
                    schedules.Add(ReadScheduleRecord(table, r));
                }
            }
            return schedules;
        }
    }
}
