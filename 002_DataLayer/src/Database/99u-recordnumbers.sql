-- 99u-recordnumbers.sql: the number and first status of a new problem and a new change. The rules of Problem# and Change#
-- (03-metadata.sql) had no default values but the system fields' (54-audit.sql), so a problem or change inserted through
-- Save.asmx, IPCMService or OData kept ProblemNumber/ChangeNumber and Status empty and their counters stood still.
-- As Incident#'s rule: the number from the object's counter (frs_def_counters ProblemNumber, ChangeNumber) and the first
-- status of its Status validation list (FRS_Status by SortOrder: Logged; the change status workflow starts at Logged too).
UPDATE frs_def_rules r SET definition = jsonb_set(d, '{DefaultValues}', jsonb_build_array(
        jsonb_build_object('Name', v.num, 'FieldName', v.num, 'Description', NULL, 'Disable', false, 'Expression',
            jsonb_build_object('Tree', jsonb_build_object('FunctionName', 'GetNextCounter', 'Arguments',
                    jsonb_build_array(jsonb_build_object('Value', v.num, 'IsHex', false, 'IsVerbatimText', false, 'Kind', 23)),
                    'IsMethod', false, 'Kind', 20),
                'FieldRefs', '[]'::jsonb, 'Source', '$(GetNextCounter("' || v.num || '"))', 'Name', NULL, 'Description', NULL,
                'IsFullExpression', true, 'ValidationStatus', 0)),
        jsonb_build_object('Name', 'Status', 'FieldName', 'Status', 'Description', NULL, 'Disable', false, 'Expression',
            jsonb_build_object('Tree', jsonb_build_object('Value', 'Logged', 'IsHex', false, 'IsVerbatimText', false, 'Kind', 23),
                'FieldRefs', '[]'::jsonb, 'Source', 'Logged', 'Name', NULL, 'Description', NULL,
                'IsFullExpression', true, 'ValidationStatus', 0)))
    || (d -> 'DefaultValues'))::text
FROM (SELECT tableref, definition::jsonb AS d FROM frs_def_rules) s,
    (VALUES ('Problem#', 'ProblemNumber'), ('Change#', 'ChangeNumber')) v(tableref, num)
WHERE s.tableref = r.tableref AND v.tableref = r.tableref
    AND NOT (d -> 'DefaultValues') @> jsonb_build_array(jsonb_build_object('FieldName', v.num));
