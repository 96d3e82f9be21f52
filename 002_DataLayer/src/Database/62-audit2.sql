-- 62-audit2.sql: DSM software provisioning profiles, and the created/modified system-field rules of all objects.
-- DSM provisioning profiles (FormService GetAllDsmSoftwareAndParametersFromProfile, BradalinDsmSoftwareProfile): the software
-- profile BRADALIN_ProvisioningProfileSW# whose software (ProvisioningProfileSWLink_RecID) is read per kind through the
-- subtypes of BRADALIN_def_dsm_software# by its type field (OSSet, SoftwarePackage, SoftwareSet; a package may sit in a set).
CREATE TABLE IF NOT EXISTS bradalin_provisioningprofilesw (
    recid citext PRIMARY KEY, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    name citext, description citext
);
ALTER TABLE frs_def_dsm_software ADD COLUMN IF NOT EXISTS provisioningprofileswlink_recid citext;
DROP VIEW IF EXISTS bradalin_def_dsm_software;
CREATE VIEW bradalin_def_dsm_software AS SELECT *, dsmsoftwaretype AS bradalin_def_dsm_softwaretype FROM frs_def_dsm_software;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'BRADALIN_ProvisioningProfileSW#', 'Bradalin_ProvisioningProfileSW', 'BRADALIN_ProvisioningProfileSW', 'Software Provisioning Profile',
    jsonb_set(catalog2_tabledef('BRADALIN_ProvisioningProfileSW#', 'Bradalin_ProvisioningProfileSW', 'Software Provisioning Profile',
        '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
          ["Name","Text",254],["Description","Text",0]]'::jsonb, '{}'::jsonb)::jsonb, '{DisplayFieldRef}', '"Name"')::text,
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
UPDATE frs_def_tables SET definition = jsonb_set(jsonb_set(definition::jsonb,
        '{Fields,ProvisioningProfileSWLink_RecID}', (catalog2_tabledef('x', 'x', 'x', '[["ProvisioningProfileSWLink_RecID","Text",32]]', '{}')::jsonb -> 'Fields' -> 'ProvisioningProfileSWLink_RecID')),
        '{Relationships}', (definition::jsonb -> 'Relationships') || catalog2_rel('BRADALIN_ProvisioningProfileSW#', '', 'RecId', 'ProvisioningProfileSWLink_RecID'))::text
WHERE tableref = 'BRADALIN_def_dsm_software#';
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'BRADALIN_def_dsm_software#' || s, tablename, s, s, (definition::jsonb || jsonb_build_object('TableRef', 'BRADALIN_def_dsm_software#' || s,
        'Id', 'BRADALIN_def_dsm_software#' || s, 'DesignerName', s, 'DisplayName', s, 'SubtypeName', s, 'ObjectType', 'TypeRef',
        'TypeSelectorFieldRef', 'BRADALIN_def_dsm_softwareType', 'Relationships', (definition::jsonb -> 'Relationships')
            || CASE s WHEN 'SoftwarePackage' THEN catalog2_rel('BRADALIN_def_dsm_software#SoftwareSet', '', 'RecId', 'SoftwareSetLink_RecID') ELSE '{}' END))::text,
    '2026-01-01 00:00:00', 'Admin'
FROM frs_def_tables, (VALUES ('OSSet'), ('SoftwarePackage'), ('SoftwareSet')) AS t(s)
WHERE tableref = 'BRADALIN_def_dsm_software#'
ON CONFLICT (tableref) DO NOTHING;

-- the profile "Standard Laptop": an OS set and a package with an installation parameter, and the 47-trees VPN client; a
-- row typed "SoftwarPackage" (a typing mistake) is in the profile but is none of the kinds the profile reads
INSERT INTO bradalin_provisioningprofilesw (recid, createdby, createddatetime, name, description) VALUES
    ('62000000000000000000000000000001', 'Admin', '2026-01-01 00:00:00', 'Standard Laptop', 'Staff laptop software')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_dsm_software (recid, createdby, createddatetime, name, dsmsoftwaretype, dsmid, description, isapprovalrequired, revision, provisioningprofileswlink_recid) VALUES
    ('62000000000000000000000000000002', 'Admin', '2026-01-01 00:00:00', 'Windows 11 Base', 'OSSet', 'DSM-200', 'Operating system set', false, '1', '62000000000000000000000000000001'),
    ('62000000000000000000000000000003', 'Admin', '2026-01-01 00:00:00', 'PDF Reader', 'SoftwarePackage', 'DSM-201', 'Document viewer', false, '3', '62000000000000000000000000000001'),
    ('62000000000000000000000000000004', 'Admin', '2026-01-01 00:00:00', 'Media Player', 'SoftwarPackage', 'DSM-202', 'Mistyped kind', false, '1', '62000000000000000000000000000001')
ON CONFLICT (recid) DO NOTHING;
UPDATE frs_def_dsm_software SET provisioningprofileswlink_recid = '62000000000000000000000000000001' WHERE recid = '47000000000000000000000000000003';
INSERT INTO frs_def_dsm_inst_params (recid, createdby, createddatetime, name, parametertype, textvalue, parentlink_recid) VALUES
    ('62000000000000000000000000000011', 'Admin', '2026-01-01 00:00:00', 'DefaultViewer', 'Text', 'yes', '62000000000000000000000000000003'),
    ('62000000000000000000000000000012', 'Admin', '2026-01-01 00:00:00', 'Edition', 'Text', 'Enterprise', '62000000000000000000000000000002')
ON CONFLICT (recid) DO NOTHING;

-- A computer provisioning request saved with an incident (SaveBatch: an IncidentDetail#ComputerProvisioning, a child of the
-- incident as a journal note is, names a software profile, a hardware profile and a CI): SimpleSoftwareProvisioningReqHandler
-- makes the DSM task Task#ComputerProvisioning linked to the incident, profile and CI, and software data of the profile's
-- software sets (BRADALIN_data_dsm_software#, with their installation parameters) linked to the task and, for the packages
-- in those sets, to the detail.
CREATE TABLE IF NOT EXISTS incidentdetail (
    recid citext PRIMARY KEY, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    incidentdetailtype citext, parentlink_recid citext, parentlink_category citext, swprofilelink_recid citext,
    hwprofile citext, hwprofile_valid citext, cilink_recid citext, cilink_category citext, ignoremaintenancetime boolean
);
ALTER TABLE task ADD COLUMN IF NOT EXISTS dsmstatus citext, ADD COLUMN IF NOT EXISTS requesttype citext,
    ADD COLUMN IF NOT EXISTS ignoremaintenancetime boolean, ADD COLUMN IF NOT EXISTS hwprofile citext, ADD COLUMN IF NOT EXISTS hwprofile_valid citext,
    ADD COLUMN IF NOT EXISTS cilink_recid citext, ADD COLUMN IF NOT EXISTS cilink_category citext, ADD COLUMN IF NOT EXISTS swprofilelink_recid citext;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, 'IncidentDetail', t.designer, t.designer, (catalog2_tabledef(t.ref, 'IncidentDetail', t.designer,
        '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
          ["IncidentDetailType","Text",50],["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50],["SWProfileLink_RecID","Text",32],
          ["HWProfile","Text",254],["HWProfile_Valid","Text",32],["CILink_RecID","Text",32],["CILink_Category","Text",50],["IgnoreMaintenanceTime","Boolean",0]]'::jsonb,
        (SELECT definition::jsonb -> 'Relationships' FROM frs_def_tables WHERE tableref = 'Journal#Notes'))::jsonb
        || jsonb_build_object('TypeSelectorFieldRef', 'IncidentDetailType', 'SubtypeName', t.sub, 'DesignerName', t.designer))::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('IncidentDetail#', 'IncidentDetail', NULL), ('IncidentDetail#ComputerProvisioning', 'ComputerProvisioning', 'ComputerProvisioning')) AS t(ref, designer, sub)
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'Task#ComputerProvisioning', tablename, 'ComputerProvisioning', 'Computer Provisioning', (d || jsonb_build_object('TableRef', 'Task#ComputerProvisioning',
        'Id', 'Task#ComputerProvisioning', 'DesignerName', 'ComputerProvisioning', 'DisplayName', 'Computer Provisioning', 'SubtypeName', 'ComputerProvisioning',
        'Fields', (d -> 'Fields') || (catalog2_tabledef('x', 'x', 'x', '[["DSMStatus","Text",50],["RequestType","Text",50],["IgnoreMaintenanceTime","Boolean",0],
            ["HWProfile","Text",254],["HWProfile_Valid","Text",32],["CILink_RecID","Text",32],["CILink_Category","Text",50],["SWProfileLink_RecID","Text",32]]', '{}')::jsonb -> 'Fields'),
        'Relationships', catalog2_rel('Incident#', '', 'RecId', 'ParentLink_RecID')
            || catalog2_rel('BRADALIN_ProvisioningProfileSW#', '', 'RecId', 'SWProfileLink_RecID') || catalog2_rel('CI#', '', 'RecId', 'CILink_RecID')))::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (SELECT tablename, definition::jsonb AS d FROM frs_def_tables WHERE tableref = 'Task#Assignment') s
ON CONFLICT (tableref) DO NOTHING;
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships}', (definition::jsonb -> 'Relationships')
        || CASE tableref WHEN 'FRS_data_dsm_inst_params#' THEN catalog2_rel('BRADALIN_data_dsm_software#', '', 'RecId', 'ParentLink_RecID')
            ELSE catalog2_rel('IncidentDetail#', '', 'RecId', 'ParentLink_RecID') || catalog2_rel('Task#', '', 'RecId', 'ParentLink_RecID') END)::text
