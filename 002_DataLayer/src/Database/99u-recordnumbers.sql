-- 99u-recordnumbers.sql: the number and first status of a new problem, change, service request and assignment. The rules
-- of Problem#, Change#, ServiceReq# and Task#Assignment (03-metadata.sql) had no default values but the system fields'
-- (54-audit.sql, 62-audit2.sql), so a record inserted through Save.asmx, IPCMService or OData kept its number and Status
-- empty and its counter stood still.
-- As Incident#'s rule: the number from the object's counter (frs_def_counters ProblemNumber, ChangeNumber, ServiceReqNumber,
-- TaskNumber for an assignment's AssignmentID) and the first status of its Status validation list (FRS_Status by SortOrder:
-- Logged, the change status workflow starts at Logged too; a request's Submitted; a task's Logged).
UPDATE frs_def_rules r SET definition = jsonb_set(d, '{DefaultValues}', jsonb_build_array(
        jsonb_build_object('Name', v.field, 'FieldName', v.field, 'Description', NULL, 'Disable', false, 'Expression',
            jsonb_build_object('Tree', jsonb_build_object('FunctionName', 'GetNextCounter', 'Arguments',
                    jsonb_build_array(jsonb_build_object('Value', v.num, 'IsHex', false, 'IsVerbatimText', false, 'Kind', 23)),
                    'IsMethod', false, 'Kind', 20),
                'FieldRefs', '[]'::jsonb, 'Source', '$(GetNextCounter("' || v.num || '"))', 'Name', NULL, 'Description', NULL,
                'IsFullExpression', true, 'ValidationStatus', 0)),
        jsonb_build_object('Name', 'Status', 'FieldName', 'Status', 'Description', NULL, 'Disable', false, 'Expression',
            jsonb_build_object('Tree', jsonb_build_object('Value', v.status, 'IsHex', false, 'IsVerbatimText', false, 'Kind', 23),
                'FieldRefs', '[]'::jsonb, 'Source', v.status, 'Name', NULL, 'Description', NULL,
                'IsFullExpression', true, 'ValidationStatus', 0)))
    || (d -> 'DefaultValues'))::text
FROM (SELECT tableref, definition::jsonb AS d FROM frs_def_rules) s,
    (VALUES ('Problem#', 'ProblemNumber', 'ProblemNumber', 'Logged'), ('Change#', 'ChangeNumber', 'ChangeNumber', 'Logged'),
        ('ServiceReq#', 'ServiceReqNumber', 'ServiceReqNumber', 'Submitted'), ('Task#Assignment', 'AssignmentID', 'TaskNumber', 'Logged'))
        v(tableref, field, num, status)
WHERE s.tableref = r.tableref AND v.tableref = r.tableref
    AND NOT (d -> 'DefaultValues') @> jsonb_build_array(jsonb_build_object('FieldName', v.field));
