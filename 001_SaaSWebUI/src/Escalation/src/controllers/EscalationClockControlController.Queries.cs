/*
 * Reads the clock control records of one escalation setting into entities, and queues their
 * deletion in a caller's transaction. The delete method reuses the read, so each record gets a
 * change-log state recorded under its RecId before its delete is added; here the deletes are only
 * added to tran, not run.
 */
using System.Collections.Generic;
using DataLayer;
using SaaS.Shared;
using SaaS.WebUI.Escalation.src.entities;

namespace SaaS.WebUI.Escalation.src.controllers
{
    public partial class EscalationClockControlController
    {
        private const string SettingLinkField = "ParentLink_RecID";

        public List<EscalationClockControlEntity> GetClockControlsBySettingId(string settingId)
        {
            var result = new List<EscalationClockControlEntity>();
            using (var conn = new Connection(context))
            {
                var query = new ObjectQuery(context, false);
                var table = query.AddTable(ClockControlTableRef);
                query.Connection = conn;
                query.AddFields(ClockControlTableRef, "RecId", "ClockState", "ClockState_Valid", "ClockControlFieldValue", SettingLinkField);
                query.AddWhere(r => r.of[table, SettingLinkField] == settingId, false);
                foreach (Record r in query)
                {
                    result.Add(new EscalationClockControlEntity
                    {
                        RecId = EscalationHelper.ReadStr(r.of[table, "RecId"]),
                        SettingId = settingId,
                        ClockStateName = EscalationHelper.ReadStr(r.of[table, "ClockState"]),
                        ClockStateId = EscalationHelper.ReadStr(r.of[table, "ClockState_Valid"]),
                        ClockControlFieldValue = EscalationHelper.ReadStr(r.of[table, "ClockControlFieldValue"])
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the records through GetClockControlsBySettingId, which opens its own connection.
        /// An existing change-log state for a RecId is kept, so the first one recorded wins, though
        /// IsChangeLogRequired is still called for each record.
        /// </summary>
        public void DeleteClockControlsBySettingId(string settingId, ObjectTransaction tran, SaveResponseErrors errors, SaasDictionary<string, ChangeLogState> changeLogStates)
        {
            foreach (var clock in GetClockControlsBySettingId(settingId))
            {
                var changeLogState = MetadataServices.ChangeLogHelper.IsChangeLogRequired(this.context, "delete", clock.RecId, ClockControlTableRef);
                if (!changeLogStates.ContainsKey(clock.RecId))
                {
                    changeLogStates.Add(clock.RecId, changeLogState);
                }
                tran.AddDelete(ClockControlTableRef, clock.RecId);
            }
        }
    }
}
