-- 99i-validated.sql: the two validated fields that 99d-design2.sql and 99f-integ3.sql seeded without a ValidatedIdFieldRef.
-- The metadata check (Maintenance/MaintenceService.asmx CheckAppMetadata, BusinessObjectValidator.CheckValidatedFields) reads
-- it of every validated field and failed both objects with a NullReferenceException. As 98-priority.sql did for the
-- Incident's Priority, each validated field keeps its list record in <field>_Valid: the bot question library's FieldName in
-- a new FieldName_Valid, the DSM sync request's SyncRequestType in its SyncRequestType_Valid.
ALTER TABLE dallelix_microsoftteamsincidentquestionlibrary ADD COLUMN IF NOT EXISTS fieldname_valid citext;
UPDATE frs_def_tables SET definition = jsonb_set(jsonb_set(definition::jsonb, '{ValidatedFields,FieldName,ValidatedIdFieldRef}', '"FieldName_Valid"'),
    '{Fields,FieldName_Valid}', definition::jsonb->'Fields'->'FieldName' || '{"FieldName":"FieldName_Valid","DisplayName":"FieldName Valid","DesignerName":"FieldName_Valid","Length":32}')::text
WHERE tableref = 'dallelix_MicrosoftTeamsIncidentQuestionLibrary#' AND NOT definition::jsonb->'Fields' ? 'FieldName_Valid';
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{ValidatedFields,SyncRequestType,ValidatedIdFieldRef}', '"SyncRequestType_Valid"')::text
WHERE tableref = 'FRS_data_dsm_sync_request#';
