-- the (empty) rule definition of the service catalog's access items, which ServicePublication.asmx Insert/UpdateAccessItems
-- save through an object transaction; its access table and business object come from 05-catalog.sql
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT ref, '{"Id":"' || ref || '","TableRef":"' || ref || '","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('Frs_ServiceCatalog_Access#')) AS r(ref)
ON CONFLICT (tableref) DO NOTHING;