WHERE tableref IN ('BRADALIN_data_dsm_software#', 'FRS_data_dsm_inst_params#');
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships}', (definition::jsonb -> 'Relationships')
    || jsonb_build_object('IncidentDetail#.', (definition::jsonb -> 'Relationships' -> 'Journal#Notes.')
        || '{"DisplayName":"Incident Detail","DesignerName":"IncidentContainsIncidentDetail"}'))::text
WHERE tableref = 'Incident#';
-- the profile's office set (47-trees.sql, holding the editor package) with a parameter of its own
UPDATE frs_def_dsm_software SET provisioningprofileswlink_recid = '62000000000000000000000000000001' WHERE recid = '47000000000000000000000000000001';
INSERT INTO frs_def_dsm_inst_params (recid, createdby, createddatetime, name, parametertype, textvalue, parentlink_recid) VALUES
    ('62000000000000000000000000000013', 'Admin', '2026-01-01 00:00:00', 'Language', 'Text', 'en-GB', '47000000000000000000000000000001')
ON CONFLICT (recid) DO NOTHING;

-- The created/modified system-field rules (as 54-audit.sql, named as CompositeTable.MakeDefaultRuleMetaData
-- names them) of every other object whose table has CreatedBy/CreatedDateTime/LastModBy/LastModDateTime; objects without
-- a rule record (as the profile and software kinds above) get the empty one the designer starts from.
CREATE TEMP TABLE audit2_objects AS SELECT tableref FROM frs_def_tables
WHERE (definition::jsonb -> 'Fields') ?& array['CreatedBy', 'CreatedDateTime', 'LastModBy', 'LastModDateTime'];
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT o.tableref, '{"Id":"' || o.tableref || '","TableRef":"' || o.tableref || '","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
FROM audit2_objects o ON CONFLICT (tableref) DO NOTHING;
WITH a(f, fn) AS (VALUES ('LastModDateTime', 'CurrentDateTime'), ('LastModBy', 'CurrentLoginId'), ('CreatedDateTime', 'CurrentDateTime'), ('CreatedBy', 'CurrentLoginId')),
rule(tableref, f, kind, j) AS (
    SELECT o.tableref, f, k, jsonb_build_object('Name', CASE k WHEN 'D' THEN 'Initialization Rule for ' || regexp_replace(o.tableref, '#$', '') || '.' || f || ' (Default)'
            ELSE 'Before-save Rule for ' || regexp_replace(o.tableref, '#$', '') || '.' || f END,
        'FieldName', f, 'Description', NULL, 'Disable', false, 'Expression',
        jsonb_build_object('Tree', jsonb_build_object('FunctionName', fn, 'Arguments', '[]'::jsonb, 'IsMethod', false, 'Kind', 20),
            'FieldRefs', '[]'::jsonb, 'Source', '$(' || fn || '())', 'Name', NULL, 'Description', NULL, 'IsFullExpression', true, 'ValidationStatus', 0))
    FROM audit2_objects o, a, (VALUES ('D'), ('B')) AS k(k) WHERE k = 'D' OR f LIKE 'LastMod%')
UPDATE frs_def_rules r SET definition = jsonb_set(jsonb_set(d,
        '{DefaultValues}', (d -> 'DefaultValues') || COALESCE((SELECT jsonb_agg(j) FROM rule WHERE rule.tableref = s.tableref AND kind = 'D'
            AND NOT (d -> 'DefaultValues') @> jsonb_build_array(jsonb_build_object('FieldName', f))), '[]'::jsonb)),
        '{BeforeSaveValues}', (d -> 'BeforeSaveValues') || COALESCE((SELECT jsonb_agg(j) FROM rule WHERE rule.tableref = s.tableref AND kind = 'B'
            AND NOT (d -> 'BeforeSaveValues') @> jsonb_build_array(jsonb_build_object('FieldName', f))), '[]'::jsonb))::text
FROM (SELECT tableref, definition::jsonb AS d FROM frs_def_rules) s
WHERE s.tableref = r.tableref AND r.tableref IN (SELECT tableref FROM audit2_objects);
DROP TABLE audit2_objects;
