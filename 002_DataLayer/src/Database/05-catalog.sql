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
    price numeric(19,4) NOT NULL DEFAULT 0,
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

-- metadata of the catalog's business objects (frs_def_tables, as 03-metadata.sql writes them) and the grid of GetMyRequests
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby) VALUES ('ServiceReqCategory#', 'ServiceReqCategory', 'ServiceReqCategory', 'Request Offering Category', '{"TableRef":"ServiceReqCategory#","TableName":"ServiceReqCategory","DesignerName":"ServiceReqCategory","DisplayName":"Request Offering Category","Description":"Categories of the service catalog","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedDateTime":{"FieldName":"CreatedDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created On","Unique":false,"DesignerName":"CreatedDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedBy":{"FieldName":"CreatedBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created By","Unique":false,"DesignerName":"CreatedBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModDateTime":{"FieldName":"LastModDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified On","Unique":false,"DesignerName":"LastModDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModBy":{"FieldName":"LastModBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified By","Unique":false,"DesignerName":"LastModBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Name":{"FieldName":"Name","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Name","Unique":false,"DesignerName":"Name","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Description":{"FieldName":"Description","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Description","Unique":false,"DesignerName":"Description","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Icon":{"FieldName":"Icon","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Icon","Unique":false,"DesignerName":"Icon","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ParentLink_RecID":{"FieldName":"ParentLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ParentLink_RecID","Unique":false,"DesignerName":"ParentLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SortOrder":{"FieldName":"SortOrder","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SortOrder","Unique":false,"DesignerName":"SortOrder","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IsDisabled":{"FieldName":"IsDisabled","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"IsDisabled","Unique":false,"DesignerName":"IsDisabled","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"Name","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[{"FieldRef":"Name","DisplayName":"Name"}],"SearchPreviewFields":[{"FieldRef":"Name","DisplayName":"Name"}],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":false,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"ServiceReqCategory#"}', '2026-01-01 00:00:00', 'Admin');
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby) VALUES ('ServiceReqTemplate#', 'ServiceReqTemplate', 'ServiceReqTemplate', 'Request Offering', '{"TableRef":"ServiceReqTemplate#","TableName":"ServiceReqTemplate","DesignerName":"ServiceReqTemplate","DisplayName":"Request Offering","Description":"Offerings of the service catalog","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedDateTime":{"FieldName":"CreatedDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created On","Unique":false,"DesignerName":"CreatedDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedBy":{"FieldName":"CreatedBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created By","Unique":false,"DesignerName":"CreatedBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModDateTime":{"FieldName":"LastModDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified On","Unique":false,"DesignerName":"LastModDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModBy":{"FieldName":"LastModBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified By","Unique":false,"DesignerName":"LastModBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Name":{"FieldName":"Name","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Name","Unique":false,"DesignerName":"Name","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Description":{"FieldName":"Description","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Description","Unique":false,"DesignerName":"Description","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Status":{"FieldName":"Status","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Status","Unique":false,"DesignerName":"Status","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Icon":{"FieldName":"Icon","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Icon","Unique":false,"DesignerName":"Icon","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IconName":{"FieldName":"IconName","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"IconName","Unique":false,"DesignerName":"IconName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ServiceLink_RecID":{"FieldName":"ServiceLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ServiceLink_RecID","Unique":false,"DesignerName":"ServiceLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"BusinessObjectLayoutName":{"FieldName":"BusinessObjectLayoutName","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"BusinessObjectLayoutName","Unique":false,"DesignerName":"BusinessObjectLayoutName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DeliveryCommitment":{"FieldName":"DeliveryCommitment","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"DeliveryCommitment","Unique":false,"DesignerName":"DeliveryCommitment","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Price":{"FieldName":"Price","DataType":"Money","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Price","Unique":false,"DesignerName":"Price","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"RecurPrice":{"FieldName":"RecurPrice","DataType":"Money","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"RecurPrice","Unique":false,"DesignerName":"RecurPrice","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"RecurPeriod":{"FieldName":"RecurPeriod","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"RecurPeriod","Unique":false,"DesignerName":"RecurPeriod","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"UsageCount":{"FieldName":"UsageCount","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"UsageCount","Unique":false,"DesignerName":"UsageCount","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"RequiresApproval":{"FieldName":"RequiresApproval","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"RequiresApproval","Unique":false,"DesignerName":"RequiresApproval","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"FulfillmentPlanType":{"FieldName":"FulfillmentPlanType","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"FulfillmentPlanType","Unique":false,"DesignerName":"FulfillmentPlanType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IsFormOffering":{"FieldName":"IsFormOffering","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"IsFormOffering","Unique":false,"DesignerName":"IsFormOffering","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"AllowAnonymousSubmit":{"FieldName":"AllowAnonymousSubmit","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"AllowAnonymousSubmit","Unique":false,"DesignerName":"AllowAnonymousSubmit","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"NotifyAssignTeam":{"FieldName":"NotifyAssignTeam","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"NotifyAssignTeam","Unique":false,"DesignerName":"NotifyAssignTeam","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"NotifyAssignOwner":{"FieldName":"NotifyAssignOwner","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"NotifyAssignOwner","Unique":false,"DesignerName":"NotifyAssignOwner","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"OriginalRecId":{"FieldName":"OriginalRecId","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"OriginalRecId","Unique":false,"DesignerName":"OriginalRecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"Name","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[{"FieldRef":"Name","DisplayName":"Name"}],"SearchPreviewFields":[{"FieldRef":"Name","DisplayName":"Name"}],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":false,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"ServiceReqTemplate#"}', '2026-01-01 00:00:00', 'Admin');
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby) VALUES ('ServiceReqTemplateParam#', 'ServiceReqTemplateParam', 'ServiceReqTemplateParam', 'Request Offering Parameter', '{"TableRef":"ServiceReqTemplateParam#","TableName":"ServiceReqTemplateParam","DesignerName":"ServiceReqTemplateParam","DisplayName":"Request Offering Parameter","Description":"Parameters of an offering","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ParentLink_RecID":{"FieldName":"ParentLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ParentLink_RecID","Unique":false,"DesignerName":"ParentLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Name":{"FieldName":"Name","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Name","Unique":false,"DesignerName":"Name","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DisplayName":{"FieldName":"DisplayName","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"DisplayName","Unique":false,"DesignerName":"DisplayName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DisplayType":{"FieldName":"DisplayType","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"DisplayType","Unique":false,"DesignerName":"DisplayType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DefaultValue":{"FieldName":"DefaultValue","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"DefaultValue","Unique":false,"DesignerName":"DefaultValue","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Description":{"FieldName":"Description","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Description","Unique":false,"DesignerName":"Description","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SequenceNum":{"FieldName":"SequenceNum","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SequenceNum","Unique":false,"DesignerName":"SequenceNum","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IsHidden":{"FieldName":"IsHidden","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"IsHidden","Unique":false,"DesignerName":"IsHidden","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IsRequired":{"FieldName":"IsRequired","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"IsRequired","Unique":false,"DesignerName":"IsRequired","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ValidationList_RecID":{"FieldName":"ValidationList_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ValidationList_RecID","Unique":false,"DesignerName":"ValidationList_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ConfigOptions":{"FieldName":"ConfigOptions","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ConfigOptions","Unique":false,"DesignerName":"ConfigOptions","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CategoryName":{"FieldName":"CategoryName","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"CategoryName","Unique":false,"DesignerName":"CategoryName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Price":{"FieldName":"Price","DataType":"Money","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Price","Unique":false,"DesignerName":"Price","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"Name","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[{"FieldRef":"Name","DisplayName":"Name"}],"SearchPreviewFields":[{"FieldRef":"Name","DisplayName":"Name"}],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":false,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"ServiceReqTemplateParam#"}', '2026-01-01 00:00:00', 'Admin');
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby) VALUES ('ServiceReqSubscription#', 'ServiceReqSubscription', 'ServiceReqSubscription', 'Request Offering Subscription', '{"TableRef":"ServiceReqSubscription#","TableName":"ServiceReqSubscription","DesignerName":"ServiceReqSubscription","DisplayName":"Request Offering Subscription","Description":"Who may request an offering","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedDateTime":{"FieldName":"CreatedDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created On","Unique":false,"DesignerName":"CreatedDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedBy":{"FieldName":"CreatedBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created By","Unique":false,"DesignerName":"CreatedBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModDateTime":{"FieldName":"LastModDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified On","Unique":false,"DesignerName":"LastModDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModBy":{"FieldName":"LastModBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified By","Unique":false,"DesignerName":"LastModBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ServiceReqTemplateLink_RecID":{"FieldName":"ServiceReqTemplateLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ServiceReqTemplateLink_RecID","Unique":false,"DesignerName":"ServiceReqTemplateLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"OrgUnitLink_RecID":{"FieldName":"OrgUnitLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"OrgUnitLink_RecID","Unique":false,"DesignerName":"OrgUnitLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"AgreementLink_RecID":{"FieldName":"AgreementLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"AgreementLink_RecID","Unique":false,"DesignerName":"AgreementLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SubscriptionType":{"FieldName":"SubscriptionType","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SubscriptionType","Unique":false,"DesignerName":"SubscriptionType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Status":{"FieldName":"Status","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Status","Unique":false,"DesignerName":"Status","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DateSubscribed":{"FieldName":"DateSubscribed","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"DateSubscribed","Unique":false,"DesignerName":"DateSubscribed","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"Status","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[{"FieldRef":"Status","DisplayName":"Status"}],"SearchPreviewFields":[{"FieldRef":"Status","DisplayName":"Status"}],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":false,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"ServiceReqSubscription#"}', '2026-01-01 00:00:00', 'Admin');
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby) VALUES ('ServiceReqParam#', 'ServiceReqParam', 'ServiceReqParam', 'Service Request Parameter', '{"TableRef":"ServiceReqParam#","TableName":"ServiceReqParam","DesignerName":"ServiceReqParam","DisplayName":"Service Request Parameter","Description":"Parameter values of a request","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ParentLink_RecID":{"FieldName":"ParentLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ParentLink_RecID","Unique":false,"DesignerName":"ParentLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ParentLink_Category":{"FieldName":"ParentLink_Category","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ParentLink_Category","Unique":false,"DesignerName":"ParentLink_Category","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ParameterName":{"FieldName":"ParameterName","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ParameterName","Unique":false,"DesignerName":"ParameterName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ParameterValue":{"FieldName":"ParameterValue","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ParameterValue","Unique":false,"DesignerName":"ParameterValue","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DisplayValue":{"FieldName":"DisplayValue","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"DisplayValue","Unique":false,"DesignerName":"DisplayValue","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DisplayType":{"FieldName":"DisplayType","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"DisplayType","Unique":false,"DesignerName":"DisplayType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SequenceNum":{"FieldName":"SequenceNum","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SequenceNum","Unique":false,"DesignerName":"SequenceNum","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Price":{"FieldName":"Price","DataType":"Money","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Price","Unique":false,"DesignerName":"Price","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"ParameterName","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[{"FieldRef":"ParameterName","DisplayName":"ParameterName"}],"SearchPreviewFields":[{"FieldRef":"ParameterName","DisplayName":"ParameterName"}],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":false,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"ServiceReqParam#"}', '2026-01-01 00:00:00', 'Admin');
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby) VALUES ('Frs_ServiceCatalog_Access#', 'Frs_ServiceCatalog_Access', 'Frs_ServiceCatalog_Access', 'Request Offering Access', '{"TableRef":"Frs_ServiceCatalog_Access#","TableName":"Frs_ServiceCatalog_Access","DesignerName":"Frs_ServiceCatalog_Access","DisplayName":"Request Offering Access","Description":"Who may view, request, copy, change, delete and publish an offering","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedDateTime":{"FieldName":"CreatedDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created On","Unique":false,"DesignerName":"CreatedDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedBy":{"FieldName":"CreatedBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created By","Unique":false,"DesignerName":"CreatedBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModDateTime":{"FieldName":"LastModDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified On","Unique":false,"DesignerName":"LastModDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModBy":{"FieldName":"LastModBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified By","Unique":false,"DesignerName":"LastModBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ServiceReqTemplateLink_RecID":{"FieldName":"ServiceReqTemplateLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ServiceReqTemplateLink_RecID","Unique":false,"DesignerName":"ServiceReqTemplateLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"OrgUnitLink_RecID":{"FieldName":"OrgUnitLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"OrgUnitLink_RecID","Unique":false,"DesignerName":"OrgUnitLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LocationLink_RecID":{"FieldName":"LocationLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"LocationLink_RecID","Unique":false,"DesignerName":"LocationLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CanView":{"FieldName":"CanView","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"CanView","Unique":false,"DesignerName":"CanView","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CanSubscribe":{"FieldName":"CanSubscribe","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"CanSubscribe","Unique":false,"DesignerName":"CanSubscribe","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CanCopy":{"FieldName":"CanCopy","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"CanCopy","Unique":false,"DesignerName":"CanCopy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CanEdit":{"FieldName":"CanEdit","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"CanEdit","Unique":false,"DesignerName":"CanEdit","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CanDelete":{"FieldName":"CanDelete","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"CanDelete","Unique":false,"DesignerName":"CanDelete","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CanPublish":{"FieldName":"CanPublish","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"CanPublish","Unique":false,"DesignerName":"CanPublish","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{"OrganizationalUnit#.":{"Tag":"","DesignerName":"OrganizationalUnit","DisplayName":"OrganizationalUnit","ForeignKey":{"PKField":"RecId","FKField":"OrgUnitLink_RecID"},"Implementation":"ForeignKey","HereCardinality":"Many","ThereCardinality":"One","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"Direction":"Forward","Binding":"ByReference","FullTextSearchIndex":false,"IsASymmetric":false,"IsCommonlyUsed":false,"IsDeprecated":false}},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"ServiceReqTemplateLink_RecID","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[{"FieldRef":"ServiceReqTemplateLink_RecID","DisplayName":"ServiceReqTemplateLink_RecID"}],"SearchPreviewFields":[{"FieldRef":"ServiceReqTemplateLink_RecID","DisplayName":"ServiceReqTemplateLink_RecID"}],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":false,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"Frs_ServiceCatalog_Access#"}', '2026-01-01 00:00:00', 'Admin');
INSERT INTO frs_def_grids (name, tableref, definition, lastmodified, modifiedby) VALUES ('MyServiceRequests', 'ServiceReq#', '{"Id":"MyServiceRequests","Name":"MyServiceRequests","TableRef":"ServiceReq#","DisplayName":"My Service Requests","Columns":[{"Id":"ServiceReqNumber","Name":"ServiceReqNumber","FieldRef":"ServiceReqNumber","Header":"Number","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},{"Id":"Subject","Name":"Subject","FieldRef":"Subject","Header":"Subject","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},{"Id":"Status","Name":"Status","FieldRef":"Status","Header":"Status","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},{"Id":"CreatedDateTime","Name":"CreatedDateTime","FieldRef":"CreatedDateTime","Header":"Created On","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0}],"DefaultSortField":"ServiceReqNumber","DefaultSortDir":"DESC","FilterFields":[],"Joins":[],"DefaultPageSize":{"ChildPanel":10,"Dashboard":10,"Popup":10,"Workspace":50},"MaxRows":0,"Editable":false,"System":false,"IsOutOfTheBox":false,"IsCommonlyUsed":true,"IsBradalinOwned":false,"IsFrsOwned":false,"Revision":0,"LastModified":"0001-01-01T00:00:00Z","TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin');

