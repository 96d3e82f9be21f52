-- Workspace, quick action, attachment and image tables of the tenant database, loaded by tools/db/db.sh after the
-- earlier files: the tables that 001_SaaSWebUI/src/QuickActions, Handlers and 002_DataLayer/src/AttachmentsController.cs
-- read and write by name, with the columns the code names. Strings are citext, bit is boolean, datetime is timestamp.

-- metadata permissions of a business object (PermissionMetaData, MetaDataPermissionsController): none stored means
-- every operation is allowed
CREATE TABLE IF NOT EXISTS frs_def_metadata_permissions (
    tableref citext PRIMARY KEY,
    definition citext NOT NULL,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext,
    revision citext,
    createdby citext
);
CREATE OR REPLACE VIEW bradalin_def_metadata_permissions AS SELECT * FROM frs_def_metadata_permissions;

-- a link workspace of the Admin role (Layout/Workspaces.cs: a workspace whose configuration has Module and Url is
-- opened by its Link, e.g. through RunWorkspaceLink.go)
UPDATE frs_def_role_desktops
SET definition = jsonb_set(definition::jsonb, '{Workspaces}', (definition::jsonb -> 'Workspaces') || jsonb_build_array(jsonb_build_object(
        'tabTitle', 'IncidentLoader', 'workspaceType', 'LinkWorkspace',
        'jsonConfig', '{"Module":"Incident","Url":"~/WorkspaceLoader.aspx?Id=Incident%23&LayoutName=Incident.Layout&Profile=Runtime"}',
        'tabVisible', true, 'tabClosable', true)))::text
WHERE roleid = 'Admin' AND definition NOT LIKE '%IncidentLoader%';
