-- The tenant's OpenID Connect sign-in server, loaded after 11-sso.sql: a sign-in server on 127.0.0.1:8198 answers the
-- token request (code -> id_token signed with RS256) and publishes its key as JWKS; User1 signs in there as user1@oidc.test
INSERT INTO frs_authenticationprovider (recid, name, providertype, isdefault, disabled, sortorder, url, logouturl,
    forcelogin, showloginlinkonlogoutpage, oidcclientid, oidcclientsecret, oidctokenurl, oidccertificateurl, oidccertificateissuer)
VALUES ('6B4F2E1D0C9B8A7F6E5D4C3B2A190801', 'TestOidc', 'Oidc', false, false, 2, 'http://127.0.0.1:8198/authorize',
    'http://127.0.0.1:8198/logout', false, true, 'saas-client', 'saas-secret', 'http://127.0.0.1:8198/token',
    'http://127.0.0.1:8198/jwks', 'https://oidc.test/');
INSERT INTO frs_externallogin (recid, login, ownerid, authprovider_recid, authprovider_category, createdby, createddatetime)
VALUES ('6B4F2E1D0C9B8A7F6E5D4C3B2A190802', 'user1@oidc.test', '6079D45FF0700CEDB2729BB1B3CD26D9',
    '6B4F2E1D0C9B8A7F6E5D4C3B2A190801', 'AuthenticationProvider', 'Admin', timestamp '2026-01-01');
-- an OpenID 2.0 provider of the tenant (the relying party is a stand-in: stubs/DotNetOpenAuth)
INSERT INTO frs_authenticationprovider (recid, name, providertype, isdefault, disabled, sortorder, url, logouturl,
    forcelogin, showloginlinkonlogoutpage)
VALUES ('6B4F2E1D0C9B8A7F6E5D4C3B2A190803', 'TestOpenId', 'OpenID', false, false, 3, 'http://127.0.0.1:8198/openid',
    'http://127.0.0.1:8198/logout', false, true);
