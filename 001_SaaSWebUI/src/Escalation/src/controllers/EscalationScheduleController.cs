using System;
using System.Collections.Generic;
using System.Linq;

using SaaS.WebUI.Escalation.src.entities;
using SaaS.WebUI.MetadataServices;

using MetaDataDefinition;
using DataLayer;
using SaaS.Shared;

using SaaS.WebUI.Action;

using System.Linq.Expressions;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.Escalation.src.controllers
{
    public partial class EscalationScheduleController
    {
        private ISessionContext context;
        public const string ScheduleTableRef = "Bradalin_def_escalation_schedule#";

        public EscalationScheduleController(ISessionContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Adds escalation schedules with the specified field name and values.
        /// </summary>
        /// <param name="parentId">The ID of the parent Escalation schedule.</param>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="fieldValues">A list of field values.</param>
        public void AddEscalationSchedules(string parentId, string fieldName, List<string> fieldValues)
        {
            SaveResponseErrors errors = new SaveResponseErrors();
            ExecuteAction executeAction = new ExecuteAction();
            SaasDictionary<string, ChangeLogState> cLogStates = new SaasDictionary<string, ChangeLogState>();
            DataAccess dac = new DataAccess();
            using (ObjectTransaction tran = new ObjectTransaction(context))
            {
                // get the parent escalation schedule
                EscalationScheduleEntity parentEscSchedule = GetScheduleById(parentId);
                List<string> schedulesCreated = new List<string>();
                schedulesCreated.AddRange(fieldValues); // create a copied list in case the parent schedule is the field to change  (case sensitive)

                // get the parent escalation schedule's children
                List<EscalationScheduleEntity> escSchedules = GetSchedulesByParentId(parentEscSchedule.RecId);
                if (escSchedules.Count > 0)
                {
                    // check if the parent escalation schedule is the field to change (case sensitive)
                    if (escSchedules[0].FieldName == fieldName)
                    {
                        foreach (EscalationScheduleEntity child in escSchedules)
                        {
                            if (!fieldValues.Contains(child.FieldValue))
                            {
                                // this means the field value was removed
                                // delete the child's children & the child
                                DeleteChildrenSchedules(child, true, tran, errors, cLogStates);
                            }
                            else
                            {
                                // this means the field value is already in the parent - nothing to do
                                schedulesCreated.Remove(child.FieldValue);
                            }
                        }
                    }
                    else
                    {
                        // delete the parent's children schedules
                        DeleteChildrenSchedules(parentEscSchedule, false, tran, errors, cLogStates);
                    }
                }
                foreach (string value in schedulesCreated)
                {
                    // find the child schedules and create a new tree for the NEW values
                    string currentEscScheduleId = EscalationHelper.GetNewGuid();

                    // set schedule entity
                    EscalationScheduleEntity escSchedule = new EscalationScheduleEntity()
                    {
                        FullName = parentEscSchedule.FullName + string.Format(" - {0} ({1})", value, fieldName),
                        Name = string.Format("{0} ({1})", value, fieldName),
                        ObjectType = parentEscSchedule.ObjectType,
                        ParentId = parentId,
                        FieldName = fieldName,
                        FieldValue = value,
                        SettingId = parentEscSchedule.SettingId,
                        InheritLevels = true,
                        InheritBreach = true,
                        // guarantee all schedules have the same HOP - although this is always asked in advanced properties
                        HOPId = parentEscSchedule.HOPId,
                        TotalTime = parentEscSchedule.TotalTime,
                        IsResponseActive = parentEscSchedule.IsResponseActive
                    };

                    tran.AddInsertChild(true,
                                        ScheduleTableRef,
                                        currentEscScheduleId,
                                        "Bradalin_def_escalation_setting#",
                                        parentEscSchedule.SettingId,
                                        "",
                                        GetScheduleInsertValues(escSchedule, false),
                                        errors
                                    );

                    ChangeLogState cLogState = MetadataServices.ChangeLogHelper.IsChangeLogRequired(
                    context, "insert", currentEscScheduleId, ScheduleTableRef);
                    cLogStates.Add(currentEscScheduleId, cLogState);
                }

                ObjectSave.ExecuteAndCommit(tran, errors, executeAction);

                // inserted records get their real id once the transaction is committed
                foreach (ChangeLogState insertState in cLogStates.Select(state => state.Value).Where(changeState => changeState.ToLog && changeState.OpType == "insert"))
                {
                    string realId = tran.Ops[insertState.ObjectId].RealId;
                    insertState.ObjectId = realId;
                    insertState.NewXml = dac.Get(tran.GetConnection(), insertState.Bo, insertState.ObjectId);
                }

                if (!errors.HasErrors())
                {
                    ChangeLogger.LogChangeLog(context, tran.GetConnection(), cLogStates);
                }
            }
        }

        private static string[] GetScheduleFields()
        {
            return GetScheduleFields(string.Empty);
        }
        private static string[] GetScheduleFields(string alias)
        {
            string[] result = new string[]
            {
                "RecId",
                "LastModDateTime",
                "LastModBy",
                "CreatedDateTime",
                "CreatedBy",
                "FullName",
                "Name",
                "ObjectType",
                "FieldName",
                "FieldValue",
                "HOPId",
                "TotalTime",
                "InheritLevels",
                "L1On",
                "L2On",
                "L3On",
                "InheritBreach",
                "L1Percentage",
                "L2Percentage",
                "L3Percentage",
                "L1ActionId",
                "L2ActionId",
                "L3ActionId",
                "BreachActionId",
                "IsActive",
                "ResponseTime",
                "ResponseActionId",
                "IsResponseActive",
                "ParentLink_RecID",
                "ParentLink_Category",
                "ParentEscScheduleLin_RecID",
                "ParentEscScheduleLin_Category",
                "LastModDateTime",
                "BreachDateTimeFieldName"
            };
            if (!string.IsNullOrEmpty(alias))
            {
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = string.Format("{0}.{1}", alias, result[i]);
                }
            }
            return result;
        }


        /// <summary>
        /// Retrieves the schedule insert values.
        /// </summary>
        /// <param name="newSchedule">The new schedule.</param>
        /// <param name="isTopLevel">Specifies whether it is a top level schedule.</param>
        /// <returns>A dictionary containing the schedule insert values.</returns>
        public static Dictionary<string, object> GetScheduleInsertValues(EscalationScheduleEntity newSchedule, bool isTopLevel)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("FullName", newSchedule.FullName);
            result.Add("Name", newSchedule.Name);
            result.Add("ObjectType", newSchedule.ObjectType);
            result.Add("HOPId", newSchedule.HOPId);
            result.Add("TotalTime", newSchedule.TotalTime);
            result.Add("IsResponseActive", newSchedule.IsResponseActive);

            if (!isTopLevel) // the field name is mandatory
            {
                result.Add("ParentEscScheduleLin_RecID", newSchedule.ParentId);
                result.Add("ParentEscScheduleLin_Category", "Bradalin_def_escalation_schedule");
                result.Add("FieldName", newSchedule.FieldName);
                result.Add("FieldValue", newSchedule.FieldValue);
                result.Add("InheritBreach", true);
                result.Add("InheritLevels", true);
                result.Add("IsActive", true);
            }
            else
            {
                result.Add("InheritBreach", false);
                result.Add("InheritLevels", false);
                result.Add("IsActive", true);
            }

            return result;
        }

        /// <summary>
        /// Retrieves a dictionary containing the updated values for the escalation schedule.
        /// </summary>
        /// <param name="oldSchedule">The old escalation schedule entity.</param>
        /// <param name="newSchedule">The new escalation schedule entity.</param>
        /// <returns>A dictionary containing the updated values for the escalation schedule.</returns>
        private static Dictionary<string, object> GetScheduleUpdateValues(EscalationScheduleEntity oldSchedule, EscalationScheduleEntity newSchedule)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            if (oldSchedule.FullName != newSchedule.FullName)
                result.Add("FullName", newSchedule.FullName);

            if (oldSchedule.Name != newSchedule.Name)
                result.Add("Name", newSchedule.Name);

            if (oldSchedule.IsActive != newSchedule.IsActive)
                result.Add("IsActive", newSchedule.IsActive);

            // if schedule not linked to parent level values and is active
            if (newSchedule.IsActive)
            {
                // if schedule not linked to parent level values
                if (oldSchedule.TotalTime != newSchedule.TotalTime)
                    result.Add("TotalTime", newSchedule.TotalTime);

                if (oldSchedule.BreachDateTimeFieldName != newSchedule.BreachDateTimeFieldName)
                    result.Add("BreachDateTimeFieldName", newSchedule.BreachDateTimeFieldName);

                if (oldSchedule.HOPId != newSchedule.HOPId)
                    result.Add("HOPId", newSchedule.HOPId);

                // Breach
                if (oldSchedule.InheritBreach != newSchedule.InheritBreach)
                {
                    result.Add("InheritBreach", newSchedule.InheritBreach);
                    if (oldSchedule.InheritBreach == false) // if before was not inheriting values we need to remove all values for that section in order to mantain DB records clean
                    {
                        result.Add("BreachActionId", null);
                        result.Add("ResponseTime", null);
                        result.Add("ResponseActionId", null);
                        result.Add("IsResponseActive", null);
                    }
                }
                if (newSchedule.InheritBreach == false) // if schedule not inheriting values from parent it means it has its values defined in the record
                {
                    if (oldSchedule.BreachActionId != newSchedule.BreachActionId)
                        result.Add("BreachActionId", newSchedule.BreachActionId);

                    if (oldSchedule.ResponseTime != newSchedule.ResponseTime)
                        result.Add("ResponseTime", newSchedule.ResponseTime);

                    if (oldSchedule.ResponseActionId != newSchedule.ResponseActionId)
                        result.Add("ResponseActionId", newSchedule.ResponseActionId);

                    if (oldSchedule.IsResponseActive != newSchedule.IsResponseActive)
                        result.Add("IsResponseActive", newSchedule.IsResponseActive);
                }

                // Levels
                if (oldSchedule.InheritLevels != newSchedule.InheritLevels)
                {
                    result.Add("InheritLevels", newSchedule.InheritLevels);
                    if (oldSchedule.InheritLevels == false) // if before was not inheriting values we need to remove all values for that section in order to mantain DB records clean
                    {
                        result.Add("L1On", null);
                        result.Add("L1Percentage", null);
                        result.Add("L1ActionId", null);
                        result.Add("L2On", null);
                        result.Add("L2Percentage", null);
                        result.Add("L2ActionId", null);
                        result.Add("L3On", null);
                        result.Add("L3Percentage", null);
                        result.Add("L3ActionId", null);
                    }
                }
                if (newSchedule.InheritLevels == false) // if schedule not inheriting values from parent it means it has its values defined in the record
                {
                    if (oldSchedule.L1On != newSchedule.L1On)
                        result.Add("L1On", newSchedule.L1On);

                    if (oldSchedule.L1Percentage != newSchedule.L1Percentage)
                        result.Add("L1Percentage", newSchedule.L1Percentage);

                    if (oldSchedule.L1ActionId != newSchedule.L1ActionId)
                        result.Add("L1ActionId", newSchedule.L1ActionId);

                    if (oldSchedule.L2On != newSchedule.L2On)
                        result.Add("L2On", newSchedule.L2On);

                    if (oldSchedule.L2Percentage != newSchedule.L2Percentage)
                        result.Add("L2Percentage", newSchedule.L2Percentage);

                    if (oldSchedule.L2ActionId != newSchedule.L2ActionId)
                        result.Add("L2ActionId", newSchedule.L2ActionId);

                    if (oldSchedule.L3On != newSchedule.L3On)
                        result.Add("L3On", newSchedule.L3On);

                    if (oldSchedule.L3Percentage != newSchedule.L3Percentage)
                        result.Add("L3Percentage", newSchedule.L3Percentage);

                    if (oldSchedule.L3ActionId != newSchedule.L3ActionId)
                        result.Add("L3ActionId", newSchedule.L3ActionId);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a record from the specified object table and returns an escalation schedule entity.
        /// </summary>
        /// <param name="table">The object table to read the record from.</param>
        /// <param name="record">The record to read.</param>
        /// <returns>An escalation schedule entity containing the read record data.</returns>
        private static EscalationScheduleEntity ReadScheduleRecord(ObjectTable table, Record record)
        {
            EscalationScheduleEntity result = new EscalationScheduleEntity()
            {
                RecId = (string)record.of[table, "RecId"],
                FullName = (string)record.of[table, "FullName"],
                Name = (string)record.of[table, "Name"],
                ObjectType = (string)record.of[table, "ObjectType"],
                ParentId = (string)record.of[table, "ParentEscScheduleLin_RecID"],
                FieldName = (string)record.of[table, "FieldName"],
                FieldValue = (string)record.of[table, "FieldValue"],
                SettingId = (string)record.of[table, "ParentLink_RecID"],
                IsActive = EscalationHelper.ReadBool(record.of[table, "IsActive"]),
                BreachDateTimeFieldName = (string)record.of[table, "BreachDateTimeFieldName"],

                // Breach
                InheritBreach = EscalationHelper.ReadBool(record.of[table, "InheritBreach"]),
                TotalTime = EscalationHelper.ReadInt(record.of[table, "TotalTime"]),
                HOPId = EscalationHelper.ReadStr(record.of[table, "HOPId"]),
                BreachActionId = EscalationHelper.ReadStr(record.of[table, "BreachActionId"]),

                // Levels
                InheritLevels = EscalationHelper.ReadBool(record.of[table, "InheritLevels"]),
                L1On = EscalationHelper.ReadBool(record.of[table, "L1On"]),
                L1Percentage = EscalationHelper.ReadInt(record.of[table, "L1Percentage"]),
                L1ActionId = EscalationHelper.ReadStr(record.of[table, "L1ActionId"]),
                L2On = EscalationHelper.ReadBool(record.of[table, "L2On"]),
                L2Percentage = EscalationHelper.ReadInt(record.of[table, "L2Percentage"]),
                L2ActionId = EscalationHelper.ReadStr(record.of[table, "L2ActionId"]),
                L3On = EscalationHelper.ReadBool(record.of[table, "L3On"]),
                L3Percentage = EscalationHelper.ReadInt(record.of[table, "L3Percentage"]),
                L3ActionId = EscalationHelper.ReadStr(record.of[table, "L3ActionId"]),

                // Response
                ResponseTime = EscalationHelper.ReadInt(record.of[table, "ResponseTime"]),
                ResponseActionId = EscalationHelper.ReadStr(record.of[table, "ResponseActionId"]),
                IsResponseActive = EscalationHelper.ReadBool(record.of[table, "IsResponseActive"]),

                LastModDateTime = ((DataValue)record.of[table, "LastModDateTime"]).FetchDateTime(),
                LastModBy = ((DataValue)record.of[table, "LastModBy"]).FetchString()
            };
            return result;
        }

        /// <summary>
        /// Deletes a schedule and its child schedules.
        /// </summary>
        /// <param name="parentSchedule">The schedule to delete.</param>
        /// <param name="deleteParent">Whether to delete the parent schedule.</param>
        /// <param name="tran">The transaction to perform the deletion in.</param>
        /// <param name="errors">The object holding error information.</param>
        /// <param name="LogStates">The change log states of the deleted schedules.</param>
        private void DeleteChildrenSchedules(EscalationScheduleEntity parentSchedule, bool deleteParent, ObjectTransaction tran, SaveResponseErrors errors, SaasDictionary<string, ChangeLogState> LogStates)
        {

            // get the schedules that are lower in level but only one level below parent
            List<EscalationScheduleEntity> escSchedules = GetSchedulesByParentId(parentSchedule.RecId);
            // loop over the children
            foreach (EscalationScheduleEntity escLowerSchedule in escSchedules)
            {
                // delete the children schedules below this one recursively
                DeleteChildrenSchedules(escLowerSchedule, true, tran, errors, LogStates);
            }
            // if the flag is true, it will delete the parent
            if (deleteParent)
            {
                ChangeLogState cLogState = MetadataServices.ChangeLogHelper.IsChangeLogRequired(
                context, "delete", parentSchedule.RecId, ScheduleTableRef);
                LogStates.Add(parentSchedule.RecId, cLogState);
                cLogState.OldXml = new DataAccess().Get(tran.GetConnection(), cLogState.Bo, cLogState.ObjectId);
                tran.AddDelete(ScheduleTableRef, parentSchedule.RecId);
            }
        }

        /// <summary>
        /// Retrieves a list of top-level schedules.
        /// </summary>
        /// <returns>A list of EscalationScheduleEntity objects representing the top-level schedules.</returns>
        public List<EscalationScheduleEntity> GetTopLevelSchedules()
        {
            List<EscalationScheduleEntity> escSchedules = new List<EscalationScheduleEntity>();
            using (Connection conn = new Connection(context))
            {
                ObjectQuery childrenSchedulesQuery = new ObjectQuery(this.context, false);
                ObjectTable table = childrenSchedulesQuery.AddTable(ScheduleTableRef);
                childrenSchedulesQuery.Connection = conn;
                childrenSchedulesQuery.AddFields(ScheduleTableRef, GetScheduleFields());
                childrenSchedulesQuery.AddWhere(r => (r.of[table, "ParentEscScheduleLin_RecID"] == null), false);
                childrenSchedulesQuery.AddOrderBy(r => r.of[table, "Name"], OrderByDirection.Ascending, true);
                foreach (Record r in childrenSchedulesQuery)
                {
                    escSchedules.Add(ReadScheduleRecord(table, r));
                }
            }
            return escSchedules;
        }

        /// <summary>
        /// Retrieves the parent schedule based on the child schedule.
        /// </summary>
        /// <param name="childSchedule">The child schedule entity.</param>
        /// <returns>The parent schedule entity, or null if it does not exist.</returns>
        public EscalationScheduleEntity GetParentSchedule(EscalationScheduleEntity childSchedule)
        {
            EscalationScheduleEntity result = null;

            if (childSchedule.InheritLevels)
            {
                result = GetScheduleById(childSchedule.ParentId);
                if (result != null)
                {
                    if (result.ParentId != null)
                    {
                        if (result.InheritLevels == true || result.IsActive == false)
                        {
                            result = GetParentSchedule(new EscalationScheduleEntity() { InheritLevels = true, ParentId = result.ParentId });
                        }
                    }
                }
            }
            else
            {
                result = childSchedule;
            }

            return result;
        }

        /// <summary>
        /// Updates a schedule in the Escalation component.
        /// </summary>
        /// <param name="schedule">The schedule to update.</param>
        public void UpdateSchedule(EscalationScheduleEntity schedule)
        {
            SaveResponseErrors errors = new SaveResponseErrors();
            ExecuteAction executeAction = new ExecuteAction();
            DataAccess dac = new DataAccess();
            using (ObjectTransaction tran = new ObjectTransaction(context))
            {
                ChangeLogState cLogState = MetadataServices.ChangeLogHelper.IsChangeLogRequired(
                context, "update", schedule.RecId, ScheduleTableRef);

                if (cLogState.ToLog)
                {
                    cLogState.OldXml = dac.Get(tran.GetConnection(), cLogState.Bo, cLogState.ObjectId);
                }

                // get the original schedule info from the DB
                EscalationScheduleEntity originalSchedule = this.GetScheduleById(schedule.RecId);

                tran.AddUpdate(ScheduleTableRef,
                                schedule.RecId,
                                GetScheduleUpdateValues(originalSchedule, schedule),
                                errors);

                ObjectSave.ExecuteAndCommit(tran, errors, executeAction);

                if (!errors.HasErrors())
                {
                    if (cLogState.ToLog)
                    {
                        cLogState.NewXml = dac.Get(tran.GetConnection(), cLogState.Bo, cLogState.ObjectId);                        
                    }
                    ChangeLogger.LogChangeLog(this.context, tran.GetConnection(), cLogState);
                }
            }
        }

        /// <summary>
        /// Updates the names of child schedules based on the parent schedule.
        /// </summary>
        /// <param name="parentId">The ID of the parent schedule.</param>
        /// <param name="parentFullName">The full name of the parent schedule.</param>
        /// <param name="transaction">The object transaction.</param>
        /// <param name="errors">The save response errors.</param>
        private void UpdateChildSchedulesNames(string parentId, string parentFullName, ObjectTransaction transaction, SaveResponseErrors errors, SaasDictionary<string, ChangeLogState> cLogStates)
        {
            List<EscalationScheduleEntity> children = this.GetSchedulesByParentId(parentId);

            foreach (EscalationScheduleEntity c in children)
            {

                ChangeLogState cLogState = MetadataServices.ChangeLogHelper.IsChangeLogRequired(
                context, "update", c.RecId, ScheduleTableRef);
                cLogStates.Add(c.RecId, cLogState);

                if (cLogState.ToLog)
                {
                    cLogState.OldXml = new DataLayer.DataAccess().Get(transaction.GetConnection(), cLogState.Bo, cLogState.ObjectId);
                }

                Dictionary<string, object> nameUpdate = new Dictionary<string, object>();

                c.FullName = parentFullName + " - " + c.Name;
                nameUpdate.Add("FullName", c.FullName);

                transaction.AddUpdate(ScheduleTableRef, c.RecId, nameUpdate, errors);

                if (c.HasChildren)
                {
                    UpdateChildSchedulesNames(c.RecId, c.FullName, transaction, errors, cLogStates);
                }
            }
        }
    }
}
