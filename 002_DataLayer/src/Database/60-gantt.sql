-- 60-gantt.sql: what a Gantt chart of a change shows (RiskCalculatorService GetObjectTasks / GetObjectGanttTaskDependencies,
-- ObjectWorkspace/GanttController): the change's milestones (ChangeMilestone#) and their tasks (MilestoneTask#), each with a
-- start and end date and a percent complete, a task's predecessor, the relationships Change# -> milestones -> tasks, rows for
-- the seeded change 30001 and the chart "Change Plan" that joins them.
CREATE TABLE IF NOT EXISTS changemilestone (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    subject citext,
    startdate timestamp,
    enddate timestamp,
    percentcomplete numeric(5,2),
    parentlink_recid citext,
    parentlink_category citext
);
CREATE TABLE IF NOT EXISTS milestonetask (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    subject citext,
    startdate timestamp,
    enddate timestamp,
    percentcomplete numeric(5,2),
    parentlink_recid citext,
    parentlink_category citext,
    predecessorlink_recid citext
);

-- a master's children (backward, one master to many children, child's ParentLink_RecID), as Incident# has its journal notes
CREATE OR REPLACE FUNCTION gantt_rel_children(p_there text, p_tag text, p_name text)
RETURNS jsonb LANGUAGE sql AS $$
SELECT jsonb_build_object(p_there || '.' || p_tag, (catalog2_rel(p_there, p_tag, 'RecId', 'RecId') -> (p_there || '.' || p_tag)) || jsonb_build_object(
    'DesignerName', p_name, 'ForeignKey', '{"PKField":"RecId","FKField":"(other)ParentLink_RecID","FKCategoryField":"(other)ParentLink_Category"}'::jsonb,
    'Direction', 'Backward', 'HereCardinality', 'One', 'ThereCardinality', 'Many'))
$$;

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, jsonb_set(jsonb_set(catalog2_tabledef(t.ref, t.name, t.display, t.fields::jsonb, t.rels)::jsonb, '{DisplayFieldRef}', '"Subject"'),
    '{Fields,PercentComplete,Scale}', '2')::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('ChangeMilestone#', 'ChangeMilestone', 'Change Milestone',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Subject","Text",254],["StartDate","DateTime",0],["EndDate","DateTime",0],["PercentComplete","Decimal",0],
       ["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50]]',
     catalog2_rel('Change#', 'Milestones', 'RecId', 'ParentLink_RecID') || gantt_rel_children('MilestoneTask#', 'Tasks', 'ChangeMilestoneContainsTask')),
    ('MilestoneTask#', 'MilestoneTask', 'Milestone Task',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Subject","Text",254],["StartDate","DateTime",0],["EndDate","DateTime",0],["PercentComplete","Decimal",0],
       ["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50],["PredecessorLink_RecID","Text",32]]',
     catalog2_rel('ChangeMilestone#', 'Tasks', 'RecId', 'ParentLink_RecID') || catalog2_rel('MilestoneTask#', 'Predecessor', 'RecId', 'PredecessorLink_RecID'))
) AS t(ref, name, display, fields, rels)
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT t.ref, '{"Id":"' || t.ref || '","TableRef":"' || t.ref || '","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('ChangeMilestone#'), ('MilestoneTask#')) AS t(ref)
ON CONFLICT (tableref) DO NOTHING;

-- a change has milestones
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships}',
    (definition::jsonb -> 'Relationships') || gantt_rel_children('ChangeMilestone#', 'Milestones', 'ChangeContainsMilestone'))::text
WHERE tableref = 'Change#' AND NOT (definition::jsonb -> 'Relationships') ? 'ChangeMilestone#.Milestones';

