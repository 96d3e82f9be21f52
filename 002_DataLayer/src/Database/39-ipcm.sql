-- Managed service provider tenants (MVC AccountController.AuthorizeMSPTenant, AuthenticationSaaS.GetOrganizationRecId): an
-- organizational unit that is the primary unit of an MSP tenant names that tenant by its vanity URL; the IT unit is the
-- primary unit of the tenant localhost. The check runs only when the global constant EnableMSPUserValidation is True.
ALTER TABLE organizationalunit
    ADD COLUMN IF NOT EXISTS ismsptenant boolean,
    ADD COLUMN IF NOT EXISTS isprimarymsptenant boolean,
    ADD COLUMN IF NOT EXISTS vanityurl citext;
UPDATE organizationalunit SET ismsptenant = true, isprimarymsptenant = true, vanityurl = 'localhost'
    WHERE recid = '207A63E52364A3046D973EE8251FBAC3';

-- remote-control sessions (RemoteControl/Helpers/RemoteControlHelper): a Journal#RemoteControlSession record on the record the session was
-- started from, with the NTR gateway's session id and state (Pending, Active, Inactive), its password, start and end
ALTER TABLE journal
    ADD COLUMN IF NOT EXISTS sessionid citext,
    ADD COLUMN IF NOT EXISTS sessionstate citext,
    ADD COLUMN IF NOT EXISTS sessionpassword citext,
    ADD COLUMN IF NOT EXISTS isattended boolean,
    ADD COLUMN IF NOT EXISTS startdatetime timestamp,
    ADD COLUMN IF NOT EXISTS enddatetime timestamp;
