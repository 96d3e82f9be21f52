-- 99k-sso.sql: the profile (user info) endpoint of the tenant's OpenID Connect sign-in server TestOidc (20-oidc.sql), which
-- auto-provisioning asks for the e-mail address and names of a user whom the tenant does not know yet
UPDATE frs_authenticationprovider SET oidcprofileurl = 'http://127.0.0.1:8198/userinfo' WHERE name = 'TestOidc';
