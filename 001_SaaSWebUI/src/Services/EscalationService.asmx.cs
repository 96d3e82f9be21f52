/*
 * Admin web service for escalation setup (clock-control settings, schedules and their actions),
 * callable from script. Every method first runs AdminRightsAssert, then creates a new controller
 * over the session context and either forwards to it or reshapes its result into string arrays or
 * anonymous rows. The service keeps no state between calls. Methods that change data call
 * ChangeLogger.SetTxIdInSessionContext before any controller work. Two methods validate before
 * saving: the setting save rejects a link field already claimed by another top-level escalation on
 * the same table, and the schedule save rejects action ids that are not in the schedule's
 * available actions.
 */
namespace SaaS.WebUI.Services
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Web;
    using System.Web.Script.Services;
    using System.Web.Services;
    using System.Web.SessionState;

    using DataLayer;
    using SaaS.WebUI.Action;
    using SaaS.WebUI.Escalation.src;
    using SaaS.WebUI.Escalation.src.controllers;
    using SaaS.WebUI.Escalation.src.entities;
    using SaaS.WebUI.Filter;

    /// <summary>
    /// Summary description for Escalation service
    /// </summary>
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ScriptService]
    [ToolboxItem(false)]
    public class EscalationService : AppWebService
    {
        /// <summary>
        /// The default constructor
        /// </summary>
        public EscalationService()
        {
        }

        /// <summary>
        /// The delegate constructor
        /// </summary>
        /// <param name="httpContext">Http Context</param>
        public EscalationService(Microsoft.AspNetCore.Http.HttpContext httpContext)
            :base(httpContext)
        {
        }

        /// <summary>
        /// Get a list of business objects from the cache 
        /// </summary>
        /// <param name="onlyWithValidations">Return only objects with validations defined</param>
        /// <returns>A list of business objects</returns>
        [WebMethod(Description = "Return list of business objects", EnableSession = true)]
        public List<Array> GetBusinessObjects(bool onlyWithValidations)
        {
            // The rights check comes before the controller is created, so no controller work
            // happens ahead of it; each web method below keeps this same order.
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            // The controller's list goes through EscalationHelper.WrapStringInArray to produce the
            // List<Array> shape; GetTableFields and both validation-list methods return their
            // results the same way.
            return EscalationHelper.WrapStringInArray(controller.GetBusinessObjects(onlyWithValidations));
        }

        /// <summary>
        /// Returns schedule id
        /// </summary>
        /// <param name="data">Clock Control settings</param>
        /// <returns>Schedule Id</returns>
        [WebMethod(Description = "Save Clock Control Settings and Clock Control Condition to DB", EnableSession = true)]
        public string SaveEscalationSettingAndReturnScheduleId(EscalationSettingEntity data)
        {
            this.AdminRightsAssert();
            // The transaction id is placed in the session context before the validation and both
            // controller calls, so all saves in this request run with it set.
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            // data.RecId is passed as the current setting id so a setting keeps its own link
            // field. For example, re-saving setting A whose link field F is used only by A gives
            // null and the save goes on. A different setting choosing F while A's escalation holds
            // it gives that escalation's full name and the save stops.
            string result = this.GetEscalationNameThatUsesLinkField(
                data.ObjectType,
                data.ObjectLinkFieldName,
                data.RecId);
            if (!string.IsNullOrEmpty(result))
            {
                // The message uses invariant culture and is raised before any controller exists,
                // so nothing is written when the field is taken.
                throw new ArgumentException(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "Field {0} is already used in escalation {1}.", data.ObjectLinkFieldName, result));
            }

            EscalationSettingController controller = new EscalationSettingController(this.SessionContext);
            EscalationClockControlController ControllerForClockControl = new EscalationClockControlController(this.SessionContext);

            // Clock control ids are set from their names on data.ClockControls before
            // SaveSettingAndReturnScheduleId runs. The setting controller therefore receives the
            // list after this step, and swapping the two calls would save it before the step.
            ControllerForClockControl.SetClockControlIdsByNames(data.ClockControls);
            return controller.SaveSettingAndReturnScheduleId(data);
        }

        /// <summary>
        /// Returns clock control setting by Id
        /// </summary>
        /// <param name="id">Setting Id</param>
        /// <returns>Clock control setting</returns>
        [WebMethod(Description = "Get the selected clock control settings", EnableSession = true)]
        public EscalationSettingEntity GetEscalationSetting(string id)
        {
            this.AdminRightsAssert();
            EscalationSettingController settingController = new EscalationSettingController(this.SessionContext);

            EscalationSettingEntity setting = settingController.GetSettingById(id, true, true);
            // An empty RecId on the returned entity is read as "deleted since the client loaded
            // it". This expects GetSettingById to return an entity rather than null, because
            // reading RecId on null would raise NullReferenceException instead of this message.
            if (string.IsNullOrEmpty(setting.RecId))
            {
                // A plain Exception with a user-readable text is thrown, so the caller sees the
                // reload hint rather than an empty setting.
                throw new Exception("Rrecord was deleted. Please reload data.");
            }

            return setting;
        }

        /// <summary>
        /// Get the required data for clock control settings dialog
        /// </summary>
        /// <param name="settingId">setting id</param>
        /// <returns>the required data for clock control settings dialog</returns>
        [WebMethod(Description = "returns all required data for escalation setting dialog", EnableSession = true)]
        public SettingData GetEscalationSettingData(string settingId)
        {
            this.AdminRightsAssert();
            EscalationController oController = new EscalationController(this.SessionContext);
            // The whole dialog payload comes from one controller call keyed by the setting id, and
            // it is returned as is.
            SettingData oSettingData = oController.GetSettingData(settingId);
            return oSettingData;
        }

        /// <summary>
        /// Returns table's fields
        /// </summary>
        /// <param name="tableRef">Table name</param>
        /// <returns>Fields List</returns>
        [WebMethod(Description = "Returns table's fields", EnableSession = true)]
        public List<Array> GetTableFields(string tableRef)
        {
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            return EscalationHelper.WrapStringInArray(controller.GetTableFields(tableRef));
        }

        /// <summary>
        /// Returns table's fields
        /// </summary>
        /// <param name="tableRef">Table name</param>
        /// <returns>Fields List</returns>
        [WebMethod(Description = "Returns table's fields data", EnableSession = true)]
        public TableFields GetTableFieldsData(string tableRef)
        {
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            // Unlike GetTableFields, the controller's TableFields object is returned without
            // wrapping.
            return controller.GetFiledsData(tableRef);
        }

        [WebMethod(Description = "Returns table's fields", EnableSession = true)]
        public LevelData GetLevelData(string scheduleId)
        {
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            // Takes a schedule id, despite the description text, and returns the controller's
            // LevelData unchanged.
            return controller.GetLevelData(scheduleId);
        }

        /// <summary>
        /// Returns validation list for a selected field
        /// </summary>
        /// <param name="tableRef">Table name</param>
        /// <param name="fieldName">Field name</param>
        /// <param name="settingId">Setting id</param>
        /// <returns>Validation list for a field</returns>
        [WebMethod(Description = "Returns validation list with actions for a selected field", EnableSession = true)]
        public List<EscalationClockControlEntity> GetTableFieldValidationListWithActions(string tableRef, string fieldName, string settingId)
        {
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            // The setting id is forwarded together with table and field, and the controller builds
            // the per-field clock-control entities.
            return controller.GetTableFieldValidationListWithActions(tableRef, fieldName, settingId);
        }

        /// <summary>
        /// Returns validation list for a selected field
        /// </summary>
        /// <param name="tableRef">Table name</param>
        /// <param name="fieldName">Field name</param>
        /// <returns>Validation list for a field</returns>
        [WebMethod(Description = "Returns validation list for a selected field", EnableSession = true)]
        public List<Array> GetTableFieldValidationList(string tableRef, string fieldName)
        {
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            return EscalationHelper.WrapStringInArray(controller.GetTableValidationList(tableRef, fieldName));
        }

        /// <summary>
        /// Returns validation list for a selected field
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <param name="fieldName">Field name</param>
        /// <returns>Validation list for a field</returns>
        [WebMethod(Description = "Returns validation list for a selected field", EnableSession = true)]
        public List<Array> GetTableFieldValidationListWithSelection(string tableName, string fieldName)
        {
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            // Makes the same controller call as GetTableFieldValidationList, so both methods
            // return identical lists for the same table and field.
            return EscalationHelper.WrapStringInArray(controller.GetTableValidationList(tableName, fieldName));
        }

        /// <summary>
        /// Get the available states for the clock control
        /// </summary>
        /// <returns>An array of states</returns>
        [WebMethod(Description = "Returns all clock states", EnableSession = true)]
        public List<string[]> GetClockStatesWithoutObsolete()
        {
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            // Each clock state whose value equals "Obsolete" in any letter case is dropped, and
            // every other pair becomes a two-element array [key, value] in source order. For
            // example, the pairs ("1","Running") and ("2","OBSOLETE") give [["1","Running"]].
            return controller.GetClockStates()
                .Where(p => !string.Equals(p.Value, "Obsolete", StringComparison.OrdinalIgnoreCase))
                .Select(p => new[] { p.Key, p.Value }).ToList();
        }

        /// <summary>
        /// Adds Selected Esclations Schedules
        /// </summary>
        /// <param name="parentId">SchedulId of the Parent</param>
        /// <param name="fieldName">Linked Field</param>
        /// <param name="fieldValues">List of selected values for the linked Fileds</param>
        [WebMethod(Description = "Adds Selected Esclations Schedules", EnableSession = true)]
        public void AddEscalationSchedules(string parentId, string fieldName, List<string> fieldValues)
        {
            this.AdminRightsAssert();
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            var controller = new EscalationScheduleController(this.SessionContext);

            // The parent schedule id, link field and list of selected values all go to one
            // controller call, which creates the schedules.
            controller.AddEscalationSchedules(parentId, fieldName, fieldValues);
        }

        /// <summary>
        /// Delete schedule and its children and setting not linked to other schedules
        /// </summary>
        /// <param name="scheduleId">schedule id</param>       
        [WebMethod(Description = "delete schedule and its children", EnableSession = true)]
        public void DeleteEscalationSchedule(string scheduleId)
        {
            this.AdminRightsAssert();
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            EscalationSettingController settingController = new EscalationSettingController(this.SessionContext);
            // Deletion goes through the setting controller, keyed by schedule id rather than
            // setting id.
            settingController.DeleteSettingByScheduleId(scheduleId);
        }

        /// <summary>
        /// Get all data for the schedule dialog
        /// </summary>
        /// <param name="scheduleId">schedule id</param>
        /// <returns>data collection</returns>
        [WebMethod(Description = "get schedule data", EnableSession = true)]
        public ScheduleDialogData GetEscalationScheduleDataAll(string scheduleId)
        {
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            return controller.GetEscalationScheduleDataAll(scheduleId);
        }

        /// <summary>
        /// Update the hours of operation and waiting for customer e-mail settings of a schedule
        /// </summary>
        /// <param name="scheduleId">schedule id</param>
        /// <param name="strHopID"> Hours Of Operation (HOP) Id.</param>
        /// <param name="bSendWaitingForCustomerEmail">SendWaitingForCustomerEmail.</param>
        /// <param name="iSendWaitingForCustomerEmailNotificationDuration">SendWaitingForCustomerEmailNotificationDuration.</param>
        [WebMethod(Description = "save schedule data", EnableSession = true)]
        public void UpdateEscalationSchedule(string scheduleId, string strHopID, bool bSendWaitingForCustomerEmail, int iSendWaitingForCustomerEmailNotificationDuration)
        {
            this.AdminRightsAssert();
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            var controller = new EscalationScheduleController(this.SessionContext);
            // If no schedule is found, the method returns without changing anything and without an
            // error.
            EscalationScheduleEntity scheduleEntity = controller.GetScheduleById(scheduleId);
            if (scheduleEntity != null)
            {
                bool updated = false;
                // Ordinal comparison is case-sensitive and treats null and null as equal, so a
                // schedule with no HOP id stays unchanged when strHopID is also null, but changes
                // when it is empty or set.
                if (string.CompareOrdinal(scheduleEntity.HOPId, strHopID) != 0)
                {
                    scheduleEntity.HOPId = strHopID;
                    updated = true;
                }

                // The waiting-for-customer e-mail flag is stored in L1On and its notification
                // duration in L1Percentage.
                if (!scheduleEntity.L1On.Equals(bSendWaitingForCustomerEmail))
                {
                    scheduleEntity.L1On = bSendWaitingForCustomerEmail;
                    updated = true;
                }

                if (scheduleEntity.L1Percentage != iSendWaitingForCustomerEmailNotificationDuration)
                {
                    scheduleEntity.L1Percentage = iSendWaitingForCustomerEmailNotificationDuration;
                    updated = true;
                }

                // UpdateSchedule runs only if at least one of the three values differs. For
                // example, with the same HOP id and flag but duration 30 against a stored 20,
                // exactly one field changes and a single update is issued. If all three match, no
                // write happens.
                if (updated)
                {
                    controller.UpdateSchedule(scheduleEntity);
                }
            }
        }

        /// <summary>
        /// Save escalation schedule
        /// </summary>
        /// <param name="schedule">escalation schedule entity</param>
        [WebMethod(Description = "save schedule data", EnableSession = true)]
        public void SaveEscalationSchedule(EscalationScheduleEntity schedule)
        {
            this.AdminRightsAssert();
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            var scheduleController = new EscalationController(this.SessionContext);
            // The schedule's dialog data is loaded only to get actionsData, the list of actions
            // that the four checks below accept.
            var data = scheduleController.GetEscalationScheduleDataAll(schedule.RecId);
            // Each of the breach, L1, L2 and L3 action ids is checked the same way. A null or
            // empty id is skipped. Otherwise it must equal, ignoring letter case, some action's
            // ActionId.Value formatted with "N", so an id sent in another text form does not
            // match.
            if (!string.IsNullOrEmpty(schedule.BreachActionId)
                && !data.actionsData.Any(a => string.Equals(a.ActionId.Value.ToString("N"), schedule.BreachActionId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "Action {0} is not available, please check if it exists and doesn't contain Propmt expressions.", schedule.BreachActionId));
            }

            if (!string.IsNullOrEmpty(schedule.L1ActionId)
                && !data.actionsData.Any(a => string.Equals(a.ActionId.Value.ToString("N"), schedule.L1ActionId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "Action {0} is not available, please check if it exists and doesn't contain Propmt expressions.", schedule.L1ActionId));
            }

            if (!string.IsNullOrEmpty(schedule.L2ActionId)
                && !data.actionsData.Any(a => string.Equals(a.ActionId.Value.ToString("N"), schedule.L2ActionId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "Action {0} is not available, please check if it exists and doesn't contain Propmt expressions.", schedule.L2ActionId));
            }

            if (!string.IsNullOrEmpty(schedule.L3ActionId)
                && !data.actionsData.Any(a => string.Equals(a.ActionId.Value.ToString("N"), schedule.L3ActionId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "Action {0} is not available, please check if it exists and doesn't contain Propmt expressions.", schedule.L3ActionId));
            }

            // The update runs only after all four checks pass. The first failing check throws, so
            // a schedule with any unknown action is never partly saved.
            var controller = new EscalationScheduleController(this.SessionContext);
            controller.UpdateSchedule(schedule);
        }

        /// <summary>
        /// Get schedules grid tree
        /// </summary>
        /// <param name="scheduleId">scheduleId</param>
        /// <returns>grid tree data</returns>
        [WebMethod(Description = "get data for main grid", EnableSession = true)]
        public List<ScheduleGridEntity> GetSchedulesTree(string scheduleId)
        {
            this.AdminRightsAssert();
            EscalationController controller = new EscalationController(this.SessionContext);
            // The schedule id is forwarded, and the controller builds the grid tree rows.
            return controller.GetSchedulesGridTree(scheduleId);
        }

        /// <summary>
        /// Get top schedules rows
        /// </summary>
        /// <returns>top leveldata</returns>
        [WebMethod(Description = "get data for the left panel", EnableSession = true)]
        public List<string[]> GetTopLevelSchedules()
        {
            this.AdminRightsAssert();
            var controller = new EscalationScheduleController(this.SessionContext);
            List<string[]> res = new List<string[]>();
            foreach (EscalationScheduleEntity level in controller.GetTopLevelSchedules())
            {
                // Each top-level schedule becomes a pair [RecId, Name], kept in the order the
                // controller returns them.
                res.Add(new string[] { level.RecId, level.Name });
            }

            return res;
        }

        /// <summary>
        /// Get escalation schedules
        /// </summary>
        /// <returns>grid's data</returns>
        [WebMethod(EnableSession = true)]
        public object[] GetEscalationSchedules()
        {
            this.AdminRightsAssert();
            var scheduleController = new EscalationScheduleController(this.SessionContext);
            var settingController = new EscalationSettingController(this.SessionContext);

            // Top-level schedules are loaded once, and the rows array is sized to match, so index
            // i in rows and in schedules refers to the same schedule.
            List<EscalationScheduleEntity> schedules = scheduleController.GetTopLevelSchedules();
            object[] rows = new object[schedules.Count];
            for (int i = 0; i < rows.Length; i++)
            {
                // One setting lookup is made per schedule, so the number of lookups grows with the
                // number of top-level schedules.
                var setting = settingController.GetSettingById(schedules[i].SettingId, false, false);
                // The anonymous property names (id, name, table, lastModified, modifiedBy,
                // clockControlFieldName) are the keys the grid reads from each serialized row.
                rows[i] = new
                {
                    id = schedules[i].RecId,
                    name = schedules[i].Name,
                    table = schedules[i].ObjectType,
                    lastModified = setting.LastModDateTime,
                    modifiedBy = setting.LastModifiedBy,
                    clockControlFieldName = setting.ClockControlFieldName
                };
            }

            return rows;
        }

        /// <summary>
        /// Returns if a link field is used already by an existing escalation
        /// </summary>
        /// <param name="tableRef">the table name</param>
        /// <param name="linkFieldName">the link field name</param>
        /// <param name="currentSettingId">the setting id</param>
        /// <returns>name of the escalation using the link field or null if not used</returns>
        [WebMethod]
        public string GetEscalationNameThatUsesLinkField(string tableRef, string linkFieldName, string currentSettingId)
        {
            // When reached from SaveEscalationSettingAndReturnScheduleId, the rights check runs a
            // second time within the same request.
            this.AdminRightsAssert();
            var scheduleController = new EscalationScheduleController(this.SessionContext);
            var settingController = new EscalationSettingController(this.SessionContext);
            // Only top-level schedules are scanned, and the first one whose table and link field
            // match (both ordinal, case-sensitive) decides the result, even if later schedules
            // also match. If that match belongs to currentSettingId the result is null, otherwise
            // it is the schedule's FullName. For example, tables "Incident" and "incident" never
            // match each other.
            foreach (EscalationScheduleEntity schedule in scheduleController.GetTopLevelSchedules())
            {
                if (string.Equals(schedule.ObjectType, tableRef, StringComparison.Ordinal))
                {
                    EscalationSettingEntity setting = settingController.GetSettingById(schedule.SettingId, false, false);

                    if (string.Equals(setting.ObjectLinkFieldName, linkFieldName, StringComparison.Ordinal))
                    {
                        if (string.Equals(setting.RecId, currentSettingId, StringComparison.Ordinal))
                        {
                            return null;
                        }

                        return schedule.FullName;
                    }
                }
            }

            // Null means no top-level escalation on that table uses the link field, which the
            // setting save takes as permission to continue.
            return null;
        }
    }
}
