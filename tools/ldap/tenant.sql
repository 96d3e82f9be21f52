-- An LDAP sign-in for the tenant database (tools/ldap/ldap.sh tenant PGPORT loads it): the provider 'Example LDAP' on the
-- slapd of tools/ldap/ldap.sh (127.0.0.1:3891, simple bind) and the employee mchen, a self-service user who signs in there
-- as uid=mchen,ou=People,dc=example,dc=test (password Ldap#1234); and the LDAP configuration "Example departments".
INSERT INTO frs_authenticationprovider (recid, name, providertype, isdefault, disabled, sortorder, url, usessl, ldapbasicauth)
VALUES ('A1B2C3D4E5F60718293A4B5C6D7E8F90', 'Example LDAP', 'LDAP', false, false, 1, '127.0.0.1:3891', false, true);
CREATE TEMP TABLE p AS SELECT * FROM profile WHERE loginid = 'User1';
UPDATE p SET recid = 'B1B2C3D4E5F60718293A4B5C6D7E8F91', loginid = 'mchen', displayname = 'Ming Chen', firstname = 'Ming', lastname = 'Chen',
  primaryemail = 'mchen@example.test', isinternalauth = false, isexternalauth = true, internalauthpasswd = NULL, lastexternalloginid = NULL;
INSERT INTO profile SELECT * FROM p;
INSERT INTO frs_externallogin (recid, login, ownerid, authprovider_recid, authprovider_category)
VALUES ('C1B2C3D4E5F60718293A4B5C6D7E8F92', 'uid=mchen,ou=People,dc=example,dc=test', 'B1B2C3D4E5F60718293A4B5C6D7E8F91', 'A1B2C3D4E5F60718293A4B5C6D7E8F90', 'AuthenticationProvider');
INSERT INTO frs_def_role_assignment (recid, sourceid, targetid, createddatetime, createdby, lastmoddatetime, lastmodby)
SELECT 'D1B2C3D4E5F60718293A4B5C6D7E8F93', 'B1B2C3D4E5F60718293A4B5C6D7E8F91', targetid, createddatetime, createdby, lastmoddatetime, lastmodby FROM frs_def_role_assignment WHERE sourceid = '6079D45FF0700CEDB2729BB1B3CD26D9';
-- an LDAP configuration that synchronizes the directory's departments into organizational units
INSERT INTO frs_ops_ldap_configuration (recid, name, configurationtype, isenabled, data)
VALUES ('F1B2C3D4E5F60718293A4B5C6D7E8F95', 'Example departments', 'LDAP', true, '{"settingName":"Example departments","server":"127.0.0.1:3891","userName":"cn=admin,dc=example,dc=test","password":"Admin#1234","openLdap":true,"AuthType":"Basic","baseDn":"ou=Departments,dc=example,dc=test","filters":"(&(objectClass=organizationalUnit)(description=*))","businessObject":"OrganizationalUnit#","businessObjectIdField":"Name","directoryIdField":"ou","fieldMappings":{"Description":"description"}}');
