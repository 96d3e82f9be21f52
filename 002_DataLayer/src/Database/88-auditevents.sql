-- 88-auditevents.sql: the audit history's event type names (AuditHistoryMetadata.GenAuditHistoryEventTypeTableMetaData, which
-- nothing calls), that every audit history grid (AuditHistory_<Object>) joins by EnumInt = AuditHistoryEventType (AuditEventType).
CREATE TABLE IF NOT EXISTS audithistoryeventtypes (recid citext PRIMARY KEY, enumint integer NOT NULL, enumstring citext NOT NULL);
INSERT INTO audithistoryeventtypes VALUES ('AUDITEVENTTYPE00000000000000001', 1, 'Insert'), ('AUDITEVENTTYPE00000000000000002', 2, 'Update'),
    ('AUDITEVENTTYPE00000000000000003', 3, 'Link'), ('AUDITEVENTTYPE00000000000000004', 4, 'Unlink') ON CONFLICT DO NOTHING;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, issystem, definition, lastmodified, modifiedby)
SELECT 'AuditHistoryEventTypes#', 'AuditHistoryEventTypes', 'AuditHistoryEventTypes', 'AuditHistoryEventTypes', true,
    jsonb_set(catalog2_tabledef('AuditHistoryEventTypes#', 'AuditHistoryEventTypes', 'AuditHistoryEventTypes',
        '[["RecId","Text",32],["EnumInt","Int",0],["EnumString","Text",20]]'::jsonb, '{}'::jsonb)::jsonb, '{System}', 'true')::text,
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
