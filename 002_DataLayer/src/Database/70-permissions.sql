-- 70-permissions.sql: the metadata permissions of the seeded business objects (PermissionMetaData, keyed by TableRef), which
-- saving a business object reads (MetaDataPermissionsController.ValidatePermissionsOnUpdate: "does not exist" without a
-- row). Each gets every operation, as new PermissionMetaData(tableRef) of the code when none is stored.
INSERT INTO frs_def_permissions (tableref, definition, lastmodified, modifiedby)
SELECT tableref, json_build_object('TableRef', tableref, 'Permissions', 'AllOps', 'Forms', 'AllOps', 'Lists', 'AllOps',
    'Layouts', 'AllOps', 'TriggeredActions', 'AllOps', 'ValidationLists', 'AllOps', 'QuickActions', 'AllOps',
    'Searches', 'AllOps', 'Workflows', 'AllOps', 'Rules', 'AllOps', 'DashboardParts', 'AllOps', 'Fields', 'AllOps',
    'Relationships', 'AllOps')::text, '2026-01-01 00:00:00', 'Admin'
FROM frs_def_tables
ON CONFLICT (tableref) DO NOTHING;

-- what the designer writes in every business object it makes, the table's FieldsPublicEncryption, which saving one reads
-- (BusinessObjectValidator.CheckAsymmetricKeys): the seeded objects stored without it get it
UPDATE frs_def_tables SET definition = regexp_replace(definition, '^\s*\{', '{"FieldsPublicEncryption":{},')
WHERE NOT definition::jsonb ? 'FieldsPublicEncryption';
