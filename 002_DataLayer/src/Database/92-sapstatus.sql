-- SAP integration settings: the three incident status fields of Bradalin_def_integration_sap_config# are validated by the
-- incident's status list (as Incident#'s Status), which SAPConfigController.GetSAPIntegrationConfig reads for its status choices.
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{ValidatedFields}', (definition::text::jsonb -> 'ValidatedFields') ||
    '{"VerifySolutionIncidentStatus":{"ValidatorRef":"B813E1BDF4334A2614E999A1809F2247","IsStateTransition":false},"ClosedIncidentStatus":{"ValidatorRef":"B813E1BDF4334A2614E999A1809F2247","IsStateTransition":false},"RejectSolutionIncidentStatus":{"ValidatorRef":"B813E1BDF4334A2614E999A1809F2247","IsStateTransition":false}}'::jsonb)::text
WHERE tableref = 'Bradalin_def_integration_sap_config#';
