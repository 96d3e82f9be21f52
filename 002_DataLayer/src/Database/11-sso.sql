-- Sign-in tables of the password policy, SSO and mobile devices, loaded after 02-system.sql.

-- password complexity types (Security/Password/PasswordPolicy.GetPasswordComplexityTypes; the policy's
-- internalPasswordComplexityType is one of their ids)
CREATE TABLE frs_def_password_complexities (
    id integer PRIMARY KEY,
    name citext
);
INSERT INTO frs_def_password_complexities (id, name) VALUES (0, 'Default'), (1, 'Custom');
