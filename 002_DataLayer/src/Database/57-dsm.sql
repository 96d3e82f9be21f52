-- 57-dsm.sql: the DSM software of 47-trees.sql under the names the DSM save code reads and writes (BradalinDefDSMSoftware,
-- BradalinDsmSoftwareProfile, InstallationParameter): BRADALIN_def_dsm_software# with its software type in
-- BRADALIN_def_dsm_softwareType and a Revision, and BRADALIN_data_dsm_software#; bradalin_* views over the frs_* tables, so
-- software data saved under the BRADALIN name is the current branch of the tree-grid field (FRS_data_dsm_software#).
ALTER TABLE frs_def_dsm_software ADD COLUMN IF NOT EXISTS revision citext;
CREATE OR REPLACE VIEW bradalin_def_dsm_software AS SELECT *, dsmsoftwaretype AS bradalin_def_dsm_softwaretype FROM frs_def_dsm_software;
CREATE OR REPLACE VIEW bradalin_data_dsm_software AS SELECT * FROM frs_data_dsm_software;

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, jsonb_set(catalog2_tabledef(t.ref, t.name, t.display, t.fields::jsonb, t.rels)::jsonb, '{DisplayFieldRef}', '"Name"')::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('BRADALIN_def_dsm_software#', 'Bradalin_def_dsm_software', 'DSM Software',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["BRADALIN_def_dsm_softwareType","Text",50],["DSMId","Text",50],["Revision","Text",50],["Description","Text",0],
       ["IsApprovalRequired","Boolean",0],["SoftwareSetLink_RecID","Text",32]]',
     '{}'::jsonb),
    ('BRADALIN_data_dsm_software#', 'Bradalin_data_dsm_software', 'DSM Software Data',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["DSMSoftwareType","Text",50],["DSMId","Text",50],["Description","Text",0],["IsApprovalRequired","Boolean",0],
       ["Bradalin_def_dsm_software_RecID","Text",32],["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50]]',
     catalog2_rel('ServiceReq#', '', 'RecId', 'ParentLink_RecID') || catalog2_rel('Incident#', '', 'RecId', 'ParentLink_RecID')
       || trees_rel_many('FRS_data_dsm_inst_params#', 'SoftwareDataHasParameters'))
) AS t(ref, name, display, fields, rels)
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT t.ref, '{"Id":"' || t.ref || '","TableRef":"' || t.ref || '","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('BRADALIN_def_dsm_software#'), ('BRADALIN_data_dsm_software#')) AS t(ref)
ON CONFLICT (tableref) DO NOTHING;

-- the service request has the software data saved on it (a save inserts the software as a child of the request)
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships}',
    (definition::jsonb -> 'Relationships') || trees_rel_many('BRADALIN_data_dsm_software#', 'ServiceReqHasDSMSoftware'))::text
WHERE tableref = 'ServiceReq#' AND NOT (definition::jsonb -> 'Relationships') ? 'BRADALIN_data_dsm_software#.';
