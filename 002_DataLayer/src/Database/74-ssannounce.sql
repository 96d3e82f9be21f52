-- Self-service announcements and FAQ, IPCM extension. SelfServiceSvc.GetAnnouncements reads the business
-- object Announcement# (Subject, Body, newest CreatedDateTime first, only those whose ExpirationDate is empty or still ahead);
-- the self-service role reads it and the FAQ# of GetTopTopics; IPCMController Get/SetCurrentUserIPCMExtension read and write
-- the signed-in employee's IPCM_OverrideDN.
CREATE TABLE IF NOT EXISTS announcement (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    subject citext,
    body citext,
    expirationdate timestamp
);
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'Announcement#', 'Announcement', 'Announcement', 'Announcement', jsonb_set(catalog2_tabledef('Announcement#', 'Announcement', 'Announcement',
    '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
      ["Subject","Text",254],["Body","Text",0],["ExpirationDate","DateTime",0]]', '{}')::jsonb, '{DisplayFieldRef}', '"Subject"')::text,
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY(SELECT tableref::text FROM frs_def_tables WHERE tableref = 'Announcement#'));
-- a current announcement and one that expired
INSERT INTO announcement (recid, createdby, createddatetime, lastmodby, lastmoddatetime, subject, body, expirationdate) VALUES
    ('A7000000000000000000000000000001', 'Admin', '2026-01-02 08:00:00', 'Admin', '2026-01-02 08:00:00', 'New VPN client',
     '<p>Install the <b>new VPN client</b> from the portal.</p>', NULL),
    ('A7000000000000000000000000000002', 'Admin', '2026-01-03 08:00:00', 'Admin', '2026-01-03 08:00:00', 'Mail outage on Saturday',
     'Mail was down from 6 to 8 am.', '2026-01-04 00:00:00')
ON CONFLICT DO NOTHING;

-- the self-service role reads the announcements and the FAQ
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::text::jsonb, '{Policy,BusinessObjectRights}',
    (definition::text::jsonb #> '{Policy,BusinessObjectRights}') || '{"Announcement#":{"Rights":1,"DefaultFieldRights":1},"FAQ#":{"Rights":1,"DefaultFieldRights":1}}'::jsonb)::text
WHERE roleid = 'SelfService';

-- the employee's IPCM extension (the directory number that overrides the phone for click-to-call)
ALTER TABLE profile ADD COLUMN IF NOT EXISTS ipcm_overridedn citext;
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Fields}', (definition::jsonb -> 'Fields') || '{"IPCM_OverrideDN":{"FieldName":"IPCM_OverrideDN","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"IPCM Extension","Unique":false,"DesignerName":"IPCM_OverrideDN","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}}'::jsonb)::text
WHERE tableref IN ('Profile#', 'Profile#Employee');
