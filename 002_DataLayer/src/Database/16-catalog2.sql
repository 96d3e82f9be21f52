-- 16-catalog2.sql: the self-service "My Items" records (FRS_MyItem, the average delivery time of each offering) with the
-- metadata and relationships that MyItemsController's queries join: My Item -> Service Request / Incident (ParentLink),
-- Service Request -> Request Offering, Request Offering -> its delivery average.

-- a table definition as the metadata cache reads it, from (name, data type, length) triples and named relationships
CREATE OR REPLACE FUNCTION catalog2_tabledef(p_tableref text, p_tablename text, p_display text, p_fields jsonb, p_relationships jsonb)
RETURNS text LANGUAGE sql AS $$
SELECT jsonb_build_object(
    'TableRef', p_tableref, 'TableName', p_tablename, 'DesignerName', p_tablename, 'DisplayName', p_display, 'Description', p_display,
    'Fields', (SELECT jsonb_object_agg(f->>0, jsonb_build_object('FieldName', f->>0, 'DataType', f->>1, 'Length', (f->>2)::int, 'Scale', 0,
        'Nullable', f->>0 <> 'RecId', 'Stored', true, 'System', f->>0 IN ('RecId', 'CreatedBy', 'CreatedDateTime', 'LastModBy', 'LastModDateTime'),
        'IsLocalizable', false, 'DisplayName', f->>0, 'Unique', false, 'DesignerName', f->>0, 'CommonlySearched', false, 'HideFromUI', false,
        'IsInternal', false, 'IsBradalinOwned', false, 'IsFrsOwned', false, 'FieldType', 0, 'IsContractField', false, 'ComputeHash', false,
        'IsCommonlyUsed', false)) FROM jsonb_array_elements(p_fields) f),
    'PrimaryKeyFieldRef', 'RecId', 'ValidatedFields', '{}'::jsonb, 'Relationships', p_relationships, 'Rel2', '{}'::jsonb,
    'ObjectType', 'Abstract', 'CompositeContracts', '[]'::jsonb, 'CalculatedRules', '{}'::jsonb, 'DisplayFieldRef', 'RecId', 'Indexes', '{}'::jsonb,
    'AuditedFieldsAndRelationships', '[]'::jsonb, 'IsExternalData', false, 'Annotations', '{}'::jsonb, 'FieldsEncryption', '{}'::jsonb,
    'SearchDefaultFields', '[]'::jsonb, 'SearchPreviewFields', '[]'::jsonb, 'AuditObjectChanges', false, 'AuditObjectView', false,
    'PureValidationObject', false, 'System', false, 'IsBradalinOwned', false, 'IsFrsOwned', false, 'IsInChangeControl', false,
    'IsRecordLockingEnabled', false, 'ClusteredPrimaryKey', false, 'CommonlyUsed', false, 'LastModified', '0001-01-01T00:00:00Z',
    'Revision', 0, 'TenantMetaRevision', 0, 'Id', p_tableref)::text
$$;

-- a forward many-to-one relationship by foreign key (p_pk on the other table, p_fk here), keyed "TableRef.Tag" as the query's
-- relationship lookup reads it
CREATE OR REPLACE FUNCTION catalog2_rel(p_there text, p_tag text, p_pk text, p_fk text)
RETURNS jsonb LANGUAGE sql AS $$
SELECT jsonb_build_object(p_there || '.' || p_tag, jsonb_build_object('Tag', p_tag, 'DesignerName', replace(p_there, '#', '') || p_tag,
    'DisplayName', replace(p_there, '#', ''), 'ForeignKey', jsonb_build_object('PKField', '(other)' || p_pk, 'FKField', p_fk), 'Implementation', 'ForeignKey',
    'HereCardinality', 'Many', 'ThereCardinality', 'One', 'HereRequired', false, 'ThereRequired', false, 'HerePreventDelete', false,
    'Direction', 'Forward', 'Binding', 'ByReference', 'FullTextSearchIndex', false, 'IsASymmetric', false, 'IsCommonlyUsed', false,
    'IsDeprecated', false))
