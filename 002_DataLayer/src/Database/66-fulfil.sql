-- 66-fulfil.sql: the workflow that the Network Access offering's fulfilment plan names (servicereqfulfillmentplan of
-- 05-catalog.sql, WorkflowId WF000000000000000000000000000001): FulfillmentController.Fulfill queues its event for a
-- submitted request, and the workflow engine runs the definition of that id on the request (start, then stop).
INSERT INTO frs_def_workflow_type (recid, name, displayname, description, objecttype, category, isinternal, createdby, createddatetime)
VALUES ('WF000000000000000000000000000000', 'Network access fulfilment', 'Network access fulfilment', 'Fulfils a request for network access', 'ServiceReq#', 'ServiceReq', false, 'Admin', '2026-01-01 00:00:00')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_workflow_definition (recid, workflowtypelink_recid, workflowtypelink_category, name, isactive, ispublished, isdeleted, defversion, majordefversion, details, triggerdetails, exceptionhandling, createdby, createddatetime)
VALUES ('WF000000000000000000000000000001', 'WF000000000000000000000000000000', 'Frs_def_workflow_type', 'Network access fulfilment', true, true, false, 1, 1,
        '<?xml version=''1.0'' encoding=''utf-16le'' ?><scenario xmlns=''http://bridera.com/saas/workflow/Bpe_workflow.xsd''><id>S1</id><title>Network access fulfilment</title>'
        || '<context><category>businessObjectType</category><value>ServiceReq#</value></context><blocks>'
        || '<block><id>B1</id><type>start</type><title>Start</title><blockProperties/><exits><exit><title>ok</title><id>E1</id><links><link><blockId>B2</blockId><id>L1</id></link></links></exit></exits></block>'
        || '<block><id>B2</id><type>stop</type><title>Stop</title><blockProperties/><exits/></block></blocks></scenario>',
        '', '', 'Admin', '2026-01-01 00:00:00')
ON CONFLICT (recid) DO NOTHING;

-- the self-service role reads the price items that an offering's list parameter offers (validation list HardwarePriceItems
-- of 24-catalog3.sql, queried by ServiceCatalogService.QueryValidParameterValues while the user fills in the request)
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::text::jsonb, '{Policy,BusinessObjectRights}',
    (definition::text::jsonb #> '{Policy,BusinessObjectRights}') || '{"FRS_PriceItem#":{"Rights":1,"DefaultFieldRights":1}}')::text
WHERE roleid = 'SelfService';
