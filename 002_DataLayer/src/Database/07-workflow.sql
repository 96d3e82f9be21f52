-- Workflow, hours of operation and webhook tables of the tenant database, loaded by tools/db/db.sh after 03/04:
-- the tables that the workflow designer (BPE/Workflow.asmx, Services/WorkflowController*), the workflow engine's
-- event queue (ops_workflow_event, written by ExecuteWorkflow and a submitted service request), the workflow
-- instances and their block history, the hours of operation (DL/HOPdatabase.cs) and the webhooks
-- (WebhookMetaData) read and write by name, with the columns the code names. A table or column that an earlier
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

-- the workflow engine's event queue (BPE/Workflow.asmx ExecuteWorkflow, RestAPI ServiceRequestController)
CREATE TABLE IF NOT EXISTS frs_ops_workflow_event (
    id bigserial PRIMARY KEY,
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
