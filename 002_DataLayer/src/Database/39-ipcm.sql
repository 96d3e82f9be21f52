-- Managed service provider tenants (MVC AccountController.AuthorizeMSPTenant, AuthenticationSaaS.GetOrganizationRecId): an
-- organizational unit that is the primary unit of an MSP tenant names that tenant by its vanity URL; the IT unit is the
-- primary unit of the tenant localhost. The check runs only when the global constant EnableMSPUserValidation is True.
ALTER TABLE organizationalunit
    ADD COLUMN IF NOT EXISTS ismsptenant boolean,
    ADD COLUMN IF NOT EXISTS isprimarymsptenant boolean,
    ADD COLUMN IF NOT EXISTS vanityurl citext;
UPDATE organizationalunit SET ismsptenant = true, isprimarymsptenant = true, vanityurl = 'localhost'
    WHERE recid = '207A63E52364A3046D973EE8251FBAC3';
