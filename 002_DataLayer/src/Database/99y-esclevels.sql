-- 99y-esclevels.sql: whether each escalation level of a watch (15-escalation.sql) has passed, L1Passed to L3Passed, as
-- BreachPassed is for the breach and a form's escalation progress bar reads them: the escalation pass of stubs/WorkflowEngine
-- runs a level's action once, when the running clock passes the level's time L<n>DateTime.
ALTER TABLE frs_data_escalation_watch
    ADD COLUMN IF NOT EXISTS l1passed boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS l2passed boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS l3passed boolean DEFAULT false;
CREATE OR REPLACE VIEW bradalin_data_escalation_watch AS SELECT * FROM frs_data_escalation_watch;

UPDATE frs_def_tables SET definition = (definition::jsonb || jsonb_build_object('Fields', (definition::jsonb -> 'Fields')
    || (SELECT jsonb_object_agg(n, (definition::jsonb #> '{Fields,BreachPassed}')
        || jsonb_build_object('FieldName', n, 'DisplayName', n, 'DesignerName', n)) FROM unnest(ARRAY['L1Passed', 'L2Passed', 'L3Passed']) n)))::text
WHERE tableref = 'Bradalin_data_escalation_watch#' AND NOT (definition::jsonb -> 'Fields') ? 'L1Passed';
