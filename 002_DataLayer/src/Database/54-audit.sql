-- System field rules of the record objects, as the designer gives every new object (CompositeTable DefaultSystemFields):
-- CreatedBy/CreatedDateTime/LastModBy/LastModDateTime default values, and LastModBy/LastModDateTime before-save values.
WITH a(f, fn) AS (VALUES ('CreatedBy', 'CurrentLoginId'), ('CreatedDateTime', 'CurrentDateTime'), ('LastModBy', 'CurrentLoginId'), ('LastModDateTime', 'CurrentDateTime')),
rule(f, j) AS (
    SELECT f, jsonb_build_object('Name', f, 'FieldName', f, 'Description', NULL, 'Disable', false, 'Expression',
        jsonb_build_object('Tree', jsonb_build_object('FunctionName', fn, 'Arguments', '[]'::jsonb, 'IsMethod', false, 'Kind', 20),
            'FieldRefs', '[]'::jsonb, 'Source', '$(' || fn || '())', 'Name', NULL, 'Description', NULL, 'IsFullExpression', true, 'ValidationStatus', 0))
    FROM a)
UPDATE frs_def_rules r SET definition = jsonb_set(jsonb_set(d,
        '{DefaultValues}', (d -> 'DefaultValues') || COALESCE((SELECT jsonb_agg(j) FROM rule
            WHERE NOT (d -> 'DefaultValues') @> jsonb_build_array(jsonb_build_object('FieldName', f))), '[]'::jsonb)),
        '{BeforeSaveValues}', (d -> 'BeforeSaveValues') || COALESCE((SELECT jsonb_agg(j) FROM rule WHERE f LIKE 'LastMod%'
            AND NOT (d -> 'BeforeSaveValues') @> jsonb_build_array(jsonb_build_object('FieldName', f))), '[]'::jsonb))::text
FROM (SELECT tableref, definition::jsonb AS d FROM frs_def_rules) s
WHERE s.tableref = r.tableref AND r.tableref IN ('Incident#', 'ServiceReq#', 'Change#', 'Problem#');
