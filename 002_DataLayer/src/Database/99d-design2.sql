-- 99d-design2.sql: metadata the designer's jobs read that no file made.
-- The synchronised-data settings of a business object (TableSettingsController, BusinessObjectAPI.asmx Create/UpdateTableSettings,
-- MarkAllSynchronizedDataAsStale; MetadataUtils.GetTableSettings), one row per TableRef.
CREATE TABLE IF NOT EXISTS frs_def_table_settings (
    tableref citext PRIMARY KEY,
    synchronizeddatatimetolive int,
    synchronizeddatarefreshinterval int,
    lastsynchronizeddataresetdatetime timestamp,
    lastmodified timestamp,
    modifiedby citext
);
CREATE OR REPLACE VIEW bradalin_def_table_settings AS SELECT * FROM frs_def_table_settings;

-- The default permissions' groups (AppDesign.asmx GetDefaultPermission, UpdateDefaultPermission, GetDefaultPermissionById): a
-- top-level tab and the business objects it gives, comma separated; "Default Objects" is not changed by the console.
CREATE TABLE IF NOT EXISTS frs_def_default_permission (
    topleveltab citext PRIMARY KEY,
    tablerefs citext
);
INSERT INTO frs_def_default_permission (topleveltab, tablerefs) VALUES
    ('Default Objects', 'Profile#Employee,OrganizationalUnit#,FRS_Knowledge#Document'),
    ('Incident', 'Incident#,Task#Assignment'),
    ('Problem', 'Problem#'),
    ('Change', 'Change#,Task#Assignment'),
    ('Service Request', 'ServiceReq#')
ON CONFLICT (topleveltab) DO NOTHING;

-- The role object under its second name: the first commit names it Frs_def_role# (sign-in, self-registration, setup) and
-- Bradalin_def_role# (AppDesign.asmx PreDeleteRole, IPCMService.asmx role assignment, the OBTATEC integration, FormService),
-- both over the one role table (bradalin_def_role is a view of frs_def_role); the employee reaches it under both names, over
-- the one link table of role assignments.
-- ObjectTransaction's check of who may grant a role reads the role table under the object's name (a plain query of
-- Bradalin_def_role#, a legal T-SQL name; the database stand-in quotes it).
CREATE OR REPLACE VIEW "bradalin_def_role#" AS SELECT * FROM frs_def_role;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, issystem, definition, lastmodified, modifiedby)
SELECT 'Bradalin_def_role#', 'Bradalin_def_role', 'Bradalin_def_role', displayname, issystem,
    (definition::jsonb || '{"Id":"Bradalin_def_role#","TableRef":"Bradalin_def_role#","TableName":"Bradalin_def_role","DesignerName":"Bradalin_def_role"}')::text,
    lastmodified, modifiedby
FROM frs_def_tables WHERE tableref = 'Frs_def_role#'
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT 'Bradalin_def_role#', (definition::jsonb || '{"Id":"Bradalin_def_role#","TableRef":"Bradalin_def_role#"}')::text, lastmodified, modifiedby
FROM frs_def_rules WHERE tableref = 'Frs_def_role#'
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_permissions (tableref, definition, lastmodified, modifiedby)
SELECT 'Bradalin_def_role#', (definition::jsonb || '{"TableRef":"Bradalin_def_role#"}')::text, lastmodified, modifiedby
FROM frs_def_permissions WHERE tableref = 'Frs_def_role#'
ON CONFLICT (tableref) DO NOTHING;
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships,Bradalin_def_role#.}',
    definition::jsonb -> 'Relationships' -> 'Frs_def_role#.')::text
WHERE tableref = 'Profile#Employee' AND definition::jsonb -> 'Relationships' ? 'Frs_def_role#.'
    AND NOT definition::jsonb -> 'Relationships' ? 'Bradalin_def_role#.';

