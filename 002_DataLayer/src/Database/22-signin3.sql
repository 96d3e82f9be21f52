-- Sign-in helper 3 (22-signin3.sql).
-- Guest self-registration (SelfRegistrationController.RegisterGuestUser) tells the guest their generated password only
-- by the e-mail quick action that the self-registration settings name (UserSendEmailQAId): a SendEmail action on the
-- new employee, to their primary e-mail, with their login and password ($(N) is the N-th expression's value).
INSERT INTO frs_def_quick_actions (id, name, tableref, groupname, actiontype, definition, lastmodified, modifiedby)
VALUES ('5b8e2d4c-1a7f-4c3e-9b6d-2e4f6a8c0d1e', 'Welcome guest', 'Profile#Employee', 'Self Registration', 'SendEmail',
    '{"To":{"Fields":["PrimaryEmail"]},"Subject":"Welcome, $(0)","BodyText":"Your login is $(1) and your password is $(2).","IsHtml":false,"ExpressionsText":["$(FirstName)","$(LoginID)","$(InternalAuthPasswd)"],"Id":"5b8e2d4c-1a7f-4c3e-9b6d-2e4f6a8c0d1e","Name":"Welcome guest","Description":"Sends a self-registered guest their login and password","TableRef":"Profile#Employee","GroupName":"Self Registration","ActionType":"SendEmail","RoleScopes":[],"IsDisabled":false,"IsInternal":false,"ExecConfirm":false,"ShouldSave":true,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (id) DO NOTHING;
-- the settings: guests are Active (an employee without a status is refused at sign-in), get the SelfService role and
-- the welcome mail
INSERT INTO tenantselfregistrationconfig (recid, createdby, createddatetime, defaultstatus, defaultstatus_valid, assignroles,
    usersendemailqaid, usersendemailqaname)
SELECT 'A22B5E1F0C3D4E6F8A9B0C1D2E3F4A5B', 'Admin', '2026-01-01 00:00:00', 'Active', '1CE29BA6EB3A4D860170D7E7D5344294', 'SelfService',
    '5b8e2d4c-1a7f-4c3e-9b6d-2e4f6a8c0d1e', 'Welcome guest'
WHERE NOT EXISTS (SELECT 1 FROM tenantselfregistrationconfig);
