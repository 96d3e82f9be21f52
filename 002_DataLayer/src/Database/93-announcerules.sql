-- 93-announcerules.sql: the rule record of the self-service announcements (74-ssannounce.sql), which comes after 62-audit2.sql gave
-- the other objects theirs: without it the web client's save and the REST API refuse a new announcement ("Rule definition for
-- business object Announcement# was not found."). It holds the created/modified system-field rules as 62-audit2.sql writes them.
WITH r(k, j) AS (
    SELECT k, jsonb_build_object('Name', CASE k WHEN 'D' THEN 'Initialization Rule for Announcement.' || f || ' (Default)' ELSE 'Before-save Rule for Announcement.' || f END,
        'FieldName', f, 'Description', NULL, 'Disable', false, 'Expression', jsonb_build_object('Tree', jsonb_build_object('FunctionName', fn,
            'Arguments', '[]'::jsonb, 'IsMethod', false, 'Kind', 20), 'FieldRefs', '[]'::jsonb, 'Source', '$(' || fn || '())', 'Name', NULL,
            'Description', NULL, 'IsFullExpression', true, 'ValidationStatus', 0))
    FROM (VALUES ('LastModDateTime', 'CurrentDateTime'), ('LastModBy', 'CurrentLoginId'), ('CreatedDateTime', 'CurrentDateTime'), ('CreatedBy', 'CurrentLoginId')) a(f, fn),
        (VALUES ('D'), ('B')) b(k)
    WHERE k = 'D' OR f LIKE 'LastMod%')
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT 'Announcement#', jsonb_build_object('Id', 'Announcement#', 'TableRef', 'Announcement#', 'Revision', 0, 'LastModified', '0001-01-01T00:00:00Z',
    'AutoFill', '{}'::jsonb, 'ReadOnlyExpressions', '{}'::jsonb, 'RequiredExpressions', '{}'::jsonb, 'RegExValidationRules', '{}'::jsonb,
    'ReadOnlyDisabled', '{}'::jsonb, 'RequiredDisabled', '{}'::jsonb, 'ReadOnlyStrict', '{}'::jsonb, 'ValidationOnSave', '[]'::jsonb, 'TenantMetaRevision', 0,
    'DefaultValues', (SELECT jsonb_agg(j) FROM r WHERE k = 'D'), 'BeforeSaveValues', (SELECT jsonb_agg(j) FROM r WHERE k = 'B'))::text,
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
