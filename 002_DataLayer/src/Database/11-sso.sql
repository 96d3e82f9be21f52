-- Sign-in tables of the password policy, SSO and mobile devices, loaded after 02-system.sql.

-- password complexity types (Security/Password/PasswordPolicy.GetPasswordComplexityTypes; the policy's
-- internalPasswordComplexityType is one of their ids)
CREATE TABLE frs_def_password_complexities (
    id integer PRIMARY KEY,
    name citext
);
INSERT INTO frs_def_password_complexities (id, name) VALUES (0, 'Default'), (1, 'Custom');

-- the columns of the provider records (HEAT.Legacy.Authentication.Sso.*ProviderRecord) that DatabaseProviderSource
-- reads from Bradalin_AuthenticationProvider, beyond those of 02-system.sql
ALTER TABLE frs_authenticationprovider
    ADD COLUMN IF NOT EXISTS renewalurl citext,
    ADD COLUMN IF NOT EXISTS samlloginbinding citext,
    ADD COLUMN IF NOT EXISTS samlrenewalbinding citext,
    ADD COLUMN IF NOT EXISTS samllogoutbinding citext,
    ADD COLUMN IF NOT EXISTS samldontsendrequestparameters boolean,
    ADD COLUMN IF NOT EXISTS samlforceauth boolean,
    ADD COLUMN IF NOT EXISTS samlusesha256 boolean,
    ADD COLUMN IF NOT EXISTS attribute_upn citext,
    ADD COLUMN IF NOT EXISTS attribute_email citext,
    ADD COLUMN IF NOT EXISTS attribute_firstname citext,
    ADD COLUMN IF NOT EXISTS attribute_lastname citext,
    ADD COLUMN IF NOT EXISTS oidcclientid citext,
    ADD COLUMN IF NOT EXISTS oidcclientsecret citext,
    ADD COLUMN IF NOT EXISTS oidctokenurl citext,
    ADD COLUMN IF NOT EXISTS oidcprofileurl citext,
    ADD COLUMN IF NOT EXISTS oidcrealm citext,
    ADD COLUMN IF NOT EXISTS oidchosteddomain citext,
    ADD COLUMN IF NOT EXISTS oidccertificateurl citext,
    ADD COLUMN IF NOT EXISTS oidccertificateissuer citext;
CREATE OR REPLACE VIEW bradalin_authenticationprovider AS SELECT * FROM frs_authenticationprovider;

-- the tenant's SAML identity provider: its signing certificate is the public part of tests/SaaS.Tests/Sso/idp-test.pfx;
-- User1 signs in there as user1@idp.test
INSERT INTO frs_authenticationprovider (recid, name, providertype, isdefault, disabled, sortorder, url, logouturl, certificate,
    forcelogin, showloginlinkonlogoutpage, samlloginbinding, samllogoutbinding, samlusesha256)
VALUES ('5A3E1D0C9B8A7F6E5D4C3B2A19080706', 'TestIdp', 'SAML', true, false, 1, 'https://idp.test/sso', 'https://idp.test/slo',
    decode('30820309308201f1a00302010202142c7051fedd6c8b0576a77b79f0c5627e93d5abf1300d06092a864886f70d01010b050030133111300f06035504030c086964702e746573743020170d3236313231383134313132325a180f32313236313132343134313132325a30133111300f06035504030c086964702e7465737430820122300d06092a864886f70d01010105000382010f003082010a0282010100e011b92fee4db38d1a0f6b75c4b5ea303582b8daa823a1ac3e856726438032a04e1d87ec38143adc3e56f5e3a2b44c7d91f11262073319df71b51595605a18913eee735e97aefb33b05c75ac323f9dcabc33d50598c91ed2f378d339fd5dfccff0739201d69508ea2be70f49101bc60dc22896a884ce387ea7df25871c7df80fb3030691fbe0d6f9d789f4f186c9798224751bc8e76fda3321045992481c12a19129cd97407864c96317dcb61d58506ae73bc2a558e55e9d20d3cb73190dc3baa21e1138e55c5611dc19b3f7d6a2b57548819a55bd72caf9f636824c2dcfcda45172943d75ac37ff4ebab7daec8172f7c9efc961b8d85aa9df4ab744f5ec58010203010001a3533051301d0603551d0e0416041423cc9cd238cac95c9cf1326b50f05755a0fcc3ea301f0603551d2304183016801423cc9cd238cac95c9cf1326b50f05755a0fcc3ea300f0603551d130101ff040530030101ff300d06092a864886f70d01010b0500038201010018a18e345a164e1c306909fdd0d351d904e73265adf1c5c0a56281a21d36b98875aefd34523bec9e72cd505211c7f2e41a9a229efce962827d9cb8a637f049e58033369c5eccc5cbacfdba4a87be050d645c494cfb65954df58e82ce04305724477f4b3430df457020fe98b48728fe6679c1302dabeee45b296515f7722b42cc29a80ab8f693efc84c2cf300ba88c595051d091b914a0f832b9b83fd5f99fdcbfaf9d454b152493d02b7b1c743d4b8cf9c8e90124665cef0e111d026dc97a745807cad23735b7c9447a869452c386a2539d19cd3c1fe0193cd45a3d7c021c928f54bea2bf16b45e58d30a118cf7baf76b03cd8cd440cc067eab3f24fcad509fe', 'hex'), false, true, 'HttpPost', 'HttpPost', true);
INSERT INTO frs_externallogin (recid, login, ownerid, authprovider_recid, authprovider_category, createdby, createddatetime)
VALUES ('5A3E1D0C9B8A7F6E5D4C3B2A19080707', 'user1@idp.test', '6079D45FF0700CEDB2729BB1B3CD26D9',
    '5A3E1D0C9B8A7F6E5D4C3B2A19080706', 'AuthenticationProvider', 'Admin', timestamp '2026-01-01');
