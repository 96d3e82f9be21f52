-- The tenant's own settings row: SecurityAndSession.asmx SetTenantTimeout keeps the session timeout and
-- "log out on session expiry" here (AccountLockingController.SetSessionTimeout/LogoutOnSessionExpiry, which InitializeSession
-- reads); Save.asmx keeps the tenant's seats here
CREATE TABLE tenantsetting (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    tenantid citext,
    startdatetime timestamp,
    namedseats integer,
    concurrentseats integer,
    licenseddevices integer,
    sessiontimeout integer,
    logoutonsessionexpiry boolean NOT NULL DEFAULT false,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);
INSERT INTO tenantsetting (recid, tenantid, startdatetime, namedseats, concurrentseats, sessiontimeout, createdby, createddatetime, lastmodby, lastmoddatetime)
VALUES ('52A00000000000000000000000000001', 'localhost', '2026-01-01 00:00:00', 0, 0, 30, 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00');

-- Self-service users register their mobile devices (MobileDeviceController Post, EnableBioMetricAuthentication) as analysts do
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::text::jsonb, '{Policy,BusinessObjectRights}',
    (definition::text::jsonb #> '{Policy,BusinessObjectRights}') || '{"ivnt_MobileDeviceRegistration#":{"Rights":7,"DefaultFieldRights":5}}'::jsonb)::text
WHERE roleid = 'SelfService';
