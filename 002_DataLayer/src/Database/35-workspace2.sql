-- Data workspaces: the HTML pages that a role's URL workspace shows when its configuration has IsUrl "False"
-- (Handlers/URLDataWorkspaceHandler: the record named by the workspace's HtmlId, its Html field; the designer lists
-- them by Name, AppDesignCtrl.GetWorkspaceDataNames).
CREATE TABLE IF NOT EXISTS frs_data_workspace (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    name citext,
    html citext,
    createdby citext,
    createddatetime timestamp DEFAULT (now() AT TIME ZONE 'utc'),
    lastmodby citext,
    lastmoddatetime timestamp
);
CREATE OR REPLACE VIEW bradalin_data_workspace AS SELECT * FROM frs_data_workspace;
INSERT INTO frs_data_workspace (recid, name, html, createdby) VALUES
    ('7C1E2A9B3D4F4A6B8C0D1E2F3A4B5C01', 'Service desk welcome', '<h1>Service desk</h1><p>Call 555-0100 for urgent incidents.</p>', 'Admin'),
    ('7C1E2A9B3D4F4A6B8C0D1E2F3A4B5C02', 'Opening hours', '<h1>Opening hours</h1><p>Monday to Friday, 8:00 to 18:00.</p>', 'Admin')
ON CONFLICT (recid) DO NOTHING;

-- URL workspaces of the Admin role: two data workspaces and one web address (the handler shows no data for that one)
UPDATE frs_def_role_desktops
SET definition = jsonb_set(definition::jsonb, '{Workspaces}', (definition::jsonb -> 'Workspaces') || jsonb_build_array(
    jsonb_build_object('tabTitle', 'Welcome', 'workspaceType', 'UrlWorkspace', 'tabVisible', true, 'tabClosable', true,
        'jsonConfig', '{"IsUrl":"False","HtmlId":"7C1E2A9B3D4F4A6B8C0D1E2F3A4B5C01","HtmlName":"Service desk welcome"}'),
    jsonb_build_object('tabTitle', 'Hours', 'workspaceType', 'UrlWorkspace', 'tabVisible', true, 'tabClosable', true,
        'jsonConfig', '{"IsUrl":"False","HtmlId":"7C1E2A9B3D4F4A6B8C0D1E2F3A4B5C02","HtmlName":"Opening hours"}'),
    jsonb_build_object('tabTitle', 'Intranet', 'workspaceType', 'UrlWorkspace', 'tabVisible', true, 'tabClosable', true,
        'jsonConfig', '{"IsUrl":"True","Url":"http://127.0.0.1/intranet"}')))::text
WHERE roleid = 'Admin' AND definition NOT LIKE '%"UrlWorkspace"%';