-- change 30001 "Upgrade the mail server": two milestones, four tasks, each task after the one before
INSERT INTO changemilestone (recid, createdby, createddatetime, lastmodby, lastmoddatetime, subject, startdate, enddate, percentcomplete, parentlink_recid, parentlink_category) VALUES
    ('6A0C2E51B2D94F0E9C3A10D4E5F60701', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Prepare', '2026-02-01 20:00:00', '2026-02-01 21:00:00', 100, 'C34BE4CFA15C5B7C3A350B791A9F86DF', 'Change'),
    ('6A0C2E51B2D94F0E9C3A10D4E5F60702', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Upgrade', '2026-02-01 21:00:00', '2026-02-01 23:00:00', 40, 'C34BE4CFA15C5B7C3A350B791A9F86DF', 'Change')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO milestonetask (recid, createdby, createddatetime, lastmodby, lastmoddatetime, subject, startdate, enddate, percentcomplete, parentlink_recid, parentlink_category, predecessorlink_recid) VALUES
    ('7B1D3F62C3EA4A1FAD4B21E5F6071801', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Back up the mailboxes', '2026-02-01 20:00:00', '2026-02-01 20:40:00', 100, '6A0C2E51B2D94F0E9C3A10D4E5F60701', 'ChangeMilestone', NULL),
    ('7B1D3F62C3EA4A1FAD4B21E5F6071802', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Notify the users', '2026-02-01 20:40:00', '2026-02-01 21:00:00', 100, '6A0C2E51B2D94F0E9C3A10D4E5F60701', 'ChangeMilestone', '7B1D3F62C3EA4A1FAD4B21E5F6071801'),
    ('7B1D3F62C3EA4A1FAD4B21E5F6071803', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Install the cumulative update', '2026-02-01 21:00:00', '2026-02-01 22:30:00', 50, '6A0C2E51B2D94F0E9C3A10D4E5F60702', 'ChangeMilestone', '7B1D3F62C3EA4A1FAD4B21E5F6071802'),
    ('7B1D3F62C3EA4A1FAD4B21E5F6071804', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Verify the mail flow', '2026-02-01 22:30:00', NULL, NULL, '6A0C2E51B2D94F0E9C3A10D4E5F60702', 'ChangeMilestone', '7B1D3F62C3EA4A1FAD4B21E5F6071803')
ON CONFLICT (recid) DO NOTHING;

-- the mail server SRV-MAIL is touched by change 30001 (a FusionLink of CIAssociatedChange, 08-reports.sql): the resource view's CI
INSERT INTO fusionlink (recid, sourceid, sourcename, targetid, targetname, relationshipname) VALUES
    ('8C2E4A73D4FB4B20BE5C32F607182901', 'C34BE4CFA15C5B7C3A350B791A9F86DF', 'Change', '8486F85660BC26FD26E1F6DDC07BDF70', 'CI', 'CIAssociatedChange')
ON CONFLICT (recid) DO NOTHING;

-- the chart "Change Plan" as the designer saves it (AppDesign.asmx SaveGanttChart): Change# -> ChangeMilestone# -> MilestoneTask#,
-- the tasks' predecessors as dependencies
INSERT INTO frs_def_ganttchart (ganttchartname, tableref, definition, lastmodified, modifiedby) VALUES ('Change Plan', 'Change#',
'{"GanttChartName":"Change Plan","TableRef":"Change#","DisplayName":"Change Plan","Description":"Milestones and tasks of a change","IsBradalinOwned":true,"IsInChangeControl":false,"LastModified":"0001-01-01T00:00:00Z","ModifiedBy":"Admin","TaskTableRef":"MilestoneTask#","TaskRelationship":"MilestoneTask#.Tasks","TaskEditFormName":null,"TaskStartDateFieldRef":"StartDate","TaskEndDateFieldRef":"EndDate","TaskPercentCompleteFieldRef":"PercentComplete","TaskPredecessorTag":"Predecessor","TaskSuccessorTag":null,"TaskSubject":"$(0)","TaskLabel":null,"TaskPopupBody":null,"IsTaskDependent":true,"TaskExpressions":[{"Tree":{"FieldIndex":0,"Details":{"Container":null,"Selector":"Subject","SubSelector":null,"Qualifiers":[],"IsObjectSelector":false,"Kind":39},"Kind":17},"FieldRefs":["Subject"],"Source":"$(Subject)","Name":null,"Description":null,"IsFullExpression":true,"ValidationStatus":0},{"Tree":{"FieldIndex":0,"Details":{"Container":null,"Selector":"PercentComplete","SubSelector":null,"Qualifiers":[],"IsObjectSelector":false,"Kind":39},"Kind":17},"FieldRefs":["PercentComplete"],"Source":"$(PercentComplete)","Name":null,"Description":null,"IsFullExpression":true,"ValidationStatus":0}],"MilestoneTableRef":"ChangeMilestone#","MilestoneRelationship":"ChangeMilestone#.Milestones","MilestoneEditFormName":null,"MilestoneStartDateFieldRef":"StartDate","MilestoneEndDateFieldRef":"EndDate","MilestonePercentCompleteFieldRef":"PercentComplete","MilestonePredecessorTag":null,"MilestoneSuccessorTag":null,"MilestoneSubject":"$(0)","MilestoneLabel":null,"MilestonePopupBody":null,"IsMilestoneDependent":false,"MilestoneExpressions":[{"Tree":{"FieldIndex":0,"Details":{"Container":null,"Selector":"Subject","SubSelector":null,"Qualifiers":[],"IsObjectSelector":false,"Kind":39},"Kind":17},"FieldRefs":["Subject"],"Source":"$(Subject)","Name":null,"Description":null,"IsFullExpression":true,"ValidationStatus":0}],"TaskRightLabel":"$(1)%","MilestoneImage":null,"MilestoneSequenceOrderFieldRef":null,"Id":"Change Plan","Revision":0,"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (ganttchartname) DO NOTHING;
