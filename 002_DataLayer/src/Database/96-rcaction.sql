-- 96-rcaction.sql: the filter lists of the change calendar (ChangeCalendarHandler.ashx?action=getFilters, CalendarAgent.GetFilters),
-- which no file made ("Table not found"): the change status workflow (a step from one status to the next; the filter lists each next
-- status with its steps), the CI categories and the types of change, each ordered by SortOrder.
CREATE TABLE IF NOT EXISTS changestatusworkflow (recid citext PRIMARY KEY, fromstatus citext, nextstatus citext, sortorder int);
CREATE TABLE IF NOT EXISTS frs_cicategory (recid citext PRIMARY KEY, category citext, sortorder int);
CREATE TABLE IF NOT EXISTS changetypeofchange (recid citext PRIMARY KEY, typeofchange citext, sortorder int);
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t || '#', t, t, d, catalog2_tabledef(t || '#', t, d, jsonb_build_array(jsonb_build_array('RecId', 'Text', 32),
        jsonb_build_array(f, 'Text', 254), jsonb_build_array('SortOrder', 'Integer', 0)) || g, '{}'), '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('ChangeStatusWorkFlow', 'Change Status Workflow', 'NextStatus', '[["FromStatus", "Text", 254]]'::jsonb),
    ('FRS_CICategory', 'CI Category', 'Category', '[]'::jsonb), ('ChangeTypeOfChange', 'Type of Change', 'TypeOfChange', '[]'::jsonb)) v(t, d, f, g)
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY(SELECT tableref::text FROM frs_def_tables WHERE tableref IN ('ChangeStatusWorkFlow#', 'FRS_CICategory#', 'ChangeTypeOfChange#')));
INSERT INTO changestatusworkflow VALUES
    ('96000000000000000000000000000001', 'Logged', 'Requested', 1), ('96000000000000000000000000000002', 'Requested', 'Scheduled', 2),
    ('96000000000000000000000000000003', 'Requested', 'Cancelled', 3), ('96000000000000000000000000000004', 'Scheduled', 'Implemented', 4),
    ('96000000000000000000000000000005', 'Scheduled', 'Cancelled', 5), ('96000000000000000000000000000006', 'Implemented', 'Closed', 6)
ON CONFLICT DO NOTHING;
INSERT INTO frs_cicategory VALUES ('96000000000000000000000000000011', 'Computer', 1), ('96000000000000000000000000000012', 'Service', 2),
    ('96000000000000000000000000000013', 'Contract', 3)
ON CONFLICT DO NOTHING;
INSERT INTO changetypeofchange VALUES ('96000000000000000000000000000021', 'Minor', 1), ('96000000000000000000000000000022', 'Normal', 2),
    ('96000000000000000000000000000023', 'Major', 3), ('96000000000000000000000000000024', 'Emergency', 4)
ON CONFLICT DO NOTHING;
