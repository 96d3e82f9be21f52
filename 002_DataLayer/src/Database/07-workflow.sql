-- Workflow, hours of operation and webhook tables of the tenant database, loaded by tools/db/db.sh after 03/04:
-- the tables that the workflow designer (BPE/Workflow.asmx, Services/WorkflowController*), the workflow engine's
-- event queue (ops_workflow_event, written by ExecuteWorkflow and a submitted service request), the workflow
-- instances and their block history, the hours of operation (DL/HOPdatabase.cs) and the webhooks
-- (WebhookMetaData) read and write by name, with the columns the code names, the workflow type as a system business
-- object, and two REST web service quick actions on incidents. A table, column or row that an earlier
-- file already made is kept.
-- Strings are citext, bit is boolean, datetime is timestamp.

-- workflow types and their versions (Services/WorkflowController.Types.cs, .Versions.cs, WorkflowMetadataServices)
CREATE TABLE IF NOT EXISTS frs_def_workflow_type (recid citext PRIMARY KEY);
ALTER TABLE frs_def_workflow_type
    ADD COLUMN IF NOT EXISTS name citext,
    ADD COLUMN IF NOT EXISTS displayname citext,
    ADD COLUMN IF NOT EXISTS description citext,
    ADD COLUMN IF NOT EXISTS objecttype citext,
    ADD COLUMN IF NOT EXISTS category citext,
    ADD COLUMN IF NOT EXISTS isinternal boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS createdby citext,
    ADD COLUMN IF NOT EXISTS createddatetime timestamp,
    ADD COLUMN IF NOT EXISTS lastmodby citext,
    ADD COLUMN IF NOT EXISTS lastmoddatetime timestamp;

CREATE TABLE IF NOT EXISTS frs_def_workflow_definition (recid citext PRIMARY KEY);
ALTER TABLE frs_def_workflow_definition
    ADD COLUMN IF NOT EXISTS workflowtypelink_recid citext,
    ADD COLUMN IF NOT EXISTS workflowtypelink_category citext,
    ADD COLUMN IF NOT EXISTS name citext,
    ADD COLUMN IF NOT EXISTS isactive boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS ispublished boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS isdeleted boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS defversion integer,
    ADD COLUMN IF NOT EXISTS majordefversion smallint,
    ADD COLUMN IF NOT EXISTS details citext,
    ADD COLUMN IF NOT EXISTS triggerdetails citext,
    ADD COLUMN IF NOT EXISTS exceptionhandling citext,
    ADD COLUMN IF NOT EXISTS triggerschedulelink_recid citext,
    ADD COLUMN IF NOT EXISTS createdby citext,
    ADD COLUMN IF NOT EXISTS createddatetime timestamp,
    ADD COLUMN IF NOT EXISTS lastmodby citext,
    ADD COLUMN IF NOT EXISTS lastmoddatetime timestamp;
-- the designer sends a version's LastModDateTime back as the JSON date it read (milliseconds) and the code compares it
-- for equality, as SQL Server's datetime (about 3 ms) lets it: the stamps are kept to the millisecond
ALTER TABLE frs_def_workflow_type ALTER COLUMN lastmoddatetime TYPE timestamp(3);
ALTER TABLE frs_def_workflow_definition ALTER COLUMN lastmoddatetime TYPE timestamp(3);

-- the workflow engine's event queue (BPE/Workflow.asmx ExecuteWorkflow, RestAPI ServiceRequestController)
CREATE TABLE IF NOT EXISTS frs_ops_workflow_event (
    recid bigserial PRIMARY KEY,
    subscription_id citext,
    bo_type citext,
    bo_recid citext,
    bo_tenant_id citext,
    event_type integer,
    bo_lastmoddatetime timestamp,
    esc_service_id integer
);
CREATE OR REPLACE VIEW bradalin_ops_workflow_event AS SELECT * FROM frs_ops_workflow_event;

-- workflow instances on a record and the history of their blocks (BPE/WorkflowController, DSMConfigService)
CREATE TABLE IF NOT EXISTS frs_data_workflow_instance (recid citext PRIMARY KEY);
ALTER TABLE frs_data_workflow_instance
    ADD COLUMN IF NOT EXISTS workflowdefinitionlink_recid citext,
    ADD COLUMN IF NOT EXISTS referencelink_recid citext,
    ADD COLUMN IF NOT EXISTS referencelink_category citext,
    ADD COLUMN IF NOT EXISTS status citext,
    ADD COLUMN IF NOT EXISTS details citext,
    ADD COLUMN IF NOT EXISTS exceptionmessage citext,
    ADD COLUMN IF NOT EXISTS createddatetime timestamp,
    ADD COLUMN IF NOT EXISTS completeddatetime timestamp,
    ADD COLUMN IF NOT EXISTS lastmoddatetime timestamp;

CREATE TABLE IF NOT EXISTS frs_data_workflow_history (recid citext PRIMARY KEY);
ALTER TABLE frs_data_workflow_history
    ADD COLUMN IF NOT EXISTS workflowinstancelink_recid citext,
    ADD COLUMN IF NOT EXISTS blockid citext,
    ADD COLUMN IF NOT EXISTS blockname citext,
    ADD COLUMN IF NOT EXISTS blocktitle citext,
    ADD COLUMN IF NOT EXISTS exitname citext,
    ADD COLUMN IF NOT EXISTS isexecuting boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS blockexception citext,
    ADD COLUMN IF NOT EXISTS createddatetime timestamp,
    ADD COLUMN IF NOT EXISTS lastmoddatetime timestamp;

