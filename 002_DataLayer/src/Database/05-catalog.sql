-- Service catalog tables of the tenant database, loaded by tools/db/db.sh after 04-business.sql: request offering
-- categories, offerings (ServiceReqTemplate) with their parameters, category links, subscriptions, fulfilment plans and
-- service level packages; the request parameters (ServiceReqParam) and the columns of ServiceReq that the catalog
-- writes; a few records to browse and request from.
-- Strings are citext, bit is boolean, datetime is timestamp, money is numeric(19,4).

CREATE TABLE IF NOT EXISTS servicereqcategory (
    recid citext PRIMARY KEY,
    name citext NOT NULL,
    description citext,
    icon citext,
    parentlink_recid citext,
    sortorder integer NOT NULL DEFAULT 0,
    isdisabled boolean NOT NULL DEFAULT false,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);

CREATE TABLE IF NOT EXISTS servicereqtemplate (
    recid citext PRIMARY KEY,
    name citext NOT NULL,
    description citext,
    status citext NOT NULL DEFAULT 'Draft',
    icon citext,
    iconname citext,
    servicelink_recid citext,
    businessobjectlayoutname citext,
    deliverycommitment integer,
    price numeric(19,4),
    recurprice numeric(19,4),
    recurperiod integer,
    usagecount integer NOT NULL DEFAULT 0,
    requiresapproval boolean NOT NULL DEFAULT false,
    fulfillmentplantype citext,
    isformoffering boolean NOT NULL DEFAULT false,
    allowanonymoussubmit boolean NOT NULL DEFAULT false,
    notifyassignteam citext,
    notifyassignowner citext,
    originalrecid citext,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);

CREATE TABLE IF NOT EXISTS servicereqtemplateparam (
    recid citext PRIMARY KEY,
    parentlink_recid citext NOT NULL,
    name citext NOT NULL,
    displayname citext,
    displaytype citext,
    defaultvalue citext,
    description citext,
    sequencenum integer NOT NULL DEFAULT 0,
    ishidden boolean NOT NULL DEFAULT false,
    isrequired boolean NOT NULL DEFAULT false,
    validationlist_recid citext,
    configoptions citext,
    categoryname citext,
    price numeric(19,4)
);

CREATE TABLE IF NOT EXISTS servicereqtemplatecategory (
    recid citext PRIMARY KEY,
    servicereqtemplatelink_recid citext NOT NULL,
    servicereqcategorylink_recid citext NOT NULL
);

CREATE TABLE IF NOT EXISTS servicereqsubscription (
    recid citext PRIMARY KEY,
    servicereqtemplatelink_recid citext NOT NULL,
    orgunitlink_recid citext,
    agreementlink_recid citext,
    subscriptiontype citext,
    status citext NOT NULL DEFAULT 'Active',
    datesubscribed timestamp,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);

CREATE TABLE IF NOT EXISTS servicereqfulfillmentplan (
    recid citext PRIMARY KEY,
    servicereqtemplatelink_recid citext NOT NULL,
    fulfillmentplantype citext NOT NULL,
    workflowid citext,
    quickactionid citext,
    emailto citext,
    emailsubject citext,
    emailbody citext
);

CREATE TABLE IF NOT EXISTS servicelevelpackage (
    recid citext PRIMARY KEY,
    name citext NOT NULL,
    description citext,
    servicelink_recid citext,
    status citext
);

CREATE TABLE IF NOT EXISTS servicelevelpackagetemplate (
    recid citext PRIMARY KEY,
    servicelevelpackagelink_recid citext NOT NULL,
    servicereqtemplatelink_recid citext NOT NULL,
    price numeric(19,4),
    deliverycommitment integer
);

CREATE TABLE IF NOT EXISTS serviceagreement (
    recid citext PRIMARY KEY,
    name citext,
    description citext,
    servicelink_recid citext,
    servicelevelpackagelink_recid citext,
    orgunitlink_recid citext,
    status citext,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);

