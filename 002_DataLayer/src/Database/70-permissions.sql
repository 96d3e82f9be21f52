-- 70-permissions.sql: the metadata permissions of the seeded business objects (PermissionMetaData, keyed by TableRef), which
-- saving a business object reads (MetaDataPermissionsController.ValidatePermissionsOnUpdate: "does not exist" without a
-- row). Each gets every operation, as new PermissionMetaData(tableRef) of the code when none is stored; the later seed
-- files call seed_all_ops_permissions for the objects they add.
CREATE FUNCTION seed_all_ops_permissions(refs text[]) RETURNS void LANGUAGE sql AS $$
INSERT INTO frs_def_permissions (tableref, definition, lastmodified, modifiedby)
SELECT ref, json_build_object('TableRef', ref, 'Permissions', 'AllOps', 'Forms', 'AllOps', 'Lists', 'AllOps',
    'Layouts', 'AllOps', 'TriggeredActions', 'AllOps', 'ValidationLists', 'AllOps', 'QuickActions', 'AllOps',
    'Searches', 'AllOps', 'Workflows', 'AllOps', 'Rules', 'AllOps', 'DashboardParts', 'AllOps', 'Fields', 'AllOps',
    'Relationships', 'AllOps')::text, '2026-01-01 00:00:00', 'Admin'
FROM unnest(refs) AS ref
ON CONFLICT (tableref) DO NOTHING
$$;
SELECT seed_all_ops_permissions(ARRAY(SELECT tableref::text FROM frs_def_tables));

-- what the designer writes in every business object it makes (BoMetadataController.PreparePrimaryKey, the table's
-- FieldsPublicEncryption), which saving one compares with (BoChange.FindChangedIndexes: a primary key missing from the stored
-- definition is an index to add; BusinessObjectValidator.CheckAsymmetricKeys reads FieldsPublicEncryption): the seeded objects
-- stored without them get them
UPDATE frs_def_tables SET definition = regexp_replace(definition, '^\s*\{', '{"FieldsPublicEncryption":{},')
WHERE NOT definition::jsonb ? 'FieldsPublicEncryption';
UPDATE frs_def_tables SET definition = regexp_replace(definition, '"Indexes"\s*:\s*\{\s*\}', '"Indexes":{"PK_' || tablename || '":'
    || json_build_object('IndexName', 'PK_' || tablename, 'Unique', true, 'System', true, 'IsClustered', false, 'IsDisabled', false,
    'IsPrimaryKey', true, 'Origin', 'System', 'Fields', json_build_array(json_build_object('FieldRef', definition::jsonb ->> 'PrimaryKeyFieldRef',
    'Order', 'Ascending', 'Included', false, 'KeyOrdinal', 1, 'Rank', 0)))::text || '}')
WHERE definition::jsonb -> 'Indexes' = '{}'::jsonb AND definition::jsonb ->> 'ObjectType' IN ('Abstract', 'Simple')
  AND definition::jsonb ->> 'PrimaryKeyFieldRef' IS NOT NULL AND (SELECT relkind FROM pg_class WHERE oid = to_regclass(lower(tablename))) = 'r';
-- and those tables' own keys carry that name, as the designer's tables have theirs: the schema sync (DBMaintain.SyncDbSctructure)
-- matches the keys it reads from the database with the definition's indexes by name
DO $$ DECLARE k record; BEGIN
FOR k IN SELECT DISTINCT ON (c.conrelid) c.conrelid::regclass AS rel, c.conname, 'PK_' || d.tablename AS name FROM frs_def_tables d
    JOIN pg_constraint c ON c.conrelid = to_regclass(lower(d.tablename)) AND c.contype = 'p' WHERE d.definition::jsonb -> 'Indexes' ? ('PK_' || d.tablename)
LOOP EXECUTE format('ALTER TABLE %s RENAME CONSTRAINT %I TO %I', k.rel, k.conname, k.name); END LOOP; END $$;
