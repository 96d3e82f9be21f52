-- 99a-signin4.sql: the team object StandardUserTeam# with two teams, which SelfRegistrationService GetAvailableTeams and the
-- setup wizard's teams (ApplicationSetup.asmx LoadTeams, SaveTeam) read and write ('relation "standarduserteam" does not
-- exist'); the employee's team relationship "Rev2" (team members, FusionLink) that AuthorizationSaaS.GetUserTeams follows,
-- Admin a member of the service desk; the OpenID 2.0 identity of User1 at the provider TestOpenId (20-oidc.sql).
CREATE TABLE IF NOT EXISTS standarduserteam (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    team citext,
    teamemail citext,
    isservicedesk boolean NOT NULL DEFAULT false,
    managerlink_recid citext,
    managerlink_category citext,
    teammanager citext,
    teammanageremail citext
);
INSERT INTO standarduserteam (recid, createdby, createddatetime, lastmodby, lastmoddatetime, team, teamemail, isservicedesk,
    managerlink_recid, managerlink_category, teammanager, teammanageremail) VALUES
    ('99A00000000000000000000000000011', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Service Desk',
     'servicedesk@localhost', true, '9E0E23752DDDD4A29C087F402AB51E48', 'Profile.Employee', 'Admin', 'admin@localhost'),
    ('99A00000000000000000000000000012', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Network Support',
     'network@localhost', false, '9E0E23752DDDD4A29C087F402AB51E48', 'Profile.Employee', 'Admin', 'admin@localhost')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'StandardUserTeam#', 'StandardUserTeam', 'StandardUserTeam', 'Team', (catalog2_tabledef('StandardUserTeam#', 'StandardUserTeam', 'Team',
    '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
      ["Team","Text",100],["TeamEmail","Text",254],["IsServiceDesk","Boolean",0],["ManagerLink_RecID","Text",32],
      ["ManagerLink_Category","Text",254],["TeamManager","Text",254],["TeamManagerEmail","Text",254]]', '{}')::jsonb
    || '{"DisplayFieldRef":"Team"}')::text, '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT 'StandardUserTeam#', jsonb_build_object('Id', 'StandardUserTeam#', 'TableRef', 'StandardUserTeam#', 'Revision', 0,
    'LastModified', '0001-01-01T00:00:00Z', 'AutoFill', '{}'::jsonb, 'BeforeSaveValues', '[]'::jsonb, 'DefaultValues', '[]'::jsonb,
    'ReadOnlyExpressions', '{}'::jsonb, 'RequiredExpressions', '{}'::jsonb, 'RegExValidationRules', '{}'::jsonb,
    'ReadOnlyDisabled', '{}'::jsonb, 'RequiredDisabled', '{}'::jsonb, 'ReadOnlyStrict', '{}'::jsonb, 'ValidationOnSave', '[]'::jsonb,
    'TenantMetaRevision', 0)::text, '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY['StandardUserTeam#']);
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships,StandardUserTeam#.Rev2}',
    '{"Tag":"Rev2","DesignerName":"TeamMembers","DisplayName":"Team","Implementation":"LinkTable","LinkTableName":"","Direction":"Normal","HereCardinality":"Many","ThereCardinality":"Many","Binding":"ByReference","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"IsASymmetric":false,"FullTextSearchIndex":false,"IsCommonlyUsed":false,"IsDeprecated":false}'::jsonb)::text
WHERE tableref = 'Profile#Employee' AND NOT (definition::jsonb -> 'Relationships') ? 'StandardUserTeam#.Rev2';
INSERT INTO fusionlink (recid, sourceid, sourcename, targetid, targetname, relationshipname) VALUES
    ('99A00000000000000000000000000021', '9E0E23752DDDD4A29C087F402AB51E48', 'Profile', '99A00000000000000000000000000011',
     'StandardUserTeam', 'TeamMembers')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_externallogin (recid, login, ownerid, authprovider_recid, authprovider_category, createdby, createddatetime)
VALUES ('99A00000000000000000000000000031', 'http://127.0.0.1:8198/openid/user1', '6079D45FF0700CEDB2729BB1B3CD26D9',
    '6B4F2E1D0C9B8A7F6E5D4C3B2A190803', 'AuthenticationProvider', 'Admin', timestamp '2026-01-01')
ON CONFLICT (recid) DO NOTHING;
