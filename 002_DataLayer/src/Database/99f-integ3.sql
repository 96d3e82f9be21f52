-- 99f-integ3.sql: the DSM configuration objects of DSMConfig/services/DSMConfigService.asmx. A DSM sync request
-- (FRS_data_dsm_sync_request#) whose SyncRequestType is validated by the list DSMSyncRequestType over SyncRequestType# (the
-- table SyncRequestType that the workflow designer lists too), with the types Software and Computer: CreatDSMRequest reads
-- the list and saves a request of the type asked for. The CI types that DSM manages (Frs_def_dsm_citypes#, CI#Computer),
-- which QueryCIComputer keeps to, and the CI fields and DSM platform table that it reads.
CREATE TABLE IF NOT EXISTS syncrequesttype (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    syncrequesttype citext
);
INSERT INTO syncrequesttype (recid, syncrequesttype) VALUES
    ('99F00000000000000000000000000011', 'Software'),
    ('99F00000000000000000000000000012', 'Computer')
ON CONFLICT (recid) DO NOTHING;

CREATE TABLE IF NOT EXISTS frs_data_dsm_sync_request (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    syncrequesttype citext,
    syncrequesttype_valid citext,
    dsmstatus citext,
    dsmstatus_valid citext,
    exceptionmessage citext
);

CREATE TABLE IF NOT EXISTS frs_def_dsm_citypes (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    dsmcitypes citext
);
INSERT INTO frs_def_dsm_citypes (recid, dsmcitypes) VALUES ('99F00000000000000000000000000021', 'CI#Computer')
ON CONFLICT (recid) DO NOTHING;

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, (catalog2_tabledef(t.ref, t.name, t.display, t.fields::jsonb, '{}')::jsonb || t.extra::jsonb)::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('SyncRequestType#', 'SyncRequestType', 'DSM Sync Request Type',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["SyncRequestType","Text",50]]', '{"DisplayFieldRef":"SyncRequestType"}'),
    ('FRS_data_dsm_sync_request#', 'FRS_data_dsm_sync_request', 'DSM Sync Request',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["SyncRequestType","Text",50],["SyncRequestType_Valid","Text",32],["DSMStatus","Text",50],["DSMStatus_Valid","Text",32],["ExceptionMessage","Text",0]]',
     '{"DisplayFieldRef":"SyncRequestType","ValidatedFields":{"SyncRequestType":{"ValidatorRef":"99F00000000000000000000000000001","IsStateTransition":false}}}'),
    ('Frs_def_dsm_citypes#', 'Frs_def_dsm_citypes', 'DSM CI Types',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["DSMCITypes","Text",100]]', '{"DisplayFieldRef":"DSMCITypes"}')
) AS t(ref, name, display, fields, extra)
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_validation_lists (recid, name, tableref, lastmoddatetime, lastmodby, definition, lastmodified, modifiedby)
SELECT id, 'DSMSyncRequestType', 'SyncRequestType#', '2026-01-01 00:00:00', 'Admin', jsonb_build_object('Id', id, 'RecId', id,
    'Name', 'DSMSyncRequestType', 'TableRef', 'SyncRequestType#', 'DisplayName', 'DSM Sync Request Type', 'Description', 'The types of a DSM sync request',
    'DisplayValue', jsonb_build_object('Id', 'SyncRequestType', 'Name', 'SyncRequestType', 'FieldRef', 'SyncRequestType', 'Header', 'SyncRequestType'),
    'StoreValue', jsonb_build_object('Id', 'SyncRequestType', 'Name', 'SyncRequestType', 'FieldRef', 'SyncRequestType', 'Header', 'SyncRequestType'),
    'SortField', jsonb_build_object('Id', 'SyncRequestType', 'Name', 'SyncRequestType', 'FieldRef', 'SyncRequestType', 'Header', 'SyncRequestType'),
    'Sort', 'ASC', 'Query', '[]'::jsonb, 'Source', 'Bo', 'Translated', false, 'AutoSelectSingleValue', false, 'SkipConstraintCondition', false,
    'IsBradalinOwned', false, 'IsFrsOwned', false, 'LastModified', '0001-01-01T00:00:00Z', 'Revision', 0, 'TenantMetaRevision', 0)::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('99F00000000000000000000000000001')) l(id)
ON CONFLICT (recid) DO NOTHING;

INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT t.ref, jsonb_build_object('Id', t.ref, 'TableRef', t.ref, 'Revision', 0, 'LastModified', '0001-01-01T00:00:00Z',
    'AutoFill', '{}'::jsonb, 'BeforeSaveValues', '[]'::jsonb, 'DefaultValues', '[]'::jsonb, 'ReadOnlyExpressions', '{}'::jsonb,
    'RequiredExpressions', '{}'::jsonb, 'RegExValidationRules', '{}'::jsonb, 'ReadOnlyDisabled', '{}'::jsonb, 'RequiredDisabled', '{}'::jsonb,
    'ReadOnlyStrict', '{}'::jsonb, 'ValidationOnSave', '[]'::jsonb, 'TenantMetaRevision', 0)::text, '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('SyncRequestType#'), ('FRS_data_dsm_sync_request#'), ('Frs_def_dsm_citypes#')) AS t(ref)
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY['SyncRequestType#', 'FRS_data_dsm_sync_request#', 'Frs_def_dsm_citypes#']);

-- the CI's DSM fields that QueryCIComputer reads, and the DSM platforms a CI links to
ALTER TABLE ci ADD COLUMN IF NOT EXISTS orgunitlink_recid citext, ADD COLUMN IF NOT EXISTS orgunitlink_category citext,
    ADD COLUMN IF NOT EXISTS macaddress citext, ADD COLUMN IF NOT EXISTS dsmplatformlink_recid citext, ADD COLUMN IF NOT EXISTS discoverymethod citext,
    ADD COLUMN IF NOT EXISTS isdsmmanageable boolean, ADD COLUMN IF NOT EXISTS dsmid citext, ADD COLUMN IF NOT EXISTS fullyqualifieddomainname citext,
    ADD COLUMN IF NOT EXISTS biosguid citext;
CREATE TABLE IF NOT EXISTS frs_def_dsm_platform (
    recid citext PRIMARY KEY,
    name citext
);
-- the computer PC-0001 is DSM-manageable, of the IT unit
UPDATE ci SET orgunitlink_recid = '207A63E52364A3046D973EE8251FBAC3', orgunitlink_category = 'OrganizationalUnit',
    macaddress = '001A2B3C4D5E', isdsmmanageable = true
WHERE recid = '5838EDF3565465D2ADDC6484CFEEC458' AND orgunitlink_recid IS NULL;
