-- 94-inbox.sql: the inbox monitor. A tenant's incoming mailboxes (TenantEmailMailbox: ConnectionUtilities reads
-- their secrets, the staging copy their UserName/EnableEmailListener) and the monitor items of each mailbox (TenantEmailMonitorItem,
-- the columns of DataLayer.Email.Definition.InboxMonitorItem), both business objects an administrator edits; the items' actions
-- (TenantEmailMonitorItemAction) and the e-mail properties a condition may test (EmailProperties, the IEmailData fields) that
-- InboxMonitorItemRepository reads; Frs_def_integration_connection_t, where it looks for a mailbox's integration connection.
CREATE TABLE IF NOT EXISTS tenantemailmailbox (
    recid citext PRIMARY KEY, name citext, username citext, password citext, enableemaillistener boolean DEFAULT false,
    integrationname citext, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp
);
CREATE TABLE IF NOT EXISTS tenantemailmonitoritem (
    recid citext PRIMARY KEY, monitoritemname citext, monitoritemdescription citext, executionorder smallint,
    parenttenantmailboxid_recid citext, executeifrecordfound boolean, executeifexpressiontrue boolean, executeifcustomerfound boolean,
    useactioncondition1 boolean, actioncondition1emailproperty citext, actioncondition1operator citext, actioncondition1criteria citext,
    useactioncondition2 boolean, actioncondition2emailproperty citext, actioncondition2operator citext, actioncondition2criteria citext,
    useactioncondition3 boolean, actioncondition3emailproperty citext, actioncondition3operator citext, actioncondition3criteria citext,
    useactioncondition4 boolean, actioncondition4emailproperty citext, actioncondition4operator citext, actioncondition4criteria citext,
    createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    -- GetMonitorItemsByParentId filters the items by ParentID: the mailbox link under that name
    parentid citext GENERATED ALWAYS AS (parenttenantmailboxid_recid) STORED
);
CREATE TABLE IF NOT EXISTS tenantemailmonitoritemaction (
    recid citext PRIMARY KEY, parentid citext, name citext, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp
);
CREATE TABLE IF NOT EXISTS emailproperties (
    recid citext PRIMARY KEY, propertydisplayname citext, propertyname citext, readonly boolean DEFAULT true,
    createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp
);
-- the mailbox's integration connection is written read-only (InsertIntoIntegrationConnectionTable)
ALTER TABLE frs_def_integration_connection ADD COLUMN IF NOT EXISTS readonly boolean DEFAULT false;
CREATE OR REPLACE VIEW frs_def_integration_connection_t AS SELECT * FROM frs_def_integration_connection;

INSERT INTO emailproperties (recid, propertydisplayname, propertyname, createdby, createddatetime, lastmodby, lastmoddatetime)
SELECT 'EMAILPROPERTY0000000000000000' || lpad(n::text, 3, '0'), d, p, 'Admin', '2026-01-01', 'Admin', '2026-01-01'
FROM (VALUES (1, 'From', 'From'), (2, 'To', 'To'), (3, 'CC', 'CC'), (4, 'Subject', 'Subject'), (5, 'Body (plain text)', 'BodyPlainText'),
    (6, 'Attachment count', 'AttachmentCount'), (7, 'Date received', 'DateTimeReceived')) AS e(n, d, p)
ON CONFLICT DO NOTHING;

INSERT INTO tenantemailmailbox (recid, name, username, password, enableemaillistener, createdby, createddatetime, lastmodby, lastmoddatetime)
VALUES ('INBOXMAILBOX00000000000000000001', 'Service Desk Inbox', 'servicedesk@localhost', NULL, true, 'Admin', '2026-01-01', 'Admin', '2026-01-01')
ON CONFLICT DO NOTHING;

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, catalog2_tabledef(t.ref, t.name, t.display, t.fields::jsonb, '{}'), '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('TenantEmailMailbox#', 'TenantEmailMailbox', 'Inbox Mailbox', '[["RecId","Text",32],["Name","Text",100],["UserName","Text",254],
      ["Password","Text",254],["EnableEmailListener","Boolean",0],["IntegrationName","Text",254],["CreatedBy","Text",254],
      ["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0]]'),
    ('TenantEmailMonitorItem#', 'TenantEmailMonitorItem', 'Inbox Monitor Item', '[["RecId","Text",32],["MonitorItemName","Text",100],
      ["MonitorItemDescription","Text",0],["ExecutionOrder","Integer",0],["ParentTenantMailboxID_RecID","Text",32],
      ["ExecuteIfRecordFound","Boolean",0],["ExecuteIfExpressionTrue","Boolean",0],["ExecuteIfCustomerFound","Boolean",0],
      ["UseActionCondition1","Boolean",0],["ActionCondition1EmailProperty","Text",100],["ActionCondition1Operator","Text",20],["ActionCondition1Criteria","Text",254],
      ["UseActionCondition2","Boolean",0],["ActionCondition2EmailProperty","Text",100],["ActionCondition2Operator","Text",20],["ActionCondition2Criteria","Text",254],
      ["UseActionCondition3","Boolean",0],["ActionCondition3EmailProperty","Text",100],["ActionCondition3Operator","Text",20],["ActionCondition3Criteria","Text",254],
      ["UseActionCondition4","Boolean",0],["ActionCondition4EmailProperty","Text",100],["ActionCondition4Operator","Text",20],["ActionCondition4Criteria","Text",254],
      ["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0]]')
) AS t(ref, name, display, fields)
ON CONFLICT (tableref) DO NOTHING;

SELECT seed_all_ops_permissions(ARRAY(SELECT tableref::text FROM frs_def_tables WHERE tableref IN ('TenantEmailMailbox#', 'TenantEmailMonitorItem#')));

-- their rules: those of Profile# (who made and last changed a record, and when), under their own names
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT t.ref, replace(replace(r.definition, '"Profile#"', '"' || t.ref || '"'), ' Profile.', ' ' || replace(t.ref, '#', '.')), '2026-01-01 00:00:00', 'Admin'
FROM frs_def_rules r CROSS JOIN (VALUES ('TenantEmailMailbox#'), ('TenantEmailMonitorItem#')) AS t(ref)
WHERE r.tableref = 'Profile#'
ON CONFLICT (tableref) DO NOTHING;
