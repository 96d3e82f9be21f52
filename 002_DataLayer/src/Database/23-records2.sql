-- Records, REST and OData, second part.
-- The incident number is the incident's unique key: the OData upsert (UpsertBusinessObjectHelper.Validate) takes only
-- fields that the metadata marks Unique as its UniqueKeys.
UPDATE frs_def_tables
   SET definition = jsonb_set(definition::jsonb, '{Fields,IncidentNumber,Unique}', 'true')::text
 WHERE tableref = 'Incident#';
