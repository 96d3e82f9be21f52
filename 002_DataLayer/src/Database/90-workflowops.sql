-- 90-workflowops.sql: the schedule entries (ScheduleEntry) that AppSetup/Services/SchedulingService.asmx Save writes and updates, that
-- BPE/Workflow.asmx GetSchedules and IntegrationController list, and that a scheduled bulk-upload pipeline adds (GenericBulkUploadController).
CREATE TABLE IF NOT EXISTS scheduleentry (recid citext PRIMARY KEY);
ALTER TABLE scheduleentry
    ADD COLUMN IF NOT EXISTS createdby citext,
    ADD COLUMN IF NOT EXISTS createddatetime timestamp DEFAULT now(),
    ADD COLUMN IF NOT EXISTS lastmodby citext,
    ADD COLUMN IF NOT EXISTS lastmoddatetime timestamp DEFAULT now(),
    ADD COLUMN IF NOT EXISTS scheduleentrytype citext,
    ADD COLUMN IF NOT EXISTS name citext,
    ADD COLUMN IF NOT EXISTS starttime timestamp,
    ADD COLUMN IF NOT EXISTS endtime timestamp,
    ADD COLUMN IF NOT EXISTS startdate timestamp,
    ADD COLUMN IF NOT EXISTS enddate timestamp,
    ADD COLUMN IF NOT EXISTS noenddate boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS alldayevent boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS recurevery integer,
    ADD COLUMN IF NOT EXISTS sunday boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS monday boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS tuesday boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS wednesday boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS thursday boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS friday boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS saturday boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS daynumber integer,
    ADD COLUMN IF NOT EXISTS weeknumber integer,
    ADD COLUMN IF NOT EXISTS weeknumberdisplay citext,
    ADD COLUMN IF NOT EXISTS monthnumber integer,
    ADD COLUMN IF NOT EXISTS monthnumberdisplay citext,
    ADD COLUMN IF NOT EXISTS weekday integer,
    ADD COLUMN IF NOT EXISTS weekdaydisplay citext,
    ADD COLUMN IF NOT EXISTS usemethod1 boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS usemethod2 boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS parentlink_recid citext,
    ADD COLUMN IF NOT EXISTS parentlink_category citext;
-- the seeded workflow types carry their last change as every type made in the designer does (the designer's type and version
-- reads, BPE/Workflow.asmx CreateWorkflowDefinition, read it as a date)
UPDATE frs_def_workflow_type SET lastmoddatetime = createddatetime WHERE lastmoddatetime IS NULL;
