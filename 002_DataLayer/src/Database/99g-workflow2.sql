-- 99g-workflow2.sql: the workflow versions as a system business object, Frs_def_workflow_definition# (the table
-- frs_def_workflow_definition of 07-workflow.sql), as its type Frs_def_workflow_type# is: saving a scheduled bulk-upload pipeline
-- finds its workflow's versions through ObjectQuery (Services/WorkflowController.GetworkflowIds) and answered
-- "Table not found: Frs_def_workflow_definition#.". The object has an empty rule record and all rights.
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, issystem, definition, lastmodified, modifiedby)
SELECT 'Frs_def_workflow_definition#', 'Frs_def_workflow_definition', 'Frs_def_workflow_definition', 'Workflow Definition', true,
    (catalog2_tabledef('Frs_def_workflow_definition#', 'Frs_def_workflow_definition', 'Workflow Definition',
    '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
      ["WorkflowTypeLink_RecID","Text",32],["WorkflowTypeLink_Category","Text",100],["Name","Text",254],["IsActive","Boolean",0],
      ["IsPublished","Boolean",0],["IsDeleted","Boolean",0],["DefVersion","Integer",0],["MajorDefVersion","Integer",0],["Details","Text",0],
      ["TriggerDetails","Text",0],["ExceptionHandling","Text",0],["TriggerScheduleLink_RecID","Text",32],["CategoryLink_RecID","Text",32]]', '{}')::jsonb
    || '{"ObjectType":"Simple","System":true,"IsFrsOwned":true,"DisplayFieldRef":"Name"}')::text, '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT 'Frs_def_workflow_definition#', jsonb_build_object('Id', 'Frs_def_workflow_definition#', 'TableRef', 'Frs_def_workflow_definition#',
    'Revision', 0, 'LastModified', '0001-01-01T00:00:00Z', 'AutoFill', '{}'::jsonb, 'BeforeSaveValues', '[]'::jsonb, 'DefaultValues', '[]'::jsonb,
    'ReadOnlyExpressions', '{}'::jsonb, 'RequiredExpressions', '{}'::jsonb, 'RegExValidationRules', '{}'::jsonb, 'ReadOnlyDisabled', '{}'::jsonb,
    'RequiredDisabled', '{}'::jsonb, 'ReadOnlyStrict', '{}'::jsonb, 'ValidationOnSave', '[]'::jsonb, 'TenantMetaRevision', 0)::text,
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY['Frs_def_workflow_definition#']);
