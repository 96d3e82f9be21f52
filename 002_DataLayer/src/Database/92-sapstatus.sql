-- SAP integration settings: the three incident status fields of Bradalin_def_integration_sap_config# are validated by the
-- incident's status list (as Incident#'s Status), which SAPConfigController.GetSAPIntegrationConfig reads for its status choices;
-- as Status with Status_Valid, each keeps the status record's RecId in its own <field>_Valid.
ALTER TABLE bradalin_def_integration_sap_config ADD COLUMN IF NOT EXISTS verifysolutionincidentstatus_valid citext,
    ADD COLUMN IF NOT EXISTS closedincidentstatus_valid citext, ADD COLUMN IF NOT EXISTS rejectsolutionincidentstatus_valid citext;
UPDATE frs_def_tables SET definition = jsonb_set(jsonb_set(definition::text::jsonb, '{ValidatedFields}', (definition::text::jsonb -> 'ValidatedFields') ||
    '{"VerifySolutionIncidentStatus":{"ValidatorRef":"B813E1BDF4334A2614E999A1809F2247","IsStateTransition":false,"ValidatedIdFieldRef":"VerifySolutionIncidentStatus_Valid"},"ClosedIncidentStatus":{"ValidatorRef":"B813E1BDF4334A2614E999A1809F2247","IsStateTransition":false,"ValidatedIdFieldRef":"ClosedIncidentStatus_Valid"},"RejectSolutionIncidentStatus":{"ValidatorRef":"B813E1BDF4334A2614E999A1809F2247","IsStateTransition":false,"ValidatedIdFieldRef":"RejectSolutionIncidentStatus_Valid"}}'::jsonb),
    '{Fields}', (definition::text::jsonb -> 'Fields') || (SELECT jsonb_object_agg(f || '_Valid', (definition::text::jsonb -> 'Fields' -> f)
        || jsonb_build_object('FieldName', f || '_Valid', 'DisplayName', f || '_Valid', 'DesignerName', f || '_Valid', 'Length', 32))
        FROM unnest(ARRAY['VerifySolutionIncidentStatus', 'ClosedIncidentStatus', 'RejectSolutionIncidentStatus']) f))::text
WHERE tableref = 'Bradalin_def_integration_sap_config#';
