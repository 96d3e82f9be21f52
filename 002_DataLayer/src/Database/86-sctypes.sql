-- 86-sctypes.sql: the Incident object's full-text index (Subject, Symptom), which the grid keyword and the mobile
-- workspace's full-text search (SearchConditionType FullText) search in
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{FullTextSearchIndex}',
  '{"ChangeTracking":"Auto","StopList":"System","Fields":{"Subject":{},"Symptom":{}}}'::jsonb)::text
WHERE tableref = 'Incident#';