$$;

CREATE TABLE IF NOT EXISTS frs_myitem (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    status citext,
    displaytext citext,
    summary citext,
    owner citext,
    owner_valid citext,
    parentcreateddatetime timestamp,
    parentlink_category citext,
    parentlink_recid citext,
    secondparentlink_category citext,
    secondparentlink_recid citext,
    parentobjecttype citext,
    parentid citext,
    progressbarposition integer,
    duedatetime timestamp
);
CREATE OR REPLACE VIEW bradalin_myitem AS SELECT * FROM frs_myitem;

-- the notes My Items counts per item are the journal's Notes entries (journal: 18-integrations2.sql); attachments: 13-workspace.sql

ALTER TABLE servicereq ADD COLUMN IF NOT EXISTS readonly boolean NOT NULL DEFAULT false;
ALTER TABLE incident
    ADD COLUMN IF NOT EXISTS isworkaround boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS typeofincident citext,
    ADD COLUMN IF NOT EXISTS typeofincident_valid citext;

-- average minutes from a request's creation to its close, per offering (the view's RecId is the offering's)
CREATE OR REPLACE VIEW servicereqdeliveryavgview AS
SELECT servicereqtemplatelink_recid AS recid,
       CAST(avg(extract(epoch FROM (coalesce(closeddatetime, lastmoddatetime) - createddatetime)) / 60) AS integer) AS average
FROM servicereq
WHERE isclosed AND servicereqtemplatelink_recid IS NOT NULL AND createddatetime IS NOT NULL
GROUP BY servicereqtemplatelink_recid;

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, catalog2_tabledef(t.ref, t.name, t.display, t.fields, t.rels), '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('FRS_MyItem#', 'FRS_MyItem', 'My Item'),
    ('BRADALIN_MyItem#', 'Bradalin_MyItem', 'My Item')) AS t0(ref, name, display)
CROSS JOIN LATERAL (SELECT t0.ref, t0.name, t0.display,
    '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
      ["Status","Text",50],["DisplayText","Text",254],["Summary","Text",0],["Owner","Text",254],["Owner_Valid","Text",32],
      ["ParentCreatedDateTime","DateTime",0],["ParentLink_Category","Text",50],["ParentLink_RecID","Text",32],
      ["SecondParentLink_Category","Text",50],["SecondParentLink_RecID","Text",32],["ParentObjectType","Text",50],["ParentID","Text",50],
      ["ProgressBarPosition","Integer",0],["DueDateTime","DateTime",0]]'::jsonb AS fields,
    catalog2_rel('ServiceReq#', '', 'RecId', 'ParentLink_RecID') || catalog2_rel('Incident#', '', 'RecId', 'ParentLink_RecID') AS rels) t
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
VALUES ('ServiceReqDeliveryAvgView#', 'ServiceReqDeliveryAvgView', 'ServiceReqDeliveryAvgView', 'Average Delivery Time',
    catalog2_tabledef('ServiceReqDeliveryAvgView#', 'ServiceReqDeliveryAvgView', 'Average Delivery Time', '[["RecId","Text",32],["Average","Integer",0]]', '{}'),
    '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT ref, '{"Id":"' || ref || '","TableRef":"' || ref || '","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('FRS_MyItem#'), ('BRADALIN_MyItem#')) AS r(ref)
ON CONFLICT (tableref) DO NOTHING;

-- an incident the self-service user edits in My Items goes back to Draft
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder)
VALUES ('B4000000000000000000000000000002', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Incident#', 'Draft', 0)
ON CONFLICT (recid) DO NOTHING;

-- the fields and relationships of the request, incident and offering that My Items reads
UPDATE frs_def_tables SET definition = jsonb_set(jsonb_set(definition::text::jsonb, '{Fields}', (definition::text::jsonb -> 'Fields')
        || (catalog2_tabledef('x', 'x', 'x', '[["ReadOnly","Boolean",0]]', '{}')::jsonb -> 'Fields')),
    '{Relationships}', (definition::text::jsonb -> 'Relationships') || catalog2_rel('ServiceReqTemplate#', '', 'RecId', 'ServiceReqTemplateLink_RecID'))::text
WHERE tableref = 'ServiceReq#';
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Fields}', (definition::text::jsonb -> 'Fields')
        || (catalog2_tabledef('x', 'x', 'x', '[["IsWorkAround","Boolean",0],["TypeOfIncident","Text",100],["TypeOfIncident_Valid","Text",32]]', '{}')::jsonb -> 'Fields'))::text