CREATE TABLE IF NOT EXISTS servicecatalogfavorite (
    recid citext PRIMARY KEY,
    loginid citext NOT NULL,
    favoriteid citext NOT NULL,
    favoritetype citext NOT NULL,
    createddatetime timestamp
);

CREATE TABLE IF NOT EXISTS servicereqparamtemplate (
    recid citext PRIMARY KEY,
    name citext NOT NULL,
    description citext,
    definition citext,
    isprivate boolean NOT NULL DEFAULT false,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);

-- who may view, request, copy, change, delete and publish an offering (by org unit or location)
CREATE TABLE IF NOT EXISTS frs_servicecatalog_access (
    recid citext PRIMARY KEY,
    servicereqtemplatelink_recid citext NOT NULL,
    orgunitlink_recid citext,
    locationlink_recid citext,
    canview boolean NOT NULL DEFAULT false,
    cansubscribe boolean NOT NULL DEFAULT false,
    cancopy boolean NOT NULL DEFAULT false,
    canedit boolean NOT NULL DEFAULT false,
    candelete boolean NOT NULL DEFAULT false,
    canpublish boolean NOT NULL DEFAULT false,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);

CREATE TABLE IF NOT EXISTS servicereqstatus (
    recid citext PRIMARY KEY,
    status citext NOT NULL,
    sortorder integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS servicereqparam (
    recid citext PRIMARY KEY,
    parentlink_recid citext NOT NULL,
    parentlink_category citext,
    parametername citext NOT NULL,
    parametervalue citext,
    displayvalue citext,
    displaytype citext,
    sequencenum integer NOT NULL DEFAULT 0,
    price numeric(19,4)
);

-- the request itself (04-business.sql has it; the catalog adds the columns it writes)
CREATE TABLE IF NOT EXISTS servicereq (recid citext PRIMARY KEY);
ALTER TABLE servicereq
    ADD COLUMN IF NOT EXISTS servicereqnumber integer,
    ADD COLUMN IF NOT EXISTS subject citext,
    ADD COLUMN IF NOT EXISTS symptom citext,
    ADD COLUMN IF NOT EXISTS status citext,
    ADD COLUMN IF NOT EXISTS urgency citext,
    ADD COLUMN IF NOT EXISTS profilelink_recid citext,
    ADD COLUMN IF NOT EXISTS profilelink_category citext,
    ADD COLUMN IF NOT EXISTS orgunitlink_recid citext,
    ADD COLUMN IF NOT EXISTS servicereqtemplatelink_recid citext,
    ADD COLUMN IF NOT EXISTS subscriptionlink_recid citext,
    ADD COLUMN IF NOT EXISTS customerlocation citext,
    ADD COLUMN IF NOT EXISTS price numeric(19,4),
    ADD COLUMN IF NOT EXISTS fulfillmentplantype citext,
    ADD COLUMN IF NOT EXISTS approvaldetails citext,
    ADD COLUMN IF NOT EXISTS isincart boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS isclosed boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS createdby citext,
    ADD COLUMN IF NOT EXISTS createddatetime timestamp,
    ADD COLUMN IF NOT EXISTS lastmodby citext,
    ADD COLUMN IF NOT EXISTS lastmoddatetime timestamp;

-- services are configuration items of type Service (CI#Service)
CREATE TABLE IF NOT EXISTS ci (recid citext PRIMARY KEY);
ALTER TABLE ci
    ADD COLUMN IF NOT EXISTS name citext,
    ADD COLUMN IF NOT EXISTS description citext,
    ADD COLUMN IF NOT EXISTS citype citext,
    ADD COLUMN IF NOT EXISTS status citext;

-- locations, and the employee's location (offerings can be limited to locations)
CREATE TABLE IF NOT EXISTS location (
    recid citext PRIMARY KEY,
    name citext,
    parentlink_recid citext
);
DO $$
BEGIN
    IF to_regclass('profile') IS NOT NULL THEN
        ALTER TABLE profile ADD COLUMN IF NOT EXISTS locationlink_recid citext;
    END IF;
END $$;

-- the workflow events that a workflow fulfilment plan queues (RestAPI ServiceRequestController names the columns)
DO $$
BEGIN
    IF to_regclass('bradalin_ops_workflow_event') IS NULL AND to_regclass('frs_ops_workflow_event') IS NULL THEN
        CREATE TABLE frs_ops_workflow_event (
            recid bigserial PRIMARY KEY,
            subscription_id citext,
            bo_type citext,
            bo_recid citext,
            bo_tenant_id citext,
            event_type integer,
            bo_lastmoddatetime timestamp,
            esc_service_id integer
        );
        CREATE VIEW bradalin_ops_workflow_event AS SELECT * FROM frs_ops_workflow_event;
    END IF;
END $$;

-- records
INSERT INTO servicereqstatus (recid, status, sortorder) VALUES
    ('D0000000000000000000000000000001', 'Draft', 1),
    ('D0000000000000000000000000000002', 'Submitted', 2),
    ('D0000000000000000000000000000003', 'Waiting for Approval', 3),
    ('D0000000000000000000000000000004', 'Approved', 4),
    ('D0000000000000000000000000000005', 'Rejected', 5),
    ('D0000000000000000000000000000006', 'Active', 6),
    ('D0000000000000000000000000000007', 'Fulfilled', 7),
    ('D0000000000000000000000000000008', 'Cancelled', 8),
    ('D0000000000000000000000000000009', 'Closed', 9);

INSERT INTO ci (recid, name, description, citype, status) VALUES
    ('C1000000000000000000000000000001', 'Workplace Service', 'Desktops, laptops and their software', 'Service', 'Production'),
    ('C1000000000000000000000000000002', 'Network Service', 'Network and system access', 'Service', 'Production');

INSERT INTO servicereqcategory (recid, name, description, icon, parentlink_recid, sortorder, createdby, createddatetime) VALUES
    ('CA000000000000000000000000000001', 'Hardware', 'Computers and devices', 'hardware.png', NULL, 1, 'Admin', timestamp '2026-01-01'),
    ('CA000000000000000000000000000002', 'Laptops', 'Portable computers', 'laptop.png', 'CA000000000000000000000000000001', 1, 'Admin', timestamp '2026-01-01'),
    ('CA000000000000000000000000000003', 'Software', 'Installations and licences', 'software.png', NULL, 2, 'Admin', timestamp '2026-01-01'),
    ('CA000000000000000000000000000004', 'Access', 'Accounts and permissions', 'access.png', NULL, 3, 'Admin', timestamp '2026-01-01'),
    ('CA000000000000000000000000000005', 'Telephony', 'Phones (no offerings published)', 'phone.png', NULL, 4, 'Admin', timestamp '2026-01-01');

INSERT INTO servicereqtemplate (recid, name, description, status, icon, servicelink_recid, deliverycommitment, price, usagecount,
                                requiresapproval, fulfillmentplantype, createdby, createddatetime) VALUES
    ('5E000000000000000000000000000001', 'New Laptop', 'Request a new laptop', 'Published', 'laptop.png', 'C1000000000000000000000000000001', 5, 1200, 5, true, 'Email', 'Admin', timestamp '2026-01-01'),
    ('5E000000000000000000000000000002', 'Software Installation', 'Install a software package on your computer', 'Published', 'software.png', 'C1000000000000000000000000000001', 1, 0, 7, false, 'None', 'Admin', timestamp '2026-01-01'),
    ('5E000000000000000000000000000003', 'Network Access', 'Access to a network share or system', 'Published', 'access.png', 'C1000000000000000000000000000002', 2, 0, 3, false, 'Workflow', 'Admin', timestamp '2026-01-01'),
    ('5E000000000000000000000000000004', 'Desk Phone', 'A desk phone (retired offering)', 'Retired', 'phone.png', NULL, 3, 80, 9, false, 'None', 'Admin', timestamp '2026-01-01');

INSERT INTO servicereqtemplatecategory (recid, servicereqtemplatelink_recid, servicereqcategorylink_recid) VALUES
    ('7C000000000000000000000000000001', '5E000000000000000000000000000001', 'CA000000000000000000000000000002'),
    ('7C000000000000000000000000000002', '5E000000000000000000000000000002', 'CA000000000000000000000000000003'),
    ('7C000000000000000000000000000003', '5E000000000000000000000000000003', 'CA000000000000000000000000000004'),
    ('7C000000000000000000000000000004', '5E000000000000000000000000000004', 'CA000000000000000000000000000005');

INSERT INTO servicereqtemplateparam (recid, parentlink_recid, name, displayname, displaytype, defaultvalue, sequencenum, isrequired, categoryname) VALUES
    ('9A000000000000000000000000000001', '5E000000000000000000000000000001', 'Model', 'Laptop model', 'combo', 'Standard', 1, true, 'Device'),
    ('9A000000000000000000000000000002', '5E000000000000000000000000000001', 'Memory', 'Memory', 'combo', '16 GB', 2, false, 'Device'),
    ('9A000000000000000000000000000003', '5E000000000000000000000000000001', 'Justification', 'Business justification', 'textarea', NULL, 3, true, NULL),
    ('9A000000000000000000000000000004', '5E000000000000000000000000000002', 'SoftwareName', 'Software name', 'text', NULL, 1, true, NULL),
    ('9A000000000000000000000000000005', '5E000000000000000000000000000002', 'Version', 'Version', 'text', 'latest', 2, false, NULL),
    ('9A000000000000000000000000000006', '5E000000000000000000000000000003', 'System', 'System or share', 'text', NULL, 1, true, NULL),
    ('9A000000000000000000000000000007', '5E000000000000000000000000000004', 'Extension', 'Extension', 'text', NULL, 1, false, NULL);

INSERT INTO servicereqsubscription (recid, servicereqtemplatelink_recid, orgunitlink_recid, subscriptiontype, status, datesubscribed) VALUES
    ('5B000000000000000000000000000001', '5E000000000000000000000000000001', NULL, 'SubscriptionWithFulfillment', 'Active', timestamp '2026-01-01'),
    ('5B000000000000000000000000000002', '5E000000000000000000000000000002', NULL, 'SubscriptionWithFulfillment', 'Active', timestamp '2026-01-01'),
    ('5B000000000000000000000000000003', '5E000000000000000000000000000003', NULL, 'SubscriptionWithFulfillment', 'Active', timestamp '2026-01-01'),
    ('5B000000000000000000000000000004', '5E000000000000000000000000000004', NULL, 'SubscriptionWithFulfillment', 'Active', timestamp '2026-01-01');

INSERT INTO servicereqfulfillmentplan (recid, servicereqtemplatelink_recid, fulfillmentplantype, workflowid, emailto, emailsubject, emailbody) VALUES
    ('F1000000000000000000000000000001', '5E000000000000000000000000000001', 'Email', NULL, 'it-hardware@localhost', 'New laptop requested', 'Please prepare a laptop.'),
    ('F1000000000000000000000000000003', '5E000000000000000000000000000003', 'Workflow', 'WF000000000000000000000000000001', NULL, NULL, NULL);

INSERT INTO servicelevelpackage (recid, name, description, servicelink_recid, status) VALUES
    ('5A000000000000000000000000000001', 'Workplace Gold', 'Faster delivery for workplace requests', 'C1000000000000000000000000000001', 'Active');

INSERT INTO servicelevelpackagetemplate (recid, servicelevelpackagelink_recid, servicereqtemplatelink_recid, price, deliverycommitment) VALUES
    ('5C000000000000000000000000000001', '5A000000000000000000000000000001', '5E000000000000000000000000000001', 1500, 2),
    ('5C000000000000000000000000000002', '5A000000000000000000000000000001', '5E000000000000000000000000000002', NULL, NULL);
