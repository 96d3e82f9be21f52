-- 93-collab.sql: the rule record of the self-service announcements (74-ssannounce.sql), which comes after 62-audit2.sql gave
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
-- The tenant's IPCM (telephony) configuration FRS_IPCM_Integration#, one record: IPCMIntegration.asmx/AdminAPI.asmx GetIPCMConfiguration
-- read it ("Table not found" without it) and AdminAPI.asmx SaveIPCMConfiguration updates it (every record; it inserts none).
CREATE TABLE IF NOT EXISTS frs_ipcm_integration (
    recid citext PRIMARY KEY, ipcmadminemail citext, ipcmadminlocation citext, ipcmadminname citext, ipcmadminphone citext,
    s2ecvoicerecordinghost citext, s2ecvoicerecordinguncpath citext, s2ecvoicerecordinghttppath citext, s2ecresetpasswordusername citext,
    s2ecresetpassworduserpassword citext, sipsoftswitchhost citext, sipsoftswitchport int, ipcmserverhost citext, ipcmserverport int,
    customerpbxhost citext, customerpbxport int, connecttocustomerpbx boolean, trunkname citext, trunkusername citext, trunkpassword citext,
    s2echost citext, s2ecmediaport int, s2ecresetpasswordport int, ipcmwebportalurl citext, ipcmwebstatisticsurl citext,
    ipcms2ecinstallerurl citext, ipcmclientinstallerurl citext
);
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'FRS_IPCM_Integration#', 'FRS_IPCM_Integration', 'FRS_IPCM_Integration', 'IPCM Integration', catalog2_tabledef('FRS_IPCM_Integration#', 'FRS_IPCM_Integration', 'IPCM Integration',
    (SELECT jsonb_agg(jsonb_build_array(f, CASE WHEN f LIKE '%Port' THEN 'Integer' WHEN f = 'ConnectToCustomerPBX' THEN 'Boolean' ELSE 'Text' END,
        CASE WHEN f LIKE '%Port' OR f = 'ConnectToCustomerPBX' THEN 0 WHEN f = 'RecId' THEN 32 ELSE 254 END))
     FROM unnest(ARRAY['RecId', 'IPCMAdminEmail', 'IPCMAdminLocation', 'IPCMAdminName', 'IPCMAdminPhone', 'S2ECVoiceRecordingHost',
        'S2ECVoiceRecordingUNCPath', 'S2ECVoiceRecordingHTTPPath', 'S2ECResetPasswordUserName', 'S2ECResetPasswordUserPassword', 'SIPSoftSwitchHost',
        'SIPSoftSwitchPort', 'IPCMServerHost', 'IPCMServerPort', 'CustomerPBXHost', 'CustomerPBXPort', 'ConnectToCustomerPBX', 'TrunkName',
        'TrunkUserName', 'TrunkPassword', 'S2ECHost', 'S2ECMediaPort', 'S2ECResetPasswordPort', 'IPCMWebPortalURL', 'IPCMWebStatisticsURL',
        'IPCMS2ECInstallerURL', 'IPCMClientInstallerURL']) f), '{}'),
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY(SELECT tableref::text FROM frs_def_tables WHERE tableref = 'FRS_IPCM_Integration#'));
INSERT INTO frs_ipcm_integration (recid) VALUES ('93000000000000000000000000000001') ON CONFLICT DO NOTHING;
-- Social IT groups and their members (SocialIT/GroupController: FeedsService.asmx CreateGroup, JoinGroup, LeaveGroup, GetGroups,
-- GetGroupMemberships) and the tenant's Social IT settings (FeedController.GetSystemSettings: FeedsService.asmx GetWorkspaceData),
-- which no file made ("relation socialgroups does not exist").
CREATE TABLE IF NOT EXISTS socialgroups (
    recid citext PRIMARY KEY, name citext, description citext, ownerid citext, issystem boolean,
    createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp
);
CREATE TABLE IF NOT EXISTS socialgroupmembers (
    recid citext PRIMARY KEY, groupid citext, memberid citext, createdby citext, createddatetime timestamp
);
CREATE TABLE IF NOT EXISTS tenantsocialconfiguration (settingname citext PRIMARY KEY, value citext);
