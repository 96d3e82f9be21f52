-- 97-schedules.sql: the business object of the schedule entries (the scheduleentry table of 90-workflowops.sql), which no file made:
-- Services/ScheduleService.asmx GetScheduleDataByParentId, AppSetup/Services/SchedulingService.asmx GetValidationData and
-- IntegrationController.GetScheduleGrid (AdminAPI.asmx IntegrationGetScheduleGrid) answered "Object reference not set" or null.
-- ScheduleEntry# is a group object (type selector ScheduleEntryType) with the members ScheduleEntry#DailySchedule, #WeeklySchedule,
-- #MonthlySchedule and #YearlySchedule; a monthly entry picks its week and weekday, a yearly one also its month, from the
-- validation lists of WeekNumber#, WeekDays# and MonthName# (15-escalation.sql), keeping the list record's RecId in <field>_Valid as
-- Status does in Status_Valid. Each object has an empty rule record and all rights.
ALTER TABLE scheduleentry ADD COLUMN IF NOT EXISTS weeknumber_valid citext, ADD COLUMN IF NOT EXISTS weekday_valid citext,
    ADD COLUMN IF NOT EXISTS monthnumber_valid citext;
WITH f(n, t, l) AS (VALUES ('RecId', 'Text', 32), ('CreatedBy', 'Text', 254), ('CreatedDateTime', 'DateTime', 0), ('LastModBy', 'Text', 254),
        ('LastModDateTime', 'DateTime', 0), ('ScheduleEntryType', 'Text', 50), ('Name', 'Text', 254), ('StartTime', 'DateTime', 0),
        ('EndTime', 'DateTime', 0), ('StartDate', 'DateTime', 0), ('EndDate', 'DateTime', 0), ('NoEndDate', 'Boolean', 0),
        ('AllDayEvent', 'Boolean', 0), ('RecurEvery', 'Integer', 0), ('Sunday', 'Boolean', 0), ('Monday', 'Boolean', 0), ('Tuesday', 'Boolean', 0),
        ('Wednesday', 'Boolean', 0), ('Thursday', 'Boolean', 0), ('Friday', 'Boolean', 0), ('Saturday', 'Boolean', 0), ('DayNumber', 'Integer', 0),
        ('WeekNumber', 'Integer', 0), ('WeekNumberDisplay', 'Text', 50), ('MonthNumber', 'Integer', 0), ('MonthNumberDisplay', 'Text', 50),
        ('WeekDay', 'Integer', 0), ('WeekDayDisplay', 'Text', 50), ('UseMethod1', 'Boolean', 0), ('UseMethod2', 'Boolean', 0),
        ('ParentLink_RecID', 'Text', 32), ('ParentLink_Category', 'Text', 50), ('WeekNumber_Valid', 'Text', 32), ('WeekDay_Valid', 'Text', 32),
        ('MonthNumber_Valid', 'Text', 32)),
    v(field, id) AS (VALUES ('WeekNumber', '97000000000000000000000000000001'), ('WeekDay', '97000000000000000000000000000002'),
        ('MonthNumber', '97000000000000000000000000000003')),
    m(sub, validated) AS (VALUES ('', ARRAY['WeekNumber', 'WeekDay', 'MonthNumber']), ('DailySchedule', ARRAY[]::text[]),
        ('WeeklySchedule', ARRAY[]::text[]), ('MonthlySchedule', ARRAY['WeekNumber', 'WeekDay']),
        ('YearlySchedule', ARRAY['WeekNumber', 'WeekDay', 'MonthNumber']))
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'ScheduleEntry#' || sub, 'ScheduleEntry', coalesce(nullif(sub, ''), 'ScheduleEntry'), coalesce(nullif(sub, ''), 'Schedule Entry'),
    (catalog2_tabledef('ScheduleEntry#' || sub, 'ScheduleEntry', coalesce(nullif(sub, ''), 'Schedule Entry'),
        (SELECT jsonb_agg(jsonb_build_array(n, t, l)) FROM f), '{}')::jsonb || jsonb_build_object('DesignerName', coalesce(nullif(sub, ''), 'ScheduleEntry'),
        'TypeSelectorFieldRef', 'ScheduleEntryType', 'DisplayFieldRef', 'Name', 'ValidatedFields', (SELECT coalesce(jsonb_object_agg(field,
            jsonb_build_object('ValidatorRef', id, 'IsStateTransition', false, 'ValidatedIdFieldRef', field || '_Valid')), '{}') FROM v WHERE field = ANY (validated)))
        || CASE WHEN sub = '' THEN '{}'::jsonb ELSE jsonb_build_object('SubtypeName', sub) END)::text,
    '2026-01-01 00:00:00', 'Admin'
FROM m
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_validation_lists (recid, name, tableref, lastmoddatetime, lastmodby, definition, lastmodified, modifiedby)
SELECT id, name, tableref, '2026-01-01 00:00:00', 'Admin', jsonb_build_object('Id', id, 'RecId', id, 'Name', name, 'TableRef', tableref,
    'DisplayName', display, 'Description', display || ' of a schedule entry', 'DisplayValue', jsonb_build_object('Id', shown, 'Name', shown,
    'FieldRef', shown, 'Header', shown), 'StoreValue', jsonb_build_object('Id', stored, 'Name', stored, 'FieldRef', stored, 'Header', stored),
    'SortField', jsonb_build_object('Id', stored, 'Name', stored, 'FieldRef', stored, 'Header', stored), 'Sort', 'ASC', 'Query', '[]'::jsonb,
    'Source', 'Bo', 'Translated', false, 'AutoSelectSingleValue', false, 'SkipConstraintCondition', false, 'IsBradalinOwned', false,
    'IsFrsOwned', false, 'LastModified', '0001-01-01T00:00:00Z', 'Revision', 0, 'TenantMetaRevision', 0)::text, '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('97000000000000000000000000000001', 'ScheduleWeekNumber', 'WeekNumber#', 'Week of the month', 'WeekDisplay', 'WeekNumber'),
    ('97000000000000000000000000000002', 'ScheduleWeekDay', 'WeekDays#', 'Day of the week', 'WeekDayDisplay', 'WeekDay'),
    ('97000000000000000000000000000003', 'ScheduleMonthName', 'MonthName#', 'Month', 'MonthName', 'MonthNumber')) l(id, name, tableref, display, shown, stored)
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT tableref, jsonb_build_object('Id', tableref, 'TableRef', tableref, 'Revision', 0, 'LastModified', '0001-01-01T00:00:00Z', 'AutoFill', '{}'::jsonb,
    'BeforeSaveValues', '[]'::jsonb, 'DefaultValues', '[]'::jsonb, 'ReadOnlyExpressions', '{}'::jsonb, 'RequiredExpressions', '{}'::jsonb,
    'RegExValidationRules', '{}'::jsonb, 'ReadOnlyDisabled', '{}'::jsonb, 'RequiredDisabled', '{}'::jsonb, 'ReadOnlyStrict', '{}'::jsonb,
    'ValidationOnSave', '[]'::jsonb, 'TenantMetaRevision', 0)::text, '2026-01-01 00:00:00', 'Admin'
FROM frs_def_tables WHERE tableref LIKE 'ScheduleEntry#%'
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY(SELECT tableref::text FROM frs_def_tables WHERE tableref LIKE 'ScheduleEntry#%'));
