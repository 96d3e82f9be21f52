-- 45-baseline.sql: the CI map's named CI relationship (CINamedRel, 34-cm.sql) keeps its links in its own link table
-- CINamedRelLink (SourceID the parent CI, TargetID the child CI, DataID the link's name), so a link has a direction and
-- a name: the names are the records of CIRelationshipType (link data: RecId, Name), which SaveNamedRelationship offers.
CREATE TABLE IF NOT EXISTS cinamedrellink (
    sourceid citext NOT NULL,
    targetid citext NOT NULL,
    dataid citext,
    CONSTRAINT cinamedrellink_unique UNIQUE (sourceid, targetid, dataid)
);
CREATE TABLE IF NOT EXISTS cirelationshiptype (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    name citext
);
INSERT INTO cirelationshiptype (recid, createdby, createddatetime, name) VALUES
    ('45000000000000000000000000000001', 'Admin', '2026-01-01 00:00:00', 'Depends on'),
    ('45000000000000000000000000000002', 'Admin', '2026-01-01 00:00:00', 'Runs on')
ON CONFLICT (recid) DO NOTHING;

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'CIRelationshipType#', 'CIRelationshipType', 'CIRelationshipType', 'CI Relationship Type',
    jsonb_set(catalog2_tabledef('CIRelationshipType#', 'CIRelationshipType', 'CI Relationship Type',
        '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],["Name","Text",100]]'::jsonb,
        '{}'::jsonb)::jsonb, '{DisplayFieldRef}', '"Name"')::text,
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT 'CIRelationshipType#', '{"Id":"CIRelationshipType#","TableRef":"CIRelationshipType#","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;

UPDATE frs_def_relationships SET definition = jsonb_set(definition::jsonb, '{LinkTable}',
        '{"LinkTableName":"CINamedRelLink","LinkDataTableRef":"CIRelationshipType#"}'::jsonb)::text
WHERE designername = 'CINamedRel';

-- the variances of CIs that the Variance quick action runs against a CI's latest baseline (GetVarianceList lists them; their
-- differing fields are rows of FRS_BaseLine_<table> under the variance's RecId)
CREATE TABLE IF NOT EXISTS frs_data_variance (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    cilink_recid citext,
    cilink_category citext,
    baselinelink_recid citext
);
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'Frs_data_Variance#', 'Frs_data_Variance', 'Frs_data_Variance', 'Variance',
    catalog2_tabledef('Frs_data_Variance#', 'Frs_data_Variance', 'Variance',
        '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
          ["CILink_RecID","Text",32],["CILink_Category","Text",50],["BaselineLink_RecID","Text",32]]'::jsonb, '{}'::jsonb),
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT 'Frs_data_Variance#', '{"Id":"Frs_data_Variance#","TableRef":"Frs_data_Variance#","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
