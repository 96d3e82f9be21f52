-- 99x-grantroles.sql: the Admin role may grant the Report Manager role of 56-rptmgr.sql: its policy's GrantAllowRoles
-- (03-metadata.sql) named only Admin and SelfService, so assigning ReportManager to a user was refused
-- (ObjectTransaction VerifyUserRoleLinkingPermissions).
UPDATE frs_def_role_policy SET definition = jsonb_set(definition::jsonb, '{Policy,GrantAllowRoles}',
    (definition::jsonb #> '{Policy,GrantAllowRoles}') || '["ReportManager"]'::jsonb)::text
WHERE roleid = 'Admin' AND NOT (definition::jsonb #> '{Policy,GrantAllowRoles}') ? 'ReportManager';
