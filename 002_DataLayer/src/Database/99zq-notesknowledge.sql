-- 99zq-notesknowledge.sql: a self-service user's note on a request, and the number of a new knowledge article.
-- A note (ServiceCatalog/ServiceSubscription.asmx InsertNote) is a Journal#Notes record (18-integrations2.sql) whose
-- ParentLink_RecID/ParentLink_Category name the request; 16-catalog2.sql gave the self-service role no rights there, so
-- User1's note was refused ("Access denied to table Journal#Notes"). The role reads and adds notes (Rights 3).
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::text::jsonb, '{Policy,BusinessObjectRights}',
    (definition::text::jsonb #> '{Policy,BusinessObjectRights}') || '{"Journal#Notes":{"Rights":3,"DefaultFieldRights":5}}'::jsonb)::text
WHERE roleid = 'SelfService';

-- The number of a new knowledge article. The rules of FRS_Knowledge# and FRS_Knowledge#Document
-- (03-metadata.sql) had no default values but the system fields' (62-audit2.sql), so an article inserted through the
-- integration import, IPCMService UpsertObject or OData kept its KnowledgeNumber empty and the seeded counter stood still.
-- As Incident#'s rule (and 99u-recordnumbers.sql): the number from the counter KnowledgeCounter (frs_def_counters).
UPDATE frs_def_rules r SET definition = jsonb_set(d, '{DefaultValues}', jsonb_build_array(
        jsonb_build_object('Name', 'KnowledgeNumber', 'FieldName', 'KnowledgeNumber', 'Description', NULL, 'Disable', false, 'Expression',
            jsonb_build_object('Tree', jsonb_build_object('FunctionName', 'GetNextCounter', 'Arguments',
                    jsonb_build_array(jsonb_build_object('Value', 'KnowledgeCounter', 'IsHex', false, 'IsVerbatimText', false, 'Kind', 23)),
                    'IsMethod', false, 'Kind', 20),
                'FieldRefs', '[]'::jsonb, 'Source', '$(GetNextCounter("KnowledgeCounter"))', 'Name', NULL, 'Description', NULL,
                'IsFullExpression', true, 'ValidationStatus', 0)))
    || (d -> 'DefaultValues'))::text
FROM (SELECT tableref, definition::jsonb AS d FROM frs_def_rules) s
WHERE s.tableref = r.tableref AND r.tableref IN ('FRS_Knowledge#', 'FRS_Knowledge#Document')
    AND NOT (d -> 'DefaultValues') @> '[{"FieldName": "KnowledgeNumber"}]'::jsonb;
