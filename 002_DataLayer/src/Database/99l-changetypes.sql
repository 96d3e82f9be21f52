-- 99l-changetypes.sql: the setup wizard's change types (ApplicationSetup.asmx LoadChangeClassification, LoadActiveChangeTypes,
-- SaveChangeType, DeactivateChangeType) read and write Description and RiskAssessmentType of ChangeTypeOfChange# beside its
-- TypeOfChange and SortOrder (96-rcaction.sql), and saving one reads the object's rule record: without them the wizard answered
-- "Field 'Description' was not found in business object ChangeTypeOfChange." and "Rule definition for business object
-- ChangeTypeOfChange# was not found.".
ALTER TABLE changetypeofchange ADD COLUMN IF NOT EXISTS description citext, ADD COLUMN IF NOT EXISTS riskassessmenttype int;
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Fields}', (definition::text::jsonb -> 'Fields')
        || (catalog2_tabledef('x', 'x', 'x', '[["Description","Text",4000],["RiskAssessmentType","Integer",0]]', '{}')::jsonb -> 'Fields'))::text
WHERE tableref = 'ChangeTypeOfChange#';
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby) VALUES ('ChangeTypeOfChange#', '{"Id":"ChangeTypeOfChange#","TableRef":"ChangeTypeOfChange#","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (tableref) DO NOTHING;
