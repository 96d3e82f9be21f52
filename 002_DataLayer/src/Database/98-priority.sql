-- 98-priority.sql: the incident priorities as a validation list. The escalation setup (AppSetup/Services/EscalationSchedule.asmx
-- GetInitialEscalationData) lists the values of the Incident's validated field Priority, its default schedule field, and answered
-- "The given key 'Priority' was not present in the dictionary". Priority# holds the values 1 to 5; the Incident's Priority is
-- validated by the list IncidentPriority over it. The object has an empty rule record and all rights.
CREATE TABLE IF NOT EXISTS priority (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    priority citext,
    description citext
);
INSERT INTO priority (recid, priority, description) VALUES
    ('98000000000000000000000000000011', '1', 'Critical'),
    ('98000000000000000000000000000012', '2', 'High'),
    ('98000000000000000000000000000013', '3', 'Medium'),
    ('98000000000000000000000000000014', '4', 'Low'),
    ('98000000000000000000000000000015', '5', 'Planning')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'Priority#', 'Priority', 'Priority', 'Priority', (catalog2_tabledef('Priority#', 'Priority', 'Priority',
    '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
      ["Priority","Text",10],["Description","Text",100]]', '{}')::jsonb || '{"DisplayFieldRef":"Priority"}')::text, '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_validation_lists (recid, name, tableref, lastmoddatetime, lastmodby, definition, lastmodified, modifiedby)
SELECT id, 'IncidentPriority', 'Priority#', '2026-01-01 00:00:00', 'Admin', jsonb_build_object('Id', id, 'RecId', id, 'Name', 'IncidentPriority',
    'TableRef', 'Priority#', 'DisplayName', 'Incident Priority', 'Description', 'The priorities of an incident',
    'DisplayValue', jsonb_build_object('Id', 'Priority', 'Name', 'Priority', 'FieldRef', 'Priority', 'Header', 'Priority'),
    'StoreValue', jsonb_build_object('Id', 'Priority', 'Name', 'Priority', 'FieldRef', 'Priority', 'Header', 'Priority'),
    'SortField', jsonb_build_object('Id', 'Priority', 'Name', 'Priority', 'FieldRef', 'Priority', 'Header', 'Priority'), 'Sort', 'ASC',
    'Query', '[]'::jsonb, 'Source', 'Bo', 'Translated', false, 'AutoSelectSingleValue', false, 'SkipConstraintCondition', false,
    'IsBradalinOwned', false, 'IsFrsOwned', false, 'LastModified', '0001-01-01T00:00:00Z', 'Revision', 0, 'TenantMetaRevision', 0)::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('98000000000000000000000000000001')) l(id)
ON CONFLICT (recid) DO NOTHING;
-- as Status with Status_Valid, the priority record's RecId is kept in Priority_Valid (written when an incident is saved)
ALTER TABLE incident ADD COLUMN IF NOT EXISTS priority_valid citext;
UPDATE frs_def_tables SET definition = jsonb_set(jsonb_set(definition::jsonb, '{ValidatedFields,Priority}',
    '{"ValidatorRef":"98000000000000000000000000000001","IsStateTransition":false,"ValidatedIdFieldRef":"Priority_Valid"}'),
    '{Fields,Priority_Valid}', definition::jsonb->'Fields'->'Status_Valid' || '{"FieldName":"Priority_Valid","DisplayName":"Priority Valid","DesignerName":"Priority_Valid"}')::text
WHERE tableref = 'Incident#' AND NOT definition::jsonb->'ValidatedFields' ? 'Priority';
-- as the status list FRS_Status#, the self-service role reads the priorities that its new incidents are validated by
UPDATE frs_def_role_policy SET definition = jsonb_set(definition::jsonb, '{Policy,BusinessObjectRights,Priority#}', '{"Rights":1,"DefaultFieldRights":1}'::jsonb)::text
WHERE roleid = 'SelfService';
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT 'Priority#', jsonb_build_object('Id', 'Priority#', 'TableRef', 'Priority#', 'Revision', 0, 'LastModified', '0001-01-01T00:00:00Z',
    'AutoFill', '{}'::jsonb, 'BeforeSaveValues', '[]'::jsonb, 'DefaultValues', '[]'::jsonb, 'ReadOnlyExpressions', '{}'::jsonb,
    'RequiredExpressions', '{}'::jsonb, 'RegExValidationRules', '{}'::jsonb, 'ReadOnlyDisabled', '{}'::jsonb, 'RequiredDisabled', '{}'::jsonb,
    'ReadOnlyStrict', '{}'::jsonb, 'ValidationOnSave', '[]'::jsonb, 'TenantMetaRevision', 0)::text, '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY['Priority#']);
