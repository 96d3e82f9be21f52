/*
 * Deletes an escalation setting together with its clock controls and schedules, and maps setting
 * records to and from entity values. The delete starts from a schedule id and looks up the setting
 * that owns it. Before queuing any delete, it saves the old object XML of the setting and the
 * schedule for the change log. It then queues the deletes into one ObjectTransaction and commits
 * them. The change log is written only if that commit reports no errors. The static helpers read a
 * query record into an EscalationSettingEntity and build the insert and update value dictionaries
 * for the setting table.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using SaaS.WebUI.Escalation.src.entities;
using DataLayer;
using DataValue = DataLayer.DataValue;

namespace SaaS.WebUI.Escalation.src.controllers
{
  public partial class EscalationSettingController
  {
    /// <summary>
    /// This session context is handed to the clock control and schedule controllers that each
    /// delete call creates.
    /// </summary>
    private readonly ISessionContext context;

    #region methods
    public EscalationSettingController(ISessionContext cont)
    {
      context = cont;
    }

    /// <summary>
    /// The deletes are queued in this order: clock controls, then schedules, then the setting
    /// itself. All of them go into the one transaction t and are committed together by
    /// ExecuteAndCommit.
    /// </summary>
    public void DeleteSettingByScheduleId(string scheduleId)
    {
      var responseErrors = new SaveResponseErrors();
      var actionQueue = new global::DataLayer.ExecuteAction();
      var escalationClockControlController = new EscalationClockControlController(context);
      var escalationScheduleController = new EscalationScheduleController(context);
      // This setting id, not scheduleId, keys the clock control, schedule and setting deletes
      // below.
      var escalationSettingId =
        escalationScheduleController.GetScheduleById(scheduleId).SettingId;
      // Keyed by object id, this is passed to DeleteClockControlsBySettingId and later, whole, to
      // ChangeLogger.LogChangeLog.
      var changeLogStates = new Shared.SaasDictionary<string, ChangeLogState>();
      var da = new DataAccess();
      using (ObjectTransaction t = new ObjectTransaction(context))
      {
        var changeLogState= WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(this.context, "delete", escalationSettingId, EscalationSettingController.SettingsTableRef, false);
        changeLogStates.Add(escalationSettingId, changeLogState);

        //will be deleted so we need to first store the BO XML before deleting
        if (changeLogState.ToLog)
        {
          // The old XML is read on the transaction's own connection, before any delete is queued.
          changeLogState.OldXml = da.Get(t.GetConnection(), changeLogState.Bo, changeLogState.ObjectId);
        }   
        // This call shares t, responseErrors and changeLogStates with this method, so any error it
        // records also stops the change log below.
        escalationClockControlController.DeleteClockControlsBySettingId(escalationSettingId, t,
          responseErrors, changeLogStates);

        // The schedule table reference is written as a literal here, while the setting uses
        // SettingsTableRef.
        var scheduleChangeLogState= WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(this.context, "delete", scheduleId, "Frs_def_escalation_schedule#", false);
        changeLogStates.Add(scheduleId, scheduleChangeLogState);

        //will be deleted so we need to first store the BO XML before deleting
        if (scheduleChangeLogState.ToLog)
        {
          scheduleChangeLogState.OldXml = da.Get(t.GetConnection(), scheduleChangeLogState.Bo, scheduleChangeLogState.ObjectId);
        }  
        escalationScheduleController.DeleteScheduleBySettingId(escalationSettingId, t, responseErrors);

        // The setting's own delete is queued last, after its clock controls and schedules.
        t.AddDelete(SettingsTableRef, escalationSettingId);
        ObjectSave.ExecuteAndCommit(t, responseErrors, actionQueue);

        // Both OldXml snapshots taken earlier are logged only when the commit left responseErrors
        // empty.
        if (!responseErrors.HasErrors())
        {
          ChangeLogger.LogChangeLog(context,t.GetConnection(),changeLogStates);
        }

      }
    }

    #region helpers

    /// <summary>
    /// These ten names match, one for one, the columns that ReadSettingRecord reads.
    /// </summary>
    private static string[] GetSettingFields()
    {
      return new[]
      {
        "RecId",
        "Name",
        "ObjectType",
        "ClockControlFieldName",
        "RecalculateOnReplaced",
        "ResponseResetFieldName",
        "ObjectLinkFieldName",
        "StoreWatchHistory",
        "LastModBy",
        "LastModDateTime",
      };
    }

    public const string SettingsTableRef = "Frs_def_escalation_setting#";

    /// <summary>
    /// Reads the Escalation setting from the query response record. 
    /// </summary>
    /// <param name="t"> The table reference of the Escalation setting. </param>
    /// <param name="r"> The query response record. </param>
    /// <returns> The Escalation setting read from <paramref name="r"/>. </returns>
    private static EscalationSettingEntity ReadSettingRecord(ObjectTable t, Record r)
    {
      var setting = new EscalationSettingEntity()
      {
        RecId = (string) r.of[t, "RecId"],
        Name = (string) r.of[t, "Name"],
        ObjectType = (string) r.of[t, "ObjectType"],
        ClockControlFieldName = (string) r.of[t, "ClockControlFieldName"],
        RecalculateOnReplaced = (bool) r.of[t, "RecalculateOnReplaced"],
        ResponseResetFieldName = (string) r.of[t, "ResponseResetFieldName"],
        ObjectLinkFieldName = (string) r.of[t, "ObjectLinkFieldName"]
      };
      // Unlike the other fields, StoreWatchHistory is read through DataValue.FetchBool rather than
      // a direct cast.
      var storeWatchHistory = ((DataValue)r.of[t, "StoreWatchHistory"]).FetchBool();
      bool flag = true;
      // StoreWatchHistory is set true only when the fetched value equals true.
      setting.StoreWatchHistory = storeWatchHistory == flag;
      setting.LastModifiedBy = (string) r.of[t, "LastModBy"];
      setting.LastModDateTime = (DateTime) r.of[t, "LastModDateTime"];
      return setting;
    }

    /// <summary>
    /// The result leaves out RecId, LastModBy and LastModDateTime and holds the other seven entity
    /// fields.
    /// </summary>
    private static Dictionary<string, object> GetSettingsInsertValues(
      EscalationSettingEntity newSetting)
    {
      return new Dictionary<string, object>()
      {
        ["ObjectType"] = newSetting.ObjectType,
        ["Name"] = newSetting.Name,
        ["ClockControlFieldName"] = newSetting.ClockControlFieldName,
        ["RecalculateOnReplaced"] = newSetting.RecalculateOnReplaced,
        ["ResponseResetFieldName"] = newSetting.ResponseResetFieldName,
        ["ObjectLinkFieldName"] = newSetting.ObjectLinkFieldName,
        ["StoreWatchHistory"] = newSetting.StoreWatchHistory
      };
    }

    /// <summary>
    /// Only changed fields are added: old Name "A" and new Name "B" with everything else equal
    /// gives {Name: "B"}, and identical settings give an empty dictionary. ObjectType is never
    /// compared, so an update cannot change it.
    /// </summary>
    private static Dictionary<string, object> GetSettingsUpdateValues(
      EscalationSettingEntity oldSetting, EscalationSettingEntity newSetting)
    {
      var values = new Dictionary<string, object>();
      if (oldSetting.Name != newSetting.Name)
        values.Add("Name", newSetting.Name);
      if (oldSetting.ClockControlFieldName != newSetting.ClockControlFieldName)
        values.Add("ClockControlFieldName", newSetting.ClockControlFieldName);
      if (oldSetting.RecalculateOnReplaced != newSetting.RecalculateOnReplaced)
        values.Add("RecalculateOnReplaced", newSetting.RecalculateOnReplaced);
      if (oldSetting.ResponseResetFieldName != newSetting.ResponseResetFieldName)
        values.Add("ResponseResetFieldName", newSetting.ResponseResetFieldName);
      if (oldSetting.ObjectLinkFieldName != newSetting.ObjectLinkFieldName)
        values.Add("ObjectLinkFieldName", newSetting.ObjectLinkFieldName);
      if (oldSetting.StoreWatchHistory != newSetting.StoreWatchHistory)
        values.Add("StoreWatchHistory", newSetting.StoreWatchHistory);

      return values;
    }

    private static string FormatTopName(string tableName, string recordName)
    {
      // For example, ("Settings", "Default") gives "Settings - Default".
      return string.Format("{0} - {1}", tableName, recordName);
    }
    #endregion

    #endregion
  }
}