WHERE tableref = 'Incident#';
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Relationships}', (definition::text::jsonb -> 'Relationships')
        || catalog2_rel('ServiceReqDeliveryAvgView#', 'ServiceReqDeliveryAvgView', 'RecId', 'RecId'))::text
WHERE tableref = 'ServiceReqTemplate#';

-- the self-service role reads and adds its items, reads the delivery averages and updates its incidents from My Items
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::text::jsonb, '{Policy,BusinessObjectRights}',
    (definition::text::jsonb #> '{Policy,BusinessObjectRights}') || '{"FRS_MyItem#":{"Rights":3,"DefaultFieldRights":5},"BRADALIN_MyItem#":{"Rights":3,"DefaultFieldRights":5},"ServiceReqDeliveryAvgView#":{"Rights":1,"DefaultFieldRights":1},"Incident#":{"Rights":7,"DefaultFieldRights":5}}'::jsonb)::text
WHERE roleid = 'SelfService';

-- the seeded laptop request is of the New Laptop offering, and an earlier one of that offering was closed two days after it was made
UPDATE servicereq SET servicereqtemplatelink_recid = '5E000000000000000000000000000001' WHERE servicereqnumber = 20001 AND servicereqtemplatelink_recid IS NULL;
INSERT INTO servicereq (recid, createddatetime, createdby, lastmoddatetime, lastmodby, closeddatetime, servicereqnumber, subject, status, isclosed,
    urgency, profilelink_recid, profilelink_category, servicereqtemplatelink_recid)
VALUES ('B2000000000000000000000000000001', '2025-12-01 09:00:00', 'User1', '2025-12-03 09:00:00', 'Admin', '2025-12-03 09:00:00', 19990,
    'Laptop for a contractor', 'Closed', true, 'Low', '6079D45FF0700CEDB2729BB1B3CD26D9', 'Employee', '5E000000000000000000000000000001')
ON CONFLICT (recid) DO NOTHING;

-- User1's items: the two seeded requests
INSERT INTO frs_myitem (recid, createdby, createddatetime, lastmodby, lastmoddatetime, status, displaytext, owner, owner_valid,
    parentcreateddatetime, parentlink_category, parentlink_recid, parentobjecttype, parentid)
SELECT 'B100000000000000000000000000000' || n, 'User1', '2026-01-02 00:00:00'::timestamp + n * interval '1 hour', 'User1',
    '2026-01-02 00:00:00'::timestamp + n * interval '1 hour', r.status, r.subject, 'User1', '6079D45FF0700CEDB2729BB1B3CD26D9',
    r.createddatetime, 'ServiceReq', r.recid, 'Service Request', r.servicereqnumber::text
FROM (SELECT row_number() OVER (ORDER BY servicereqnumber) AS n, * FROM servicereq WHERE servicereqnumber IN (20001, 20002)) r
ON CONFLICT (recid) DO NOTHING;

-- survey responses (a session per response, sent for a record: ParentLink) and their questions and answers, which
-- FormService.GetSurveyResults lists for the record
CREATE TABLE IF NOT EXISTS frs_surveysession (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    createddatetime timestamp,
    createdby citext,
    surveyname citext,
    respondent citext,
    parentlink_recid citext,
    parentlink_category citext
);
CREATE OR REPLACE VIEW bradalin_surveysession AS SELECT * FROM frs_surveysession;
CREATE TABLE IF NOT EXISTS frs_surveyresults (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    surveysessionlink_recid citext,
    sequencenum integer,
    question citext,
    answer citext
);
CREATE OR REPLACE VIEW bradalin_surveyresults AS SELECT * FROM frs_surveyresults;
INSERT INTO frs_surveysession (recid, createddatetime, createdby, surveyname, respondent, parentlink_recid, parentlink_category) VALUES
    ('B5000000000000000000000000000001', '2026-01-03 09:00:00', 'User1', 'Request satisfaction', 'User1', '27A8D39B5B9401AFC0FC7A9A87B5254E', 'ServiceReq')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_surveyresults (recid, surveysessionlink_recid, sequencenum, question, answer) VALUES
    ('B6000000000000000000000000000001', 'B5000000000000000000000000000001', 2, 'Would you use the catalog again?', 'Yes'),
    ('B6000000000000000000000000000002', 'B5000000000000000000000000000001', 1, 'How satisfied are you with the access you got?', '4 of 5')
ON CONFLICT (recid) DO NOTHING;

-- how often a closed request or incident is followed by a survey (every Nth), which the catalog's setup reads
INSERT INTO frs_def_global_constants (recid, name, type, description, value, issystem, createdby, createddatetime, lastmodby, lastmoddatetime)
SELECT v.recid, v.name, 'Integer', v.description, v.value, false, 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00'
FROM (VALUES ('B7000000000000000000000000000001', 'ServiceReqSurveyFrequency', 'Survey every Nth fulfilled service request', '5'),
             ('B7000000000000000000000000000002', 'IncidentSurveyFrequency', 'Survey every Nth resolved incident', '10')) AS v(recid, name, description, value)
WHERE NOT EXISTS (SELECT 1 FROM frs_def_global_constants g WHERE g.name = v.name);

-- an offering's categories (many to many through ServiceReqTemplateCategory), which the REST catalog joins per offering
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Relationships}', (definition::text::jsonb -> 'Relationships')
        || jsonb_build_object('ServiceReqCategory#.', jsonb_build_object('Tag', '', 'DesignerName', 'ServiceReqTemplateCategory',
            'DisplayName', 'ServiceReqCategory', 'Implementation', 'LinkTable', 'LinkTableName', 'ServiceReqTemplateCategory',
            'LinkTableFieldMapping', jsonb_build_object('ServiceReqTemplate#', 'ServiceReqTemplateLink_RecID', 'ServiceReqCategory#', 'ServiceReqCategoryLink_RecID'),
            'HereCardinality', 'Many', 'ThereCardinality', 'Many', 'HereRequired', false, 'ThereRequired', false, 'HerePreventDelete', false,
            'Direction', 'Forward', 'Binding', 'ByReference', 'FullTextSearchIndex', false, 'IsASymmetric', false, 'IsCommonlyUsed', false,
            'IsDeprecated', false)))::text
WHERE tableref = 'ServiceReqTemplate#';

-- the portal marks the offerings a user keeps as favorites
INSERT INTO frs_def_global_constants (recid, name, type, description, value, issystem, createdby, createddatetime, lastmodby, lastmoddatetime)
SELECT 'B7000000000000000000000000000003', 'EnableServiceCatalogFavorites', 'Boolean', 'Users keep favorite request offerings', 'True', false,
    'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00'
WHERE NOT EXISTS (SELECT 1 FROM frs_def_global_constants g WHERE g.name = 'EnableServiceCatalogFavorites');

-- an offering's parameters name their parent's type (ParentLink_Category), as a copied offering's parameters are written
ALTER TABLE servicereqtemplateparam ADD COLUMN IF NOT EXISTS parentlink_category citext;
UPDATE servicereqtemplateparam SET parentlink_category = 'ServiceReqTemplate' WHERE parentlink_category IS NULL;
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Fields}', (definition::text::jsonb -> 'Fields')
        || (catalog2_tabledef('x', 'x', 'x', '[["ParentLink_Category","Text",50]]', '{}')::jsonb -> 'Fields'))::text
WHERE tableref = 'ServiceReqTemplateParam#';
