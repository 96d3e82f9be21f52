-- Business tables of the seeded business objects (columns = the fields of their metadata in 03-metadata.sql) and a
-- few records of each. Employees Admin / Admin#1234 (role Admin) and User1 / User#1234 (role SelfService); their
-- InternalAuthPasswd values were made by the program's own PasswordField.CreateSaltedPassword.

CREATE TABLE IF NOT EXISTS profile (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    profiletype citext,
    loginid citext,
    displayname citext,
    firstname citext,
    lastname citext,
    primaryemail citext,
    phone citext,
    title citext,
    department citext,
    status citext,
    team citext,
    orgunitlink_recid citext,
    orgunitlink_category citext,
    employeelocation citext,
    employeelocation_valid citext,
    disabled boolean,
    storeisactive boolean,
    isnameduser boolean,
    isinternalauth boolean,
    isexternalauth boolean,
    internalauthpasswd citext,
    internalpwddatetime timestamp,
    tempinternalauthpassword citext,
    temppwddatetime timestamp,
    passwordexpiration boolean,
    lastexternalloginid citext,
    externalauthloginid citext,
    locktype citext,
    lockdate timestamp,
    loginattemptcount integer,
    status_valid citext
);
CREATE TABLE IF NOT EXISTS incident (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    incidentnumber integer,
    subject citext,
    symptom citext,
    status citext,
    priority citext,
    urgency citext,
    impact citext,
    category citext,
    service citext,
    source citext,
    owner citext,
    ownerteam citext,
    owneremail citext,
    profilelink citext,
    profilelink_recid citext,
    profilelink_category citext,
    customerdisplayname citext,
    resolution citext,
    resolveddatetime timestamp,
    resolvedby citext,
    closeddatetime timestamp,
    closedby citext,
    organizationunitid citext,
    status_valid citext
);
CREATE TABLE IF NOT EXISTS servicereq (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    servicereqnumber integer,
    subject citext,
    symptom citext,
    status citext,
    urgency citext,
    service citext,
    owner citext,
    ownerteam citext,
    profilelink citext,
    profilelink_recid citext,
    profilelink_category citext,
    customerdisplayname citext,
    closeddatetime timestamp,
    closedby citext,
    status_valid citext
);
CREATE TABLE IF NOT EXISTS change (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    changenumber integer,
    subject citext,
    description citext,
    status citext,
    typeofchange citext,
    risk citext,
    priority citext,
    owner citext,
    ownerteam citext,
    scheduledstartdate timestamp,
    scheduledenddate timestamp,
    requestorlink_recid citext,
    status_valid citext
);
CREATE TABLE IF NOT EXISTS problem (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    problemnumber integer,
    subject citext,
    description citext,
    status citext,
    priority citext,
    category citext,
    owner citext,
    ownerteam citext,
    workaround citext,
    resolution citext,
    status_valid citext
);
CREATE TABLE IF NOT EXISTS task (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    tasktype citext,
    assignmentid integer,
    subject citext,
    details citext,
    status citext,
    priority citext,
    owner citext,
    ownerteam citext,
    parentlink_recid citext,
    parentlink_category citext,
    targetdatetime timestamp,
    status_valid citext
);
CREATE TABLE IF NOT EXISTS frs_knowledge (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    frs_knowledgetype citext,
    knowledgenumber integer,
    title citext,
    details citext,
    keywords citext,
    status citext,
    category citext,
    subcategory citext,
    category_valid citext,
    subcategory_valid citext,
    tag citext,
    owner citext,
    ownerteam citext,
    publisheddatetime timestamp,
    status_valid citext
);
CREATE TABLE IF NOT EXISTS ci (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    citype citext,
    name citext,
    description citext,
    status citext,
    serialnumber citext,
    manufacturer citext,
    model citext,
    ipaddress citext,
    owner citext,
    ownerteam citext,
    owneremail citext,
    status_valid citext
);
CREATE TABLE IF NOT EXISTS organizationalunit (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    name citext,
    description citext,
    status citext,
    parentorgunit citext,
    parentlink_recid citext,
    manager citext,
    status_valid citext
);
CREATE TABLE IF NOT EXISTS frs_status (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    parenttableref citext,
    status citext,
    sortorder integer
);