-- hours of operation (DL/HOPdatabase.cs: the definition is the HOPdefinition as JSON) and the time zones it lists
CREATE TABLE IF NOT EXISTS frs_def_hours_of_operation (recid citext PRIMARY KEY);
ALTER TABLE frs_def_hours_of_operation
    ADD COLUMN IF NOT EXISTS name citext,
    ADD COLUMN IF NOT EXISTS nrn_description citext,
    ADD COLUMN IF NOT EXISTS definition citext,
    ADD COLUMN IF NOT EXISTS createdby citext,
    ADD COLUMN IF NOT EXISTS createddatetime timestamp,
    ADD COLUMN IF NOT EXISTS lastmodby citext,
    ADD COLUMN IF NOT EXISTS lastmoddatetime timestamp;

CREATE TABLE IF NOT EXISTS frs_timezone_iana (timezoneid citext PRIMARY KEY);
ALTER TABLE frs_timezone_iana
    ADD COLUMN IF NOT EXISTS "offset" integer,
    ADD COLUMN IF NOT EXISTS isenabled boolean DEFAULT true;
INSERT INTO frs_timezone_iana (timezoneid, "offset", isenabled) VALUES
    ('UTC', 0, true), ('Europe/London', 0, true), ('Europe/Berlin', 60, true), ('America/New_York', -300, true)
ON CONFLICT (timezoneid) DO NOTHING;

-- webhooks (WebhookMetaData, read and written by the metadata repository as JSON)
CREATE TABLE IF NOT EXISTS frs_def_webhooks (id citext PRIMARY KEY);
ALTER TABLE frs_def_webhooks
    ADD COLUMN IF NOT EXISTS definition citext,
    ADD COLUMN IF NOT EXISTS lastmodified timestamp,
    ADD COLUMN IF NOT EXISTS modifiedby citext;

-- the workflow type as a system business object: the designer reads it through ObjectQuery (Frs_def_workflow_type#)
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, issystem, definition, lastmodified, modifiedby)
VALUES ('Frs_def_workflow_type#', 'Frs_def_workflow_type', 'Frs_def_workflow_type', 'Workflow Type', true, '{"TableRef":"Frs_def_workflow_type#","TableName":"Frs_def_workflow_type","DesignerName":"Frs_def_workflow_type","DisplayName":"Workflow Type","Description":"Workflow types (the versions are Frs_def_workflow_definition)","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Name":{"FieldName":"Name","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Name","Unique":false,"DesignerName":"Name","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DisplayName":{"FieldName":"DisplayName","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Display Name","Unique":false,"DesignerName":"DisplayName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Description":{"FieldName":"Description","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Description","Unique":false,"DesignerName":"Description","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ObjectType":{"FieldName":"ObjectType","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Object Type","Unique":false,"DesignerName":"ObjectType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Category":{"FieldName":"Category","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Category","Unique":false,"DesignerName":"Category","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IsInternal":{"FieldName":"IsInternal","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Is Internal","Unique":false,"DesignerName":"IsInternal","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedBy":{"FieldName":"CreatedBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created By","Unique":false,"DesignerName":"CreatedBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedDateTime":{"FieldName":"CreatedDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created On","Unique":false,"DesignerName":"CreatedDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModBy":{"FieldName":"LastModBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified By","Unique":false,"DesignerName":"LastModBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModDateTime":{"FieldName":"LastModDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified On","Unique":false,"DesignerName":"LastModDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Simple","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"Name","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[],"SearchPreviewFields":[],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":true,"IsBradalinOwned":false,"IsFrsOwned":true,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"Frs_def_workflow_type#"}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (tableref) DO NOTHING;

-- REST web service quick actions that call the incident listener on this machine (port 8099): one on an incident's
-- record (a workflow step), one without a record (run by a webhook)
INSERT INTO frs_def_quick_actions (id, name, tableref, groupname, actiontype, definition, lastmodified, modifiedby)
VALUES ('0e6a2c1f-5b3d-4e7a-9c8b-1d2e3f4a5b6c', 'Notify incident listener', 'Incident#', 'Integration', 'RestWebService', '{"Url":"http://127.0.0.1:8099/incidents/{Number}","Method":"POST","HeaderParameters":[],"StandardParameters":[{"Name":"Subject","DataType":"Text","ExpressionText":"$(Subject)"},{"Name":"Status","DataType":"Text","ExpressionText":"$(Status)"}],"EndPointParameters":[{"Name":"Number","DataType":"Text","ExpressionText":"$(IncidentNumber)"}],"Id":"0e6a2c1f-5b3d-4e7a-9c8b-1d2e3f4a5b6c","Name":"Notify incident listener","Description":"Posts the incident''s number, subject and status to the incident listener","TableRef":"Incident#","GroupName":"Integration","ActionType":"RestWebService","RoleScopes":[],"IsDisabled":false,"IsInternal":false,"ExecConfirm":false,"ShouldSave":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (id) DO NOTHING;
INSERT INTO frs_def_quick_actions (id, name, tableref, groupname, actiontype, definition, lastmodified, modifiedby)
VALUES ('7d1e4b2a-9c3f-4e5d-8b6a-0c1d2e3f4a5b', 'Forward to incident listener', 'Incident#', 'Integration', 'RestWebService', '{"Url":"http://127.0.0.1:8099/webhooks/{Kind}","Method":"POST","HeaderParameters":[],"StandardParameters":[{"Name":"Source","DataType":"Text","ExpressionText":"webhook"}],"EndPointParameters":[{"Name":"Kind","DataType":"Text","ExpressionText":"received"}],"Id":"7d1e4b2a-9c3f-4e5d-8b6a-0c1d2e3f4a5b","Name":"Forward to incident listener","Description":"Tells the incident listener that a webhook was received","TableRef":"Incident#","GroupName":"Integration","ActionType":"RestWebService","RoleScopes":[],"IsDisabled":false,"IsInternal":false,"ExecConfirm":false,"ShouldSave":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (id) DO NOTHING;