-- external logins count for users who may sign in externally (Profile.IsExternalAuth); User1 keeps the password too
UPDATE profile SET isexternalauth = true WHERE loginid = 'User1';

-- the authentication provider business object (SAML IdP metadata import saves the provider through it)
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, issystem, definition, lastmodified, modifiedby)
VALUES ('Frs_AuthenticationProvider#', 'Frs_AuthenticationProvider', 'Frs_AuthenticationProvider', 'Authentication Provider', true, '{"TableRef":"Frs_AuthenticationProvider#","TableName":"Frs_AuthenticationProvider","DesignerName":"Frs_AuthenticationProvider","DisplayName":"Authentication Provider","Description":"Sign-in providers of the tenant (LDAP, SAML, OpenID Connect)","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Name":{"FieldName":"Name","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Name","Unique":false,"DesignerName":"Name","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ProviderType":{"FieldName":"ProviderType","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Provider Type","Unique":false,"DesignerName":"ProviderType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Url":{"FieldName":"Url","DataType":"Text","Length":1000,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"URL","Unique":false,"DesignerName":"Url","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LogoutUrl":{"FieldName":"LogoutUrl","DataType":"Text","Length":1000,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Logout URL","Unique":false,"DesignerName":"LogoutUrl","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"RenewalUrl":{"FieldName":"RenewalUrl","DataType":"Text","Length":1000,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Renewal URL","Unique":false,"DesignerName":"RenewalUrl","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SamlLoginBinding":{"FieldName":"SamlLoginBinding","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SAML Login Binding","Unique":false,"DesignerName":"SamlLoginBinding","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SamlRenewalBinding":{"FieldName":"SamlRenewalBinding","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SAML Renewal Binding","Unique":false,"DesignerName":"SamlRenewalBinding","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SamlLogoutBinding":{"FieldName":"SamlLogoutBinding","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SAML Logout Binding","Unique":false,"DesignerName":"SamlLogoutBinding","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Attribute_Upn":{"FieldName":"Attribute_Upn","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"UPN Attribute","Unique":false,"DesignerName":"Attribute_Upn","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Attribute_Email":{"FieldName":"Attribute_Email","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Email Attribute","Unique":false,"DesignerName":"Attribute_Email","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Attribute_FirstName":{"FieldName":"Attribute_FirstName","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"First Name Attribute","Unique":false,"DesignerName":"Attribute_FirstName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Attribute_LastName":{"FieldName":"Attribute_LastName","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Last Name Attribute","Unique":false,"DesignerName":"Attribute_LastName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IsDefault":{"FieldName":"IsDefault","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Is Default","Unique":false,"DesignerName":"IsDefault","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Disabled":{"FieldName":"Disabled","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Disabled","Unique":false,"DesignerName":"Disabled","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ForceLogin":{"FieldName":"ForceLogin","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Force Login","Unique":false,"DesignerName":"ForceLogin","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ShowLoginLinkOnLogoutPage":{"FieldName":"ShowLoginLinkOnLogoutPage","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Show Login Link On Logout Page","Unique":false,"DesignerName":"ShowLoginLinkOnLogoutPage","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SamlForceAuth":{"FieldName":"SamlForceAuth","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SAML Force Authentication","Unique":false,"DesignerName":"SamlForceAuth","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SamlUseSha256":{"FieldName":"SamlUseSha256","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SAML Use SHA-256","Unique":false,"DesignerName":"SamlUseSha256","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SamlDontSendRequestParameters":{"FieldName":"SamlDontSendRequestParameters","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SAML Do Not Send Request Parameters","Unique":false,"DesignerName":"SamlDontSendRequestParameters","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SortOrder":{"FieldName":"SortOrder","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Sort Order","Unique":false,"DesignerName":"SortOrder","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Simple","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"Name","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[],"SearchPreviewFields":[],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":true,"IsBradalinOwned":false,"IsFrsOwned":true,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"Frs_AuthenticationProvider#"}', timestamp '2026-01-01', 'Admin')
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby) VALUES ('Frs_AuthenticationProvider#', '{"Id":"Frs_AuthenticationProvider#","TableRef":"Frs_AuthenticationProvider#","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin');

-- guest self-registration (Services/SelfRegistrationController.cs): the settings that the administrator saves, and
-- the tenant API key (web.config SelfRegistrationCredentials) whose Admin session registers the guest
CREATE TABLE tenantselfregistrationconfig (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    defaultteam citext,
    defaultteam_valid citext,
    defaultstatus citext,
    defaultstatus_valid citext,
    assignroles citext,
    adminsendemailqaid citext,
    adminsendemailqaname citext,
    usersendemailqaid citext,
    usersendemailqaname citext
);
INSERT INTO frs_data_api_key (recid, description, userrecid, rolerecid, groupname, activated)
VALUES ('5E1F0E6A7B0C4D3E9A8B7C6D5E4F3A21', 'guest self-registration', '9E0E23752DDDD4A29C087F402AB51E48',
    'D149B850534BFFD441FCD63F40BD66F5', 'SelfRegistration', true);

-- mobile devices registered for push notifications and biometric sign-in (RestAPI MobileDeviceController,
-- DL/Security/SaaS/AuthenticationSaaS*.cs): the device ID (encrypted by the tenant), the employee and the biometric token
CREATE TABLE dallelix_mobiledeviceregistration (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    dallelix_deviceid citext,
    dallelix_biometrictoken citext,
    dallelix_empid citext,
    dallelix_emplink citext
);
CREATE INDEX ON dallelix_mobiledeviceregistration (dallelix_deviceid);
