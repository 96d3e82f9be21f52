-- 99x-reqparams.sql: the rule record of a request's parameters ServiceReqParam# (05-catalog.sql), which saving one reads:
-- without it Save.asmx refuses a new parameter record ("Rule definition for business object ServiceReqParam# was not found.").
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby) VALUES ('ServiceReqParam#', '{"Id":"ServiceReqParam#","TableRef":"ServiceReqParam#","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (tableref) DO NOTHING;