-- The branding settings of the ITSM application and the login page for every role (RoleId Default), whose definitions
-- css/dynamic/CustomStyleGenerator.ashx and LoginStylesGenerator/GenerateCssFromSetting turn into the tenant's stylesheets (the ITSM
-- colours as #RRGGBBAA, as the ITSM style generator reads them).
INSERT INTO frs_def_styling (recid, definition, applicationid, roleid, orgunitid, lastmodified, modifiedby) VALUES
    ('99D00000000000000000000000000001', '{"theme-color":"#262626FF","theme-background-color":"#F2F2F2FF","theme-link-color":"#1F6FA8FF"}',
        'ITSM', 'Default', NULL, '2026-01-01 00:00:00', 'Admin'),
    ('99D00000000000000000000000000002', '{"login-background-color":"#1F3A5F","login-button-color":"#1F6FA8","login-text-color":"#FFFFFF"}',
        'Login', 'Default', NULL, '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (recid) DO NOTHING;

-- The bot's question library of incidents (api/rest/Config/GetBotQuestionLibrary/Incident reads
-- dallelix_MicrosoftTeams<object>QuestionLibrary#): a question asked for an Incident field, named by its display name and validated
-- by the list of the fields the bot may ask about (dallelix_MicrosoftTeamsIncidentQuestionField#).
CREATE TABLE IF NOT EXISTS dallelix_microsoftteamsincidentquestionfield (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    name citext
);
INSERT INTO dallelix_microsoftteamsincidentquestionfield (recid, name) VALUES
    ('99D00000000000000000000000000011', 'Subject'), ('99D00000000000000000000000000012', 'Symptom'),
    ('99D00000000000000000000000000013', 'Status'), ('99D00000000000000000000000000014', 'Priority'),
    ('99D00000000000000000000000000015', 'Category'), ('99D00000000000000000000000000016', 'Impact'),
    ('99D00000000000000000000000000017', 'Urgency')
ON CONFLICT (recid) DO NOTHING;
CREATE TABLE IF NOT EXISTS dallelix_microsoftteamsincidentquestionlibrary (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    fieldname citext,
    customquestion citext
);
INSERT INTO dallelix_microsoftteamsincidentquestionlibrary (recid, createdby, createddatetime, lastmodby, lastmoddatetime, fieldname, customquestion) VALUES
    ('99D00000000000000000000000000021', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Subject', 'What is the problem in a few words?'),
    ('99D00000000000000000000000000022', 'Admin', '2026-01-01 00:01:00', 'Admin', '2026-01-01 00:01:00', 'Priority', 'How urgent is it for you, from 1 to 5?')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t, n, n, d, (catalog2_tabledef(t, n, d, f::jsonb, '{}')::jsonb || v::jsonb)::text, '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('dallelix_MicrosoftTeamsIncidentQuestionField#', 'dallelix_MicrosoftTeamsIncidentQuestionField', 'Incident question field',
        '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],["Name","Text",100]]',
        '{"DisplayFieldRef":"Name"}'),
    ('dallelix_MicrosoftTeamsIncidentQuestionLibrary#', 'dallelix_MicrosoftTeamsIncidentQuestionLibrary', 'Incident question library',
        '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],["FieldName","Text",100],["CustomQuestion","Text",1000]]',
        '{"DisplayFieldRef":"CustomQuestion","ValidatedFields":{"FieldName":{"ValidatorRef":"99D00000000000000000000000000031","IsStateTransition":false}}}')
) o(t, n, d, f, v)
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_validation_lists (recid, name, tableref, lastmoddatetime, lastmodby, definition, lastmodified, modifiedby)
SELECT id, 'MicrosoftTeamsIncidentQuestionFields', 'dallelix_MicrosoftTeamsIncidentQuestionField#', '2026-01-01 00:00:00', 'Admin',
    jsonb_build_object('Id', id, 'RecId', id, 'Name', 'MicrosoftTeamsIncidentQuestionFields', 'TableRef', 'dallelix_MicrosoftTeamsIncidentQuestionField#',
    'DisplayName', 'Incident question fields', 'Description', 'The incident fields the bot asks about',
    'DisplayValue', jsonb_build_object('Id', 'Name', 'Name', 'Name', 'FieldRef', 'Name', 'Header', 'Name'),
    'StoreValue', jsonb_build_object('Id', 'Name', 'Name', 'Name', 'FieldRef', 'Name', 'Header', 'Name'),
    'SortField', jsonb_build_object('Id', 'Name', 'Name', 'Name', 'FieldRef', 'Name', 'Header', 'Name'), 'Sort', 'ASC',
    'Query', '[]'::jsonb, 'Source', 'Bo', 'Translated', false, 'AutoSelectSingleValue', false, 'SkipConstraintCondition', false,
    'IsBradalinOwned', false, 'IsFrsOwned', false, 'LastModified', '0001-01-01T00:00:00Z', 'Revision', 0, 'TenantMetaRevision', 0)::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('99D00000000000000000000000000031')) l(id)
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT tableref, jsonb_build_object('Id', tableref, 'TableRef', tableref, 'Revision', 0, 'LastModified', '0001-01-01T00:00:00Z', 'AutoFill', '{}'::jsonb,
    'BeforeSaveValues', '[]'::jsonb, 'DefaultValues', '[]'::jsonb, 'ReadOnlyExpressions', '{}'::jsonb, 'RequiredExpressions', '{}'::jsonb,
    'RegExValidationRules', '{}'::jsonb, 'ReadOnlyDisabled', '{}'::jsonb, 'RequiredDisabled', '{}'::jsonb, 'ReadOnlyStrict', '{}'::jsonb,
    'ValidationOnSave', '[]'::jsonb, 'TenantMetaRevision', 0)::text, '2026-01-01 00:00:00', 'Admin'
FROM frs_def_tables WHERE tableref LIKE 'dallelix_MicrosoftTeamsIncidentQuestion%'
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY(SELECT tableref::text FROM frs_def_tables WHERE tableref LIKE 'dallelix_MicrosoftTeamsIncidentQuestion%'));
