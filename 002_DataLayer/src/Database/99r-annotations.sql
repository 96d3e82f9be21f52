-- 99r-annotations.sql: the user object's annotated fields. The setup wizard's new team (ApplicationSetup.asmx SaveTeam,
-- SetupItems.cs Team.BeforeInsert) takes its manager's name and e-mail from ExpressionFunction.GetCurrentUserDisplayName /
-- GetCurrentUserEmail, which read the user object's field that carries the annotation UserBusinessObjectDisplayName or
-- UserBusinessObject (Authorization.GetCurrentUserObjectAnnotatedField, TableExtension.FindAnnotatedField); no seeded field
-- carried one, so both stayed empty. A field's annotations are its definition's "Annotations" object, the kind's name as key
-- (Maintenance.asmx.cs marks the Profile objects' owner fields so, with true). The Employee's DisplayName and PrimaryEmail
-- take them, in the group Profile# and its member Profile#Employee alike (the user table is the one or the other,
-- AuthorizationSaaS.BuildUserCacheEntryInternal).
UPDATE frs_def_tables
SET definition = jsonb_set(jsonb_set(definition::text::jsonb,
        '{Fields,DisplayName,Annotations}',
        coalesce(definition::text::jsonb #> '{Fields,DisplayName,Annotations}', '{}'::jsonb) || '{"UserBusinessObjectDisplayName":true}'::jsonb),
        '{Fields,PrimaryEmail,Annotations}',
        coalesce(definition::text::jsonb #> '{Fields,PrimaryEmail,Annotations}', '{}'::jsonb) || '{"UserBusinessObject":true}'::jsonb)::text
WHERE tableref IN ('Profile#', 'Profile#Employee');