-- the legacy login view that AuthenticationSaaSAsync joins to Profile on LoginID
CREATE OR REPLACE VIEW "user" AS SELECT
    p.recid AS employeerecid, p.loginid, p.disabled, p.internalauthpasswd, p.primaryemail, p.passwordexpiration,
    p.tempinternalauthpassword, p.temppwddatetime, p.internalpwddatetime, p.lastexternalloginid, p.isinternalauth,
    p.isexternalauth, p.externalauthloginid, p.locktype, p.lockdate, p.loginattemptcount,
    NULL::citext AS externalloginid, NULL::citext AS externallogin, NULL::citext AS externalservername, NULL::citext AS providertype
FROM profile p WHERE p.profiletype = 'Employee';

-- the employee statuses that the login query joins on Profile.Status_Valid (the status rows of Profile#)
CREATE OR REPLACE VIEW profileemployeestatus AS SELECT recid, status AS profilestatus FROM frs_status WHERE parenttableref = 'Profile#';

-- Employee
INSERT INTO profile (recid, createddatetime, createdby, lastmoddatetime, lastmodby, profiletype, loginid, displayname, firstname, lastname, primaryemail, title, department, status, team, orgunitlink_recid, orgunitlink_category, disabled, storeisactive, isnameduser, isinternalauth, isexternalauth, internalauthpasswd, passwordexpiration, loginattemptcount, status_valid) VALUES ('9E0E23752DDDD4A29C087F402AB51E48', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Employee', 'Admin', 'Admin', 'System', 'Administrator', 'admin@localhost', 'Administrator', 'IT', 'Active', 'Service Desk', '207A63E52364A3046D973EE8251FBAC3', 'OrganizationalUnit', false, true, false, true, false, 'AQAEAAAQ6FwK3SEZ7qaXuqemj1tR5kCB2lXcDfMxkwuO/PHTvRl73jK4/gPqBhsKQYsR85a3bDugxGlYKKRj1KJ+XUeQyjLR8Tc/G4Bu3vjNGAB6QyCY', false, 0, '1CE29BA6EB3A4D860170D7E7D5344294');
INSERT INTO profile (recid, createddatetime, createdby, lastmoddatetime, lastmodby, profiletype, loginid, displayname, firstname, lastname, primaryemail, title, department, status, orgunitlink_recid, orgunitlink_category, disabled, storeisactive, isnameduser, isinternalauth, isexternalauth, internalauthpasswd, passwordexpiration, loginattemptcount, status_valid) VALUES ('6079D45FF0700CEDB2729BB1B3CD26D9', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Employee', 'User1', 'User One', 'User', 'One', 'user1@localhost', 'Sales Representative', 'Sales', 'Active', '47442BF104501475B3AE4932844FD0BB', 'OrganizationalUnit', false, true, false, true, false, 'AQAEAAAQqlGhHqFlCDzqiK7yDSFgiUBQe5C9c40qE38HYKA759RR5AjqxtmRHwQBR6ErNx9VpTEnN/crfgxAjpVPNSuEgkO5IODkoe/uI8j+8THMe2lm', false, 0, '1CE29BA6EB3A4D860170D7E7D5344294');

-- Incident
INSERT INTO incident (recid, createddatetime, createdby, lastmoddatetime, lastmodby, incidentnumber, subject, symptom, status, priority, urgency, impact, category, service, source, owner, ownerteam, owneremail, profilelink, profilelink_recid, profilelink_category, customerdisplayname, resolution, status_valid) VALUES ('50B079B08A39BD7FF7F964E9E32FAFF3', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 10001, 'Printer on floor 2 does not print', 'Jobs stay in the queue.', 'Active', '3', 'Medium', 'Medium', 'Hardware', 'Desktop Support', 'Phone', 'Admin', 'Service Desk', 'admin@localhost', 'User One', '6079D45FF0700CEDB2729BB1B3CD26D9', 'Employee', 'User One', NULL, '57D4B0D51085A801CC779D1F673EC902');
INSERT INTO incident (recid, createddatetime, createdby, lastmoddatetime, lastmodby, incidentnumber, subject, symptom, status, priority, urgency, impact, category, service, source, owner, ownerteam, owneremail, profilelink, profilelink_recid, profilelink_category, customerdisplayname, resolution, status_valid) VALUES ('F235FE5CEEBA04C80C3FEE09CF89C53C', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 10002, 'Cannot connect to VPN', 'The client reports an authentication error.', 'Logged', '2', 'Medium', 'Medium', 'Hardware', 'Desktop Support', 'Phone', 'Admin', 'Service Desk', 'admin@localhost', 'User One', '6079D45FF0700CEDB2729BB1B3CD26D9', 'Employee', 'User One', NULL, 'B5270D313D8E18C2A5C8DB9D5E809F80');
INSERT INTO incident (recid, createddatetime, createdby, lastmoddatetime, lastmodby, incidentnumber, subject, symptom, status, priority, urgency, impact, category, service, source, owner, ownerteam, owneremail, profilelink, profilelink_recid, profilelink_category, customerdisplayname, resolution, status_valid) VALUES ('F46F4DCACD45565A33E247E71CA7C932', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 10003, 'Request new monitor cable', 'The HDMI cable is broken.', 'Resolved', '4', 'Medium', 'Medium', 'Hardware', 'Desktop Support', 'Phone', 'Admin', 'Service Desk', 'admin@localhost', 'User One', '6079D45FF0700CEDB2729BB1B3CD26D9', 'Employee', 'User One', 'Cable replaced.', '925E2CE0A4C59C1CA46796C4BBD73920');

-- Service Request
INSERT INTO servicereq (recid, createddatetime, createdby, lastmoddatetime, lastmodby, servicereqnumber, subject, symptom, status, urgency, service, owner, ownerteam, profilelink, profilelink_recid, profilelink_category, customerdisplayname, status_valid) VALUES ('70469DE5946A4945176598BBF209179A', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 20001, 'New laptop', 'Laptop for a new starter.', 'Submitted', 'Medium', 'Hardware Request', 'Admin', 'Service Desk', 'User One', '6079D45FF0700CEDB2729BB1B3CD26D9', 'Employee', 'User One', 'D1C7E65D2FB33E1D77F54322A0E52CEA');
INSERT INTO servicereq (recid, createddatetime, createdby, lastmoddatetime, lastmodby, servicereqnumber, subject, symptom, status, urgency, service, owner, ownerteam, profilelink, profilelink_recid, profilelink_category, customerdisplayname, status_valid) VALUES ('27A8D39B5B9401AFC0FC7A9A87B5254E', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 20002, 'Access to the sales share', 'Read access to \\files\sales.', 'Active', 'Low', 'Access Request', 'Admin', 'Service Desk', 'User One', '6079D45FF0700CEDB2729BB1B3CD26D9', 'Employee', 'User One', 'D35244CD7FD10996F870E85D32BCFE92');

-- Change
INSERT INTO change (recid, createddatetime, createdby, lastmoddatetime, lastmodby, changenumber, subject, description, status, typeofchange, risk, priority, owner, ownerteam, scheduledstartdate, scheduledenddate, requestorlink_recid, status_valid) VALUES ('C34BE4CFA15C5B7C3A350B791A9F86DF', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 30001, 'Upgrade the mail server', 'Apply the latest cumulative update.', 'Scheduled', 'Normal', 'Medium', '3', 'Admin', 'Service Desk', '2026-02-01 20:00:00', '2026-02-01 23:00:00', '9E0E23752DDDD4A29C087F402AB51E48', '3189F4282D20054499207C3C99714B5F');
INSERT INTO change (recid, createddatetime, createdby, lastmoddatetime, lastmodby, changenumber, subject, description, status, typeofchange, risk, priority, owner, ownerteam, requestorlink_recid, status_valid) VALUES ('07E18364D14064405651E3AC3833D57E', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 30002, 'Replace the core switch', 'End-of-life hardware.', 'Requested', 'Major', 'High', '2', 'Admin', 'Service Desk', '9E0E23752DDDD4A29C087F402AB51E48', 'E72A83BC4A90218B2D6A83179BBBF9A5');

-- Problem
INSERT INTO problem (recid, createddatetime, createdby, lastmoddatetime, lastmodby, problemnumber, subject, description, status, priority, category, owner, ownerteam, status_valid) VALUES ('E76FF31EC67155113C0C0E3E0EF5320E', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 40001, 'Recurring VPN authentication failures', 'Several incidents with the same error.', 'Investigation', '2', 'Network', 'Admin', 'Service Desk', '29FB3E9FC2B37257EDEE6A5F99206B68');
INSERT INTO problem (recid, createddatetime, createdby, lastmoddatetime, lastmodby, problemnumber, subject, description, status, priority, category, owner, ownerteam, workaround, status_valid) VALUES ('E1290AE53C13B0C426F7FB56391FE572', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 40002, 'Print queue stalls', 'The spooler stops after large jobs.', 'Known Error', '3', 'Hardware', 'Admin', 'Service Desk', 'Restart the spooler.', 'F7FEF6E209C0CD96E6C5DC62A172E570');

-- Task
INSERT INTO task (recid, createddatetime, createdby, lastmoddatetime, lastmodby, tasktype, assignmentid, subject, details, status, priority, owner, ownerteam, parentlink_recid, parentlink_category, status_valid) VALUES ('1BC679A2A6B8C003DB1607E283EBFDCB', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Assignment', 50001, 'Check the printer driver', 'Reinstall the driver on the print server.', 'In Progress', '3', 'Admin', 'Service Desk', '50B079B08A39BD7FF7F964E9E32FAFF3', 'Incident', '9B7C74C47B3CDC847CA6B93926706CAC');
INSERT INTO task (recid, createddatetime, createdby, lastmoddatetime, lastmodby, tasktype, assignmentid, subject, details, status, priority, owner, ownerteam, parentlink_recid, parentlink_category, status_valid) VALUES ('8546194443B4740B423A169EC81BBA8B', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Assignment', 50002, 'Prepare the laptop', 'Image and deliver.', 'Logged', '3', 'Admin', 'Service Desk', '70469DE5946A4945176598BBF209179A', 'ServiceReq', '5B9F9FDA5DE3CD9158F7C7A407F54D68');

-- Knowledge
INSERT INTO frs_knowledge (recid, createddatetime, createdby, lastmoddatetime, lastmodby, frs_knowledgetype, knowledgenumber, title, details, keywords, status, category, subcategory, tag, owner, ownerteam, publisheddatetime, status_valid) VALUES ('101ED3F7DAA366A71573DD206DB48600', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Document', 60001, 'How to connect to the VPN', 'Install the client, then sign in with your network account.', 'vpn remote access', 'Published', 'Network', 'VPN', 'VPN', 'Admin', 'Service Desk', '2026-01-01 00:00:00', '9074B3A8CDA5BD492E93742EA1AD91EF');
INSERT INTO frs_knowledge (recid, createddatetime, createdby, lastmoddatetime, lastmodby, frs_knowledgetype, knowledgenumber, title, details, keywords, status, category, subcategory, tag, owner, ownerteam, publisheddatetime, status_valid) VALUES ('D28A5CC076CE4B9A4C2B1C164D2B19DC', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Document', 60002, 'Clearing a stalled print queue', 'Restart the print spooler service.', 'printer spooler', 'Published', 'Hardware', 'Printer', 'Printer', 'Admin', 'Service Desk', '2026-01-01 00:00:00', '9074B3A8CDA5BD492E93742EA1AD91EF');

-- Configuration Item
INSERT INTO ci (recid, createddatetime, createdby, lastmoddatetime, lastmodby, citype, name, description, status, serialnumber, manufacturer, model, ipaddress, owner, status_valid) VALUES ('5838EDF3565465D2ADDC6484CFEEC458', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Computer', 'PC-0001', 'Laptop of User One', 'Production', 'SN-0001', 'Acme', 'Book 14', '10.0.0.11', 'User1', 'FDE3700565FAD57EB6F2F1E3A88B7086');
INSERT INTO ci (recid, createddatetime, createdby, lastmoddatetime, lastmodby, citype, name, description, status, serialnumber, manufacturer, model, ipaddress, owner, ownerteam, status_valid) VALUES ('8486F85660BC26FD26E1F6DDC07BDF70', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Computer', 'SRV-MAIL', 'Mail server', 'Production', 'SN-0100', 'Acme', 'Rack 2U', '10.0.1.5', 'Admin', 'Service Desk', 'FDE3700565FAD57EB6F2F1E3A88B7086');
INSERT INTO ci (recid, createddatetime, createdby, lastmoddatetime, lastmodby, citype, name, description, status, owner, ownerteam, status_valid) VALUES ('0205823FE2628ACCFB9B283CDA6B132F', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Service', 'Email', 'Corporate e-mail service', 'Production', 'Admin', 'Service Desk', 'FDE3700565FAD57EB6F2F1E3A88B7086');

-- Organizational Unit
INSERT INTO organizationalunit (recid, createddatetime, createdby, lastmoddatetime, lastmodby, name, description, status, manager, status_valid) VALUES ('207A63E52364A3046D973EE8251FBAC3', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'IT', 'Information technology', 'Active', 'Admin', '25B05F8A44B0B18EF3650BBB5876F287');
INSERT INTO organizationalunit (recid, createddatetime, createdby, lastmoddatetime, lastmodby, name, description, status, parentorgunit, manager, status_valid) VALUES ('47442BF104501475B3AE4932844FD0BB', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Sales', 'Sales department', 'Active', 'IT', 'Admin', '25B05F8A44B0B18EF3650BBB5876F287');
INSERT INTO organizationalunit (recid, createddatetime, createdby, lastmoddatetime, lastmodby, name, description, status, status_valid) VALUES ('A803C1CB37E6FDD1CDCD2C729F041ADE', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'HR', 'Human resources', 'Active', '25B05F8A44B0B18EF3650BBB5876F287');

-- Status
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('1CE29BA6EB3A4D860170D7E7D5344294', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Profile#', 'Active', 1);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('7E9CDAFA9990EF68041DABC2B384A689', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Profile#', 'Inactive', 2);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('B5270D313D8E18C2A5C8DB9D5E809F80', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Incident#', 'Logged', 1);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('57D4B0D51085A801CC779D1F673EC902', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Incident#', 'Active', 2);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('B8FD9C4542BA4088A8824F3F4B1F2461', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Incident#', 'Waiting for Customer', 3);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('925E2CE0A4C59C1CA46796C4BBD73920', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Incident#', 'Resolved', 4);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('9CFF1CC113570F1B052A57B3821DCD49', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Incident#', 'Closed', 5);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('D1C7E65D2FB33E1D77F54322A0E52CEA', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'ServiceReq#', 'Submitted', 1);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('D35244CD7FD10996F870E85D32BCFE92', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'ServiceReq#', 'Active', 2);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('BF7693EAF63F81BB7AE0FAA4B5BCA9B1', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'ServiceReq#', 'Fulfilled', 3);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('33888245F1D772639C1A816A58C88DA8', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'ServiceReq#', 'Cancelled', 4);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('165D86FF10F77546043F496941922144', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'ServiceReq#', 'Closed', 5);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('FA8D343FA3B2022E224F9BF8867ED24E', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Change#', 'Logged', 1);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('E72A83BC4A90218B2D6A83179BBBF9A5', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Change#', 'Requested', 2);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('9C598A3EA2065102F9B807588F9B2F0D', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Change#', 'Approved', 3);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('3189F4282D20054499207C3C99714B5F', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Change#', 'Scheduled', 4);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('B14C2D4A01AD4A4DBD318B9739ED3F94', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Change#', 'Implemented', 5);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('28A859A9D3CF469B54BCA3EB24A26A51', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Change#', 'Closed', 6);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('C579185915FE5732EFE4BDA30D0F83E8', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Problem#', 'Logged', 1);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('29FB3E9FC2B37257EDEE6A5F99206B68', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Problem#', 'Investigation', 2);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('F7FEF6E209C0CD96E6C5DC62A172E570', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Problem#', 'Known Error', 3);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('AA4FFEAE84B15C63CADFDE23B401AE36', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Problem#', 'Resolved', 4);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('122EBD943770760165A32AD7FA092E63', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Problem#', 'Closed', 5);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('5B9F9FDA5DE3CD9158F7C7A407F54D68', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Task#', 'Logged', 1);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('C0C5425D9D6D695FD4E59714A2CCD0C5', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Task#', 'Acknowledged', 2);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('9B7C74C47B3CDC847CA6B93926706CAC', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Task#', 'In Progress', 3);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('F84D9C4CC7AB7AE0E66E6EF023ECC210', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Task#', 'Completed', 4);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('CDD1E38778F260B424C9D2CF029873D6', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Task#', 'Cancelled', 5);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('3003A29EDDD982BEDB1D3C9DE9FCB12A', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'FRS_Knowledge#', 'Draft', 1);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('74B90AA5D0CD40FE26C6E59E92E58073', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'FRS_Knowledge#', 'Submitted', 2);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('9074B3A8CDA5BD492E93742EA1AD91EF', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'FRS_Knowledge#', 'Published', 3);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('08E00B75EEF63FD0BC112AF8FB0A172A', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'FRS_Knowledge#', 'Retired', 4);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('FDE3700565FAD57EB6F2F1E3A88B7086', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'CI#', 'Production', 1);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('223B0AB8D238030A82B7AA64BBFB658E', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'CI#', 'In Stock', 2);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('54D88ACDF9B118D77A259A9B43F4F2E7', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'CI#', 'Retired', 3);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('25B05F8A44B0B18EF3650BBB5876F287', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'OrganizationalUnit#', 'Active', 1);
INSERT INTO frs_status (recid, createddatetime, createdby, lastmoddatetime, lastmodby, parenttableref, status, sortorder) VALUES ('307C2D7750A81860A1293D6D5C82B35B', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'OrganizationalUnit#', 'Inactive', 2);

