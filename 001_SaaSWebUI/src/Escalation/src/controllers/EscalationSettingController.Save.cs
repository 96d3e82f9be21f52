/*
 * Saves an escalation setting in one transaction and returns the id of its top-level schedule. A
 * new setting gets a generated id plus a top-level schedule inserted as its child. An existing
 * setting gets only its changed values, its clock controls are deleted, and its existing top-level
 * schedule id is looked up. Both paths then reinsert the clock controls and commit. After that,
 * the change-log states gathered along the way receive stored XML and are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Shared;
using SaaS.WebUI.Escalation.src.entities;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.Escalation.src.controllers
{
  public partial class EscalationSettingController
  {
    private const string SettingParentTableRef = "Bradalin_def_escalation_setting#";

    public string SaveSettingAndReturnScheduleId(EscalationSettingEntity data)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }

      var errors = new SaveResponseErrors();
      var executeAction = new ExecuteAction();
      var changeLogStates = new SaasDictionary<string, ChangeLogState>();
      var da = new DataAccess();
      var clockControlController = new EscalationClockControlController(context);
      var scheduleController = new EscalationScheduleController(context);
      bool isNew = string.IsNullOrEmpty(data.RecId);
      string settingId = isNew ? EscalationHelper.GetNewGuid() : data.RecId;
      string scheduleId = null;

      using (ObjectTransaction t = new ObjectTransaction(context))
      {
        if (isNew)
        {
          t.AddInsert(true, SettingsTableRef, settingId, GetSettingsInsertValues(data), errors);
          // Change-log states are keyed by the generated ids at this point; logged inserts are
          // moved to their stored ids after commit.
          changeLogStates.Add(settingId, WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(context, "insert", settingId, SettingsTableRef));

          scheduleId = EscalationHelper.GetNewGuid();
          var topSchedule = new EscalationScheduleEntity
          {
            FullName = data.Name,
            Name = data.Name,
            ObjectType = data.ObjectType,
            SettingId = settingId,
            IsActive = true
          };
          // The top schedule is queued as a child that links to settingId under the setting parent
          // table reference, so it ties to the setting inserted just before.
          t.AddInsertChild(true, EscalationScheduleController.ScheduleTableRef, scheduleId, SettingParentTableRef, settingId, "",
            EscalationScheduleController.GetScheduleInsertValues(topSchedule, true), errors);
          changeLogStates.Add(scheduleId, WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(context, "insert", scheduleId, EscalationScheduleController.ScheduleTableRef));
        }
        else
        {
          // The stored setting is read first so GetSettingsUpdateValues can compare old and new
          // values.
          var original = GetSettingById(settingId, false, false);
          var changeLogState = WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(context, "update", settingId, SettingsTableRef, false);
          if (changeLogState.ToLog)
          {
            // OldXml is read over the transaction's connection before ExecuteAndCommit, so it
            // holds the state before this save.
            changeLogState.OldXml = da.Get(t.GetConnection(), changeLogState.Bo, changeLogState.ObjectId);
          }
          changeLogStates.Add(settingId, changeLogState);

          var values = GetSettingsUpdateValues(original, data);
          if (values.Count > 0)
          {
            t.AddUpdate(SettingsTableRef, settingId, values, errors);
          }

          // Clock controls are replaced as a whole: the existing ones are deleted here, and the
          // full incoming list is inserted below.
          clockControlController.DeleteClockControlsBySettingId(settingId, t, errors, changeLogStates);
          // If no top-level schedule carries this SettingId, scheduleId stays null and null is
          // returned.
          scheduleId = scheduleController.GetTopLevelSchedules()
            .Where(s => s.SettingId == settingId)
            .Select(s => s.RecId)
            .FirstOrDefault();
        }

        clockControlController.InsertClockControls(settingId, data.ClockControls, t, errors, changeLogStates);
        ObjectSave.ExecuteAndCommit(t, errors, executeAction);

        // Collected errors become one exception with one message per line; a null message list
        // gives an empty message.
        if (errors.HasErrors())
        {
          throw new ApplicationException(string.Join(Environment.NewLine, errors.errorMessages ?? new List<string>()));
        }

        // Ops maps each id generated before commit to its stored RealId; the generated id is kept
        // when RealId is null.
        if (isNew && scheduleId != null && t.Ops.ContainsKey(scheduleId))
        {
          scheduleId = t.Ops[scheduleId].RealId ?? scheduleId;
        }

        // NewXml is read only for logged inserts, after commit and id remapping, so it holds the
        // stored record under its real id.
        foreach (ChangeLogState insertState in changeLogStates.Select(s => s.Value).Where(s => s.ToLog && s.OpType == "insert"))
        {
          if (t.Ops.ContainsKey(insertState.ObjectId))
          {
            insertState.ObjectId = t.Ops[insertState.ObjectId].RealId;
          }
          insertState.NewXml = da.Get(t.GetConnection(), insertState.Bo, insertState.ObjectId);
        }

        ChangeLogger.LogChangeLog(context, t.GetConnection(), changeLogStates);
      }

      return scheduleId;
    }
  }
}