-- the columns the catalog writes on a request, in the request's metadata
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Fields}', (definition::text::jsonb -> 'Fields') || '{"ServiceReqTemplateLink_RecID":{"FieldName":"ServiceReqTemplateLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ServiceReqTemplateLink_RecID","Unique":false,"DesignerName":"ServiceReqTemplateLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SubscriptionLink_RecID":{"FieldName":"SubscriptionLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"SubscriptionLink_RecID","Unique":false,"DesignerName":"SubscriptionLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"OrgUnitLink_RecID":{"FieldName":"OrgUnitLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"OrgUnitLink_RecID","Unique":false,"DesignerName":"OrgUnitLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CustomerLocation":{"FieldName":"CustomerLocation","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"CustomerLocation","Unique":false,"DesignerName":"CustomerLocation","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Price":{"FieldName":"Price","DataType":"Money","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Price","Unique":false,"DesignerName":"Price","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"FulfillmentPlanType":{"FieldName":"FulfillmentPlanType","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"FulfillmentPlanType","Unique":false,"DesignerName":"FulfillmentPlanType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ApprovalDetails":{"FieldName":"ApprovalDetails","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ApprovalDetails","Unique":false,"DesignerName":"ApprovalDetails","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IsInCart":{"FieldName":"IsInCart","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"IsInCart","Unique":false,"DesignerName":"IsInCart","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IsClosed":{"FieldName":"IsClosed","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"IsClosed","Unique":false,"DesignerName":"IsClosed","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}}'::jsonb)::text
WHERE tableref = 'ServiceReq#';
