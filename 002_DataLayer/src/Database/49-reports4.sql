-- 49-reports4.sql: the report definitions of the reporting database (ReportDefinitionRepository), kept in the tenant
-- database: per data source (a grid's name), type selector (a view name, '' for none), data source type (0 collection,
-- 1 table base), language and role; a default one per role, the users' own and the global ones. The Admin role gets a
-- ReportViewer workspace and the layout Incident.ReportLayout a grid toolbar with the OpenReport command that lists them.
CREATE TABLE IF NOT EXISTS reportdefinition (
    recid citext PRIMARY KEY,
    name citext NOT NULL,
    userid citext,
    isglobal boolean NOT NULL DEFAULT false,
    isdefault boolean NOT NULL DEFAULT false,
    datasourcename citext NOT NULL,
    datasourcetype integer NOT NULL DEFAULT 1,
    typeselector citext NOT NULL DEFAULT '',
    languageid citext NOT NULL,
    role citext
);
INSERT INTO reportdefinition (recid, name, userid, isglobal, isdefault, datasourcename, datasourcetype, typeselector, languageid, role) VALUES
    ('49000000000000000000000000000001', 'Incidents (default)', 'Admin', true, true, 'Incident.Grid', 1, '', 'en-US', 'Admin'),
    ('49000000000000000000000000000002', 'My open incidents', 'Admin', false, false, 'Incident.Grid', 1, '', 'en-US', NULL),
    ('49000000000000000000000000000003', 'Incidents by team', 'User1', true, false, 'Incident.Grid', 1, '', 'en-US', NULL),
    ('49000000000000000000000000000004', 'Private of User1', 'User1', false, false, 'Incident.Grid', 1, '', 'en-US', NULL),
    ('49000000000000000000000000000005', 'Incidents in German', 'Admin', false, false, 'Incident.Grid', 1, '', 'de-DE', NULL)
ON CONFLICT (recid) DO NOTHING;

UPDATE frs_def_role_desktops
SET definition = jsonb_set(definition::jsonb, '{Workspaces}', (definition::jsonb -> 'Workspaces') || jsonb_build_array(
    jsonb_build_object('tabTitle', 'Reports', 'workspaceType', 'ReportViewer', 'tabVisible', true, 'tabClosable', true, 'jsonConfig', '{}')))::text
WHERE roleid = 'Admin' AND definition NOT LIKE '%"ReportViewer"%';

INSERT INTO frs_def_businessobjectlayouts (name, tableref, definition, lastmodified, modifiedby) VALUES ('Incident.ReportLayout', 'Incident#', '{"Id":"Incident.ReportLayout","Name":"Incident.ReportLayout","TableRef":"Incident#","Views":[{"GridName":"Incident.Grid","NewObjectFormViewName":"Form","EditObjectFormViewName":"Form","RememberPersonalSettings":false,"Name":"List","Type":"List","Toolbar":[{"ItemId":"reports","Kind":"Command","Command":"OpenReport","Text":"Reports"}]}],"DefaultViewName":"List","IsMobile":false,"ModalForms":{},"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT DO NOTHING;

-- the workflow metadata updater (metadata packages) writes workflow types and definitions under their Bradalin_ names,
-- as wrapper views over the Frs_ tables; one workflow that a package may delete
CREATE OR REPLACE VIEW bradalin_def_workflow_type AS SELECT * FROM frs_def_workflow_type;
CREATE OR REPLACE VIEW bradalin_def_workflow_definition AS SELECT * FROM frs_def_workflow_definition;
INSERT INTO frs_def_workflow_type (recid, name, displayname, description, objecttype, category, isinternal, createdby, createddatetime)
VALUES ('49000000000000000000000000000101', 'Retired incident workflow', 'Retired incident workflow', 'Replaced, to be deleted by a package', 'Incident#', 'Incident', false, 'Admin', '2026-01-01 00:00:00')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_workflow_definition (recid, workflowtypelink_recid, workflowtypelink_category, name, isactive, ispublished, isdeleted, defversion, majordefversion, details, triggerdetails, exceptionhandling, createdby, createddatetime)
VALUES ('49000000000000000000000000000102', '49000000000000000000000000000101', 'Frs_def_workflow_type', 'Retired incident workflow', false, false, false, 1, 1, '', '', '', 'Admin', '2026-01-01 00:00:00')
ON CONFLICT (recid) DO NOTHING;
