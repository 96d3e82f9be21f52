-- 47-trees.sql: the DSM software of a tree-grid form field (FormService GetTreeGridFieldData, TreeGridFieldController): the
-- software definitions the user can select from (FRS_def_dsm_software, a package may sit in a software set through the self
-- relationship SoftwareSet) with their default installation parameters, and the software data linked to a service request
-- (FRS_data_dsm_software by ParentLink) with its installation parameters. Definitions use catalog2_tabledef/catalog2_rel.
CREATE TABLE IF NOT EXISTS frs_def_dsm_software (
    recid citext PRIMARY KEY, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    name citext, dsmsoftwaretype citext, dsmid citext, description citext, isapprovalrequired boolean, softwaresetlink_recid citext
);
CREATE TABLE IF NOT EXISTS frs_def_dsm_inst_params (
    recid citext PRIMARY KEY, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    name citext, parametertype citext, textvalue citext, parentlink_recid citext
);
CREATE TABLE IF NOT EXISTS frs_data_dsm_software (
    recid citext PRIMARY KEY, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    name citext, dsmsoftwaretype citext, dsmid citext, description citext, isapprovalrequired boolean,
    bradalin_def_dsm_software_recid citext, parentlink_recid citext, parentlink_category citext
);
CREATE TABLE IF NOT EXISTS frs_data_dsm_inst_params (
    recid citext PRIMARY KEY, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    name citext, displayname citext, parametertype citext, textvalue citext, parentlink_recid citext, parentlink_category citext
);

-- a one-to-many relationship to the records of p_there whose ParentLink_RecID holds this RecId
CREATE OR REPLACE FUNCTION trees_rel_many(p_there text, p_name text)
RETURNS jsonb LANGUAGE sql AS $$
SELECT jsonb_build_object(p_there || '.', (catalog2_rel(p_there, '', 'RecId', 'RecId') -> (p_there || '.')) || jsonb_build_object('DesignerName', p_name,
    'ForeignKey', '{"PKField":"RecId","FKField":"(other)ParentLink_RecID"}'::jsonb, 'HereCardinality', 'One', 'ThereCardinality', 'Many'))
$$;

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, jsonb_set(catalog2_tabledef(t.ref, t.name, t.display, t.fields::jsonb, t.rels)::jsonb, '{DisplayFieldRef}', '"Name"')::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('FRS_def_dsm_software#', 'FRS_def_dsm_software', 'DSM Software',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["DSMSoftwareType","Text",50],["DSMId","Text",50],["Description","Text",0],["IsApprovalRequired","Boolean",0],["SoftwareSetLink_RecID","Text",32]]',
     catalog2_rel('FRS_def_dsm_software#', 'SoftwareSet', 'RecId', 'SoftwareSetLink_RecID')
       || trees_rel_many('FRS_def_dsm_inst_params#', 'SoftwareHasParameters')),
    ('FRS_def_dsm_inst_params#', 'FRS_def_dsm_inst_params', 'DSM Installation Parameter',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["ParameterType","Text",50],["TextValue","Text",0],["ParentLink_RecID","Text",32]]',
     catalog2_rel('FRS_def_dsm_software#', '', 'RecId', 'ParentLink_RecID')),
    ('FRS_data_dsm_software#', 'FRS_data_dsm_software', 'DSM Software Data',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["DSMSoftwareType","Text",50],["DSMId","Text",50],["Description","Text",0],["IsApprovalRequired","Boolean",0],
       ["Bradalin_def_dsm_software_RecID","Text",32],["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50]]',
     catalog2_rel('ServiceReq#', '', 'RecId', 'ParentLink_RecID') || catalog2_rel('Incident#', '', 'RecId', 'ParentLink_RecID')
       || trees_rel_many('FRS_data_dsm_inst_params#', 'SoftwareDataHasParameters')),
    ('FRS_data_dsm_inst_params#', 'FRS_data_dsm_inst_params', 'DSM Installation Parameter Data',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["DisplayName","Text",254],["ParameterType","Text",50],["TextValue","Text",0],["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50]]',
     catalog2_rel('FRS_data_dsm_software#', '', 'RecId', 'ParentLink_RecID'))
) AS t(ref, name, display, fields, rels)
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT t.ref, '{"Id":"' || t.ref || '","TableRef":"' || t.ref || '","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('FRS_def_dsm_software#'), ('FRS_def_dsm_inst_params#'), ('FRS_data_dsm_software#'), ('FRS_data_dsm_inst_params#')) AS t(ref)
ON CONFLICT (tableref) DO NOTHING;

-- three definitions (an office set holding the editor package), and the editor already on the service request "New laptop"
INSERT INTO frs_def_dsm_software (recid, createdby, createddatetime, name, dsmsoftwaretype, dsmid, description, isapprovalrequired, softwaresetlink_recid) VALUES
    ('47000000000000000000000000000001', 'Admin', '2026-01-01 00:00:00', 'Office Set', 'SoftwareSet', 'DSM-100', 'Office tools', false, NULL),
    ('47000000000000000000000000000002', 'Admin', '2026-01-01 00:00:00', 'Text Editor', 'SoftwarePackage', 'DSM-101', 'Plain text editor', false, '47000000000000000000000000000001'),
    ('47000000000000000000000000000003', 'Admin', '2026-01-01 00:00:00', 'VPN Client', 'SoftwarePackage', 'DSM-102', 'Remote access client', true, NULL)
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_dsm_inst_params (recid, createdby, createddatetime, name, parametertype, textvalue, parentlink_recid) VALUES
    ('47000000000000000000000000000011', 'Admin', '2026-01-01 00:00:00', 'InstallDir', 'Text', 'C:\Editor', '47000000000000000000000000000002'),
    ('47000000000000000000000000000012', 'Admin', '2026-01-01 00:00:00', 'Gateway', 'Text', 'vpn.example.test', '47000000000000000000000000000003'),
    ('47000000000000000000000000000013', 'Admin', '2026-01-01 00:00:00', 'Profile', 'Text', 'Staff', '47000000000000000000000000000003')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_data_dsm_software (recid, createdby, createddatetime, name, dsmsoftwaretype, dsmid, description, isapprovalrequired, bradalin_def_dsm_software_recid, parentlink_recid, parentlink_category) VALUES
    ('47000000000000000000000000000021', 'Admin', '2026-01-01 00:00:00', 'Text Editor', 'SoftwarePackage', 'DSM-101', 'Plain text editor', false, '47000000000000000000000000000002', '70469DE5946A4945176598BBF209179A', 'ServiceReq')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_data_dsm_inst_params (recid, createdby, createddatetime, name, displayname, parametertype, textvalue, parentlink_recid, parentlink_category) VALUES
    ('47000000000000000000000000000031', 'Admin', '2026-01-01 00:00:00', 'InstallDir', 'InstallDir', 'Text', 'D:\Tools\Editor', '47000000000000000000000000000021', 'FRS_data_dsm_software')
ON CONFLICT (recid) DO NOTHING;
