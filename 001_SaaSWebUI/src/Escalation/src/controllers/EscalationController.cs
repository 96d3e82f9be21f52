/*
 * Builds the read-only data that the escalation setting and schedule screens show, all read from
 * table metadata, validation lists, hours-of-operation (HOP) definitions and the setting and
 * schedule controllers. Every public method creates the helper controllers it needs around the
 * shared session context and opens its own connections, so the methods can be called in any order.
 * GetSettingData chains the field lists with GetTableFieldValidationListWithActions, which merges
 * a field's validation values with the clock controls saved on a setting. GetSchedulesGridTree
 * first flattens a schedule subtree with AddScheduleWithChildren, then resolves inherited level
 * settings against that flat list and formats each level's time, using the HOP helpers when a HOP
 * is assigned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.Escalation.src.controllers
{
    public partial class EscalationController
    {
        /// <summary>
        /// Session context set once by the constructor and passed to every data-layer call and
        /// helper controller this class creates.
        /// </summary>
        private DataLayer.ISessionContext context;
        /// <summary>
        /// Used by GetClockStates as both the queried table and the localization source for the
        /// State field.
        /// </summary>
        private const string ClockStateTableRef = "Bradalin_def_escalation_clock_state#";

        public EscalationController(DataLayer.ISessionContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Returns one entry per validation value, in the order GetTableValidationList gives them
        /// (sorted). A value with a saved clock control on the setting reuses that entity. Any
        /// other value gets a new entity that carries only the value and settingId. With an empty
        /// settingId the setting stays a default entity and is never loaded.
        /// </summary>
        public List<entities.EscalationClockControlEntity> GetTableFieldValidationListWithActions(string tableRef, string fieldName, string settingId)
        {
            var settingController = new EscalationSettingController(context);
            var setting = new entities.EscalationSettingEntity();
            if (!string.IsNullOrEmpty(settingId))
            {
                setting = settingController.GetSettingById(settingId, true, false);
            }

            var result = new List<entities.EscalationClockControlEntity>();
            var validationList = GetTableValidationList(tableRef, fieldName);
            foreach (var validationValue in validationList)
            {
                bool added = false;
                // Saved controls only count when the setting's clock-control field is the
                // requested field. Otherwise controls saved for another field could match by value
                // alone.
                if (setting.ClockControlFieldName == fieldName)
                {
                    foreach (var item in setting.ClockControls)
                    {
                        // The first saved control with a matching value wins, and the break keeps
                        // one entry per value.
                        if (item.ClockControlFieldValue == validationValue)
                        {
                            result.Add(item);
                            added = true;
                            break;
                        }
                    }
                }
                if (!added)
                {
                    var newItem = new entities.EscalationClockControlEntity { ClockControlFieldValue = validationValue, SettingId = settingId };
                    result.Add(newItem);
                }
            }

            return result;
        }

        /// <summary>
        /// Pre-order depth-first walk. A parent is appended before its children, so ancestors
        /// always come before their descendants in the list. rank is a local copy: siblings all get
        /// the same incremented value, e.g. a call with rank 0 fetches children with rank 1 and
        /// grandchildren with rank 2.
        /// </summary>
        private void AddScheduleWithChildren(entities.EscalationScheduleEntity schedule, List<entities.EscalationScheduleEntity> schedules, int rank, EscalationScheduleController controller)
        {
            schedules.Add(schedule);
            rank++;
            if (schedule.HasChildren)
            {
                var childSchedules = controller.GetSchedulesByParentId(schedule.RecId, rank);
                foreach (var child in childSchedules)
                {
                    AddScheduleWithChildren(child, schedules, rank, controller);
                }
            }
        }

        /// <summary>
        /// Produces one grid row per schedule in the subtree rooted at scheduleId, in tree order,
        /// with level columns formatted from the schedule whose level settings apply.
        /// </summary>
        public List<entities.ScheduleGridEntity> GetSchedulesGridTree(string scheduleId)
        {
            var rows = new List<entities.ScheduleGridEntity>();
            var controller = new EscalationScheduleController(context);
            var scheduleEntity = controller.GetScheduleById(scheduleId);
            var schedules = new List<entities.EscalationScheduleEntity>();
            AddScheduleWithChildren(scheduleEntity, schedules, 0, controller);

            // One connection serves the HOP list and every HOP definition read inside the loop.
            using (var cnn = new DataLayer.Connection(context))
            {
                var hopList = DataLayer.HOPdatabase.GetHopList(cnn);
                var businessObjects = GetBusinessObjectsByName();
                foreach (var scheduleRow in schedules)
                {
                    var scheduleGridEntity = new entities.ScheduleGridEntity()
                    {
                        Rank = scheduleRow.Rank,
                        Id = scheduleRow.RecId,
                        ParentId = scheduleRow.ParentId,
                        ObjectType = scheduleRow.ObjectType,
                        Name = scheduleRow.Name,
                        SettingId = scheduleRow.SettingId,
                        InheritLevels = scheduleRow.InheritLevels,
                        InheritBreach = scheduleRow.InheritBreach,
                        IsActive = scheduleRow.IsActive,
                        HasChildren = scheduleRow.HasChildren
                    };

                    if (scheduleRow.IsActive)
                    {
                        var currentLevelsSettings = scheduleRow;
                        // Climbs from this row through parents while InheritLevels is set. The
                        // loop stops at the first schedule that defines its own L1–L3 settings, or
                        // at a root. Parents are looked up only in the flattened subtree list.
                        while (currentLevelsSettings.InheritLevels && currentLevelsSettings.ParentId != null)
                        {
                            // Detects a schedule that names itself as parent, which would
                            // otherwise loop here forever.
                            if (currentLevelsSettings.ParentId == currentLevelsSettings.RecId)
                            {
                                throw new ApplicationException("Cycle dependency found.");
                            }
                            currentLevelsSettings = schedules.First(s => s.RecId == currentLevelsSettings.ParentId);
                        }

                        // Time shows the formatted TotalTime unless a breach date-time field
                        // drives the deadline. In that case the row shows the localized
                        // "Controlled by " prefix plus the field name.
                        scheduleGridEntity.Time = string.IsNullOrEmpty(scheduleRow.BreachDateTimeFieldName) ? EscalationHelper.FormatTime(scheduleRow.TotalTime) : S._S("Controlled by ") + scheduleRow.BreachDateTimeFieldName;
                        var schedule = scheduleRow;
                        var lhopList = hopList.Where(hop => hop.id == schedule.HOPId);
                        // lhopList is a deferred query. It is only enumerated by First after
                        // Exists has confirmed a match.
                        bool hopExists = hopList.Exists(hop => hop.id == schedule.HOPId);

                        // With no breach field, the level times are derived from TotalTime. With a
                        // HOP, the total is first mapped onto the HOP working-day length. Without
                        // a HOP, a 1440-minute day is used.
                        if (string.IsNullOrEmpty(scheduleRow.BreachDateTimeFieldName))
                        {
                            if (hopExists)
                            {
                                var hop = lhopList.First();
                                scheduleGridEntity.HOP = hop.name;
                                var hopDef = DataLayer.HOPdatabase.GetDef(hop.id, cnn);
                                // Example: a HOP event from 09:00 to 17:00 gives hopDuration 480.
                                // A TotalTime of 1500 minutes becomes hopTime 540, i.e. one HOP
                                // day plus 60 minutes.
                                int hopDuration = (int)GetHOPDuration(hopDef);
                                int hopTime = ConvertToHOPDuration(hopDef, scheduleRow.TotalTime);
                                scheduleGridEntity.Level1 = currentLevelsSettings.L1On ? EscalationHelper.FormatLevelStr(hopTime, currentLevelsSettings.L1Percentage, hopDuration) : "-";
                                scheduleGridEntity.Level2 = currentLevelsSettings.L2On ? EscalationHelper.FormatLevelStr(hopTime, currentLevelsSettings.L2Percentage, hopDuration) : "-";
                                scheduleGridEntity.Level3 = currentLevelsSettings.L3On ? EscalationHelper.FormatLevelStr(hopTime, currentLevelsSettings.L3Percentage, hopDuration) : "-";
                            }
                            else
                            {
                                // Without a valid HOP, each day counts as a full 24 × 60 = 1440
                                // minutes.
                                scheduleGridEntity.Level1 = currentLevelsSettings.L1On ? EscalationHelper.FormatLevelStr(scheduleRow.TotalTime, currentLevelsSettings.L1Percentage, 24 * 60) : "-";
                                scheduleGridEntity.Level2 = currentLevelsSettings.L2On ? EscalationHelper.FormatLevelStr(scheduleRow.TotalTime, currentLevelsSettings.L2Percentage, 24 * 60) : "-";
                                scheduleGridEntity.Level3 = currentLevelsSettings.L3On ? EscalationHelper.FormatLevelStr(scheduleRow.TotalTime, currentLevelsSettings.L3Percentage, 24 * 60) : "-";
                            }
                        }
                        else
                        {
                            if (hopExists)
                            {
                                var hop = lhopList.First();
                                scheduleGridEntity.HOP = hop.name;
                            }

                            // When a breach field sets the deadline there is no fixed total to
                            // scale, so only the configured percentages are shown.
                            scheduleGridEntity.Level1 = currentLevelsSettings.L1On ? currentLevelsSettings.L1Percentage + "%" : "-";
                            scheduleGridEntity.Level2 = currentLevelsSettings.L2On ? currentLevelsSettings.L2Percentage + "%" : "-";
                            scheduleGridEntity.Level3 = currentLevelsSettings.L3On ? currentLevelsSettings.L3Percentage + "%" : "-";
                        }

                    }
                    else
                    {
                        // Inactive schedules show N/A in every computed column, and inheritance is
                        // not resolved for them.
                        scheduleGridEntity.HOP = "N/A";
                        scheduleGridEntity.Time = "N/A";
                        scheduleGridEntity.Level1 = "N/A";
                        scheduleGridEntity.Level2 = "N/A";
                        scheduleGridEntity.Level3 = "N/A";
                    }

                    // Rows whose ObjectType is not a key in the lookup keep TableRef unset.
                    if (businessObjects.ContainsKey(scheduleRow.ObjectType))
                    {
                        scheduleGridEntity.TableRef = businessObjects[scheduleRow.ObjectType];
                    }

                    rows.Add(scheduleGridEntity);
                }

                return rows;
            }
        }

        /// <summary>
        /// Length in minutes of the first recurring event of the HOP's first schedule, which
        /// requires at least one schedule. A zero or negative span, e.g. an end time equal to the
        /// start, falls back to 1440.
        /// </summary>
        private static long GetHOPDuration(DataLayer.HOPdefinition hopDef)
        {
            var recEventsDuration = hopDef.Schedules[0].RecurringEvent.DTEnd - hopDef.Schedules[0].RecurringEvent.DTStart;
            long HOPDurationInMinutes = (long)recEventsDuration.TotalMinutes;
            if (HOPDurationInMinutes <= 0)
            {
                HOPDurationInMinutes = 24 * 60;
            }
            return HOPDurationInMinutes;
        }

        /// <summary>
        /// Maps a total given in 24-hour days onto HOP days. Each whole calendar day becomes one
        /// HOP-day length. Because factor × H + remainder % H equals the remainder, the sub-day
        /// remainder is kept as is. Example, H = 480: 600 minutes gives 0 × 480 + 600 = 600, and
        /// 3000 minutes gives 2 × 480 + 120 = 1080.
        /// </summary>
        private static int ConvertToHOPDuration(DataLayer.HOPdefinition hopDef, int specifiedTimeInMinutes)
        {
            var recEventsDuration = hopDef.Schedules[0].RecurringEvent.DTEnd - hopDef.Schedules[0].RecurringEvent.DTStart;
            long HOPDurationInMinutes = (long)recEventsDuration.TotalMinutes;
            if (HOPDurationInMinutes <= 0)
            {
                HOPDurationInMinutes = 24 * 60;
            }

            long wholeDays = specifiedTimeInMinutes / (24 * 60);
            long remainderTimeInMins = specifiedTimeInMinutes % (24 * 60);
            long factor = remainderTimeInMins / HOPDurationInMinutes;
            long wholeDaysInHOP = wholeDays + factor;
            long remainderTimeInHOPMins = remainderTimeInMins % HOPDurationInMinutes;
            return (int)(wholeDaysInHOP * HOPDurationInMinutes + remainderTimeInHOPMins);
        }

        /// <summary>
        /// Returns the fields still free for a new child level, plus the field and values already
        /// chosen by the existing children. Validation and boolean fields are offered, minus those
        /// used by the schedule chain and the setting's own clock-control field.
        /// </summary>
        public entities.LevelData GetLevelData(string scheduleId)
        {
            var levelData = new entities.LevelData();
            var scheduleController = new EscalationScheduleController(context);
            var settingController = new EscalationSettingController(context);
            var availableFields = new List<Array>();
            var escalationSchedule = scheduleController.GetScheduleById(scheduleId);
            var setting = settingController.GetSettingById(escalationSchedule.SettingId, false, false);
            // A deleted schedule comes back with an empty RecId. The setting lookup above has
            // already run with its SettingId by this point.
            if (string.IsNullOrEmpty(escalationSchedule.RecId))
            {
                throw new Exception("The schedule was deleted. Please reload data.");
            }
            var tableRef = GetTableRefByDesignerName(escalationSchedule.ObjectType);
            var tableMetaData = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
            var validatedFields = EscalationHelper.GetFieldsWithValidationValues(tableMetaData);
            validatedFields.AddRange(EscalationHelper.GetBooleanFields(tableMetaData));
            validatedFields.Sort();
            var usedFieldsByCurrentSchedule = scheduleController.GetUsedFields(scheduleId);
            usedFieldsByCurrentSchedule.Add(setting.ClockControlFieldName);
            foreach (var validatedField in validatedFields)
            {
                if (!usedFieldsByCurrentSchedule.Contains(validatedField))
                {
                    availableFields.Add(new[] { validatedField });
                }
            }

            // Children of one schedule split on a single field, so the first child's FieldName is
            // reported and every child's FieldValue is collected.
            var children = scheduleController.GetSchedulesByParentId(scheduleId, 0);
            var selectedValues = new List<string>();
            if (children.Count > 0)
            {
                levelData.SelectedField = children[0].FieldName;
                foreach (var child in children)
                {
                    selectedValues.Add(child.FieldValue);
                }
            }

            levelData.AvailableFields = availableFields;
            levelData.SelectedValues = selectedValues;
            return levelData;
        }

        /// <summary>
        /// Names of the fields not hidden from the UI, sorted by name. If the table metadata is
        /// null, the result is an empty list.
        /// </summary>
        public List<string> GetTableFields(string tableRef)
        {
            var tableMD = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
            List<string> validationFields = new List<string>();
            if (tableMD != null)
            {
                validationFields = tableMD.Fields.Values.Where(field => !field.HideFromUI).OrderBy(field => field.FieldName).Select(field => field.FieldName).ToList();
            }

            return validationFields;
        }

        public List<Array> GetTableFieldsArray(string tableRef)
        {
            var list = GetTableFields(tableRef);
            return EscalationHelper.WrapStringInArray(list);
        }

        /// <summary>
        /// Merges the fields that have validation lists with the boolean fields and sorts them, the
        /// same set GetLevelData and GetBusinessObjects test.
        /// </summary>
        private List<string> GetTableValidationFields(string tableRef)
        {
            var tableMD = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
            List<string> validationFields = EscalationHelper.GetFieldsWithValidationValues(tableMD);
            validationFields.AddRange(EscalationHelper.GetBooleanFields(tableMD));
            validationFields.Sort();
            return validationFields;
        }

        /// <summary>
        /// Sorted names of the fields whose link points to the escalation watch table. If the table
        /// metadata is null, the result is empty.
        /// </summary>
        private List<string> GetTableLinkFields(string tableRef)
        {
            var tableMD = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
            var linkFields = new List<string>();
            if (tableMD != null)
            {
                foreach (var field in tableMD.Fields.Values)
                {
                    if (field.Link != null && field.Link.LinkTableRef == "Bradalin_data_escalation_watch#")
                    {
                        linkFields.Add(field.FieldName);
                    }
                }
            }

            linkFields.Sort();
            return linkFields;
        }

        /// <summary>
        /// BusinessObjects is always filled with all non-system objects. Setting, FieldsData and
        /// the validation list are filled only when a settingId is given.
        /// </summary>
        public entities.SettingData GetSettingData(string settingId)
        {
            var settingData = new entities.SettingData();
            var settingController = new EscalationSettingController(context);
            settingData.BusinessObjects = EscalationHelper.WrapStringInArray(GetBusinessObjects(false));
            if (!string.IsNullOrEmpty(settingId))
            {
                settingData.Setting = settingController.GetSettingById(settingId, true, true);
                // A deleted setting is detected by an empty RecId, and a missing business object
                // by an empty TableRef. Each throws before any field data is read.
                if (string.IsNullOrEmpty(settingData.Setting.RecId))
                {
                    throw new Exception("Record was deleted. Please reload data.");
                }
                if (string.IsNullOrEmpty(settingData.Setting.TableRef))
                {
                    throw new Exception(S._S("The business object '{0}' that the escalation setting runs on does not exist.", settingData.Setting.ObjectType));
                }
                settingData.FieldsData = GetFiledsData(settingData.Setting.TableRef);
                settingData.ValidationListWithActions = GetTableFieldValidationListWithActions(settingData.Setting.TableRef, settingData.Setting.ClockControlFieldName, settingData.Setting.RecId);
            }

            return settingData;
        }

        /// <summary>
        /// Bundles all, validation and link field names of one table, each wrapped by the helper
        /// into the array form the UI expects.
        /// </summary>
        public entities.TableFields GetFiledsData(string tableRef)
        {
            var fieldsData = new entities.TableFields
            {
                AllFields = EscalationHelper.WrapStringInArray(GetTableFields(tableRef)),
                ValidationFields = EscalationHelper.WrapStringInArray(GetTableValidationFields(tableRef)),
                LinkFields = EscalationHelper.WrapStringInArray(GetTableLinkFields(tableRef))
            };

            return fieldsData;
        }

        /// <summary>
        /// Maps each clock state RecId to its State text.
        /// </summary>
        public Dictionary<string, string> GetClockStates()
        {
            Dictionary<string, string> clockStates = new Dictionary<string, string>();
            using (DataLayer.IConnection cnn = new DataLayer.Connection(context))
            {
                DataLayer.ObjectQuery query = new DataLayer.ObjectQuery(context);
                query.Connection = cnn;
                DataLayer.ObjectField recIdField = query.AddField(ClockStateTableRef, "RecId");
                // Localized State fields are used when AddLocalizedFields reports success,
                // otherwise the plain field. Either way the value is read by the qualified State
                // name below.
                if (!query.AddLocalizedFields(ClockStateTableRef, ClockStateTableRef, "State"))
                {
                    query.AddField(ClockStateTableRef, "State");
                }

                foreach (DataLayer.Record rec in query)
                {
                    clockStates.Add((string)rec.of[recIdField], (string)rec.tf["Bradalin_def_escalation_clock_state.State"]);
                }
            }

            return clockStates;
        }

        /// <summary>
        /// Returns the sorted values a field can take. A validated field yields the distinct
        /// display values from its validation table, and a boolean field without a validator yields
        /// "False" and "True". Any other field, or a validator whose display value does not resolve
        /// to another record, yields an empty list.
        /// </summary>
        public List<string> GetTableValidationList(string tableRef, string fieldName)
        {
            MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMD = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
            MetaDataDefinition.Revisions.R1.ReadOnly.IValidatedFieldMetaData fieldMD;
            string displayValueTableManager = null;
            string displayValueTableView = null;
            tableMD.ValidatedFields.TryGetValue(fieldName, out fieldMD);
            if (fieldMD == null)
            {
                MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData fieldMd;
                tableMD.Fields.TryGetValue(fieldName, out fieldMd);
                if (fieldMd != null && fieldMd.DataType == MetaDataDefinition.DBDataType.Boolean)
                {
                    return new List<string>() { "False", "True" };
                }

                return new List<string>();
            }
            MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition validator;
            validator = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(fieldMD.ValidatorRef, context);
            displayValueTableManager = DataLayer.FieldRefOrigin.ToOtherRecord(validator.DisplayValue?.FieldRef);
            displayValueTableView = validator.TableRef;

            var keyValues = new List<string>();

            if (displayValueTableManager != null)
            {
                using (DataLayer.IConnection cnn = new DataLayer.Connection(context))
                {
                    DataLayer.ObjectQuery query = new DataLayer.ObjectQuery(context);
                    query.Connection = cnn;
                    query.Distinct = true;
                    query.AddTable(displayValueTableView);
                    // The display field is added relative to the first table's key, and Distinct
                    // removes repeated display values.
                    DataLayer.ObjectField displayField = query.AddField(null, displayValueTableManager, query.FirstTable.TableKey);

                    foreach (DataLayer.Record rec in query)
                    {
                        keyValues.Add(rec.of[displayField].GetValue().ToString());
                    }
                }
            }
            keyValues.Sort();
            return keyValues;
        }

        /// <summary>
        /// Gathers everything the schedule dialog needs: the schedule, its setting with clock
        /// controls, all HOPs, the table's actions and its date-time fields.
        /// </summary>
        public entities.ScheduleDialogData GetEscalationScheduleDataAll(string scheduleId)
        {
            var scheduleDialogData = new entities.ScheduleDialogData();
            var scheduleController = new EscalationScheduleController(context);
            var settingController = new EscalationSettingController(context);
            var scheduleData = scheduleController.GetScheduleById(scheduleId);
            scheduleDialogData.scheduleData = scheduleData;
            var settings = settingController.GetSettingById(scheduleData.SettingId, false, true);
            scheduleDialogData.clockControl = settings;
            using (DataLayer.IConnection cnn = new DataLayer.Connection(context))
            {
                scheduleDialogData.hopData = DataLayer.HOPdatabase.GetHopList(cnn);
            }
            // Action types TemplateItem and UIAction are excluded (case-insensitive), and the rest
            // are sorted by name.
            scheduleDialogData.actionsData = ActionController.GetActionsList(settings.TableRef, string.Empty, context, true, true)
                .Where(a => !string.Equals(a.ActionType, "TemplateItem", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(a.ActionType, "UIAction", StringComparison.OrdinalIgnoreCase)
                ).OrderBy(a => a.Name).ToList();
            scheduleDialogData.dateTimeFields = GetDateTimeFields(settings.TableRef);
            return scheduleDialogData;
        }

        /// <summary>
        /// Maps TableRef to DesignerName for every row of the table definitions, read in
        /// DesignerName order.
        /// </summary>
        public Dictionary<string, string> GetAllBusinessObjects()
        {
            Dictionary<string, string> businessObjects = new Dictionary<string, string>();
            using (var cnn = new DataLayer.Connection(context))
            {
                var query = new DataLayer.Query();
                query.AddTable(new DataLayer.QuerySyntax.Table("Bradalin_def_tables"));
                query.AddFields(nameof(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData.TableRef), nameof(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData.DesignerName));
                query.AddOrderBy(r => r.tf["DesignerName"]);
                query.Connection = cnn;

                foreach (DataLayer.Record rec in query)
                {
                    businessObjects.Add((string)rec.tf["TableRef"], (string)rec.tf["DesignerName"]);
                }
            }

            return businessObjects;
        }

        /// <summary>
        /// Both branches skip system objects and take them in DesignerName order. With
        /// onlyWithValidations set, an object is kept only if it has at least one validation-list
        /// or boolean field, which requires loading full metadata for each object.
        /// </summary>
        public Dictionary<string, string> GetBusinessObjects(bool onlyWithValidations)
        {
            var businessObjects = new Dictionary<string, string>();
            if (onlyWithValidations)
            {
                var tableMDList = DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(context)
                    .Where(bo => !bo.System)
                    .OrderBy(bo => bo.DesignerName).ToList();
                foreach (var tableMD in tableMDList)
                {
                    var validationCommonFields = EscalationHelper.GetFieldsWithValidationValues(tableMD);
                    validationCommonFields.AddRange(EscalationHelper.GetBooleanFields(tableMD));
                    if (validationCommonFields.Count > 0)
                    {
                        businessObjects.Add(tableMD.TableRef, tableMD.DesignerName);
                    }
                }
            }
            else
            {
                // Without filtering, brief metadata carries the TableRef and DesignerName needed
                // here.
                var tableMDBriefList = DataLayer.Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief>(context)
                    .Where(bo => !bo.System)
                    .OrderBy(bo => bo.DesignerName).ToList();
                foreach (var tableMD in tableMDBriefList)
                {
                    businessObjects.Add(tableMD.TableRef, tableMD.DesignerName);
                }
            }

            return businessObjects;
        }

        /// <summary>
        /// The list starts with a "None" entry with a null key, so the UI can choose no field. It
        /// is followed by each non-system DateTime field as a field-name/display-name pair. A table
        /// with no metadata throws ArgumentException.
        /// </summary>
        private object[] GetDateTimeFields(string tableRef)
        {
            var tableMetadata = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
            if (tableMetadata == null)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Object {0} doesn't exist.", tableRef));
            }

            List<object> dateTimeFields = new List<object> { new KeyValueArray<object, string>(null, "None") };
            dateTimeFields.AddRange(tableMetadata.Fields.Where(f => f.Value.DataType == MetaDataDefinition.DBDataType.DateTime && !f.Value.System)
                  .Select(f => new KeyValueArray<string, string>(f.Key, f.Value.DisplayName)).OfType<object>());
            return dateTimeFields.ToArray();
        }
    }
}
