-- An index name is its table's own in SQL Server (every audit table has an IndexAuditHistoryUpdatedRecId), the schema's in
-- PostgreSQL: the stand-in stores a created index as name$table (TSqlTranslator.KeepNameCase); the catalog reads its name
-- (its type from a joined list, which the planner can count: a computed type made it misjudge the schema reader's index query)
CREATE OR REPLACE VIEW sys.indexes AS SELECT x.indrelid::int AS object_id, x.indexrelid::int AS index_id, split_part(i.relname, '$', 1)::citext AS name,
    t.type, t.type_desc, x.indisunique AS is_unique, false AS is_disabled,
    pg_get_expr(x.indpred, x.indrelid)::citext AS filter_definition, x.indisprimary AS is_primary_key,
    EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = x.indexrelid AND k.contype = 'u') AS is_unique_constraint
FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid
    JOIN (VALUES (true, 1, 'CLUSTERED'::citext), (false, 2, 'NONCLUSTERED'::citext)) AS t(clustered, type, type_desc) ON t.clustered = x.indisclustered;
-- every object's permissions row (the designer writes one with each object it makes; the maintenance fix-up
-- SynchronizeMetadataPermissionsWithIsBradalinOwnedFlag reads it for each system object): these seeded ones had none, all operations
INSERT INTO frs_def_permissions (tableref, definition) SELECT t, replace(p.definition, '"Change#"', '"' || t || '"')
FROM frs_def_permissions p, unnest(ARRAY['AuditHistoryEventTypes#', 'FRS_SurveySession#', 'ServiceAgreement#', 'ServiceLevelPackage#']) t
WHERE p.tableref = 'Change#' ON CONFLICT DO NOTHING;
