-- Agreements: the business objects ServiceAgreement# and ServiceLevelPackage#, the service code the agreements list
-- sorts by, and the grid of Agreements.asmx GetAgreements: the agreement with its package joined as Pkg (the list joins the
-- package's service as Ser itself).
ALTER TABLE ci ADD COLUMN IF NOT EXISTS servicecode citext;
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Fields,ServiceCode}',
    (definition::text::jsonb #> '{Fields,Name}') || '{"FieldName":"ServiceCode","DisplayName":"Service Code","DesignerName":"ServiceCode","Length":50}')::text
WHERE tableref = 'CI#Service';

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, jsonb_set(catalog2_tabledef(t.ref, t.name, t.display, t.fields::jsonb, '{}')::jsonb, '{DisplayFieldRef}', '"Name"')::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('ServiceAgreement#', 'ServiceAgreement', 'Service Agreement',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["Description","Text",0],["Status","Text",50],["ServiceLink_RecID","Text",32],["ServiceLevelPackageLink_RecID","Text",32],
       ["OrgUnitLink_RecID","Text",32]]'),
    ('ServiceLevelPackage#', 'ServiceLevelPackage', 'Service Level Package',
     '[["RecId","Text",32],["Name","Text",254],["Description","Text",0],["Status","Text",50],["ServiceLink_RecID","Text",32]]')) AS t(ref, name, display, fields)
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_grids (name, tableref, definition, lastmodified, modifiedby) VALUES ('WebUI.Agreements', 'ServiceAgreement#', '{"Id":"WebUI.Agreements","Name":"WebUI.Agreements","TableRef":"ServiceAgreement#","DisplayName":"Agreements","Columns":[{"Id":"Name","Name":"Name","FieldRef":"Name","Header":"Name","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},{"Id":"Service","Name":"Service","FieldRef":"[join:Ser]Name","Header":"Service","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},{"Id":"Package","Name":"Package","FieldRef":"[join:Pkg]Name","Header":"Package","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},{"Id":"Status","Name":"Status","FieldRef":"Status","Header":"Status","Width":100,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0}],"FilterFields":[],"Joins":[{"RightTableKey":"Pkg","RightTableRef":"ServiceLevelPackage#","JoinKind":5,"Condition":{"Tree":{"Kind":3,"Op":1,"Left":{"Kind":17,"FieldIndex":0},"Right":{"Kind":17,"FieldIndex":1}},"FieldRefs":["ServiceLevelPackageLink_RecID","(other)RecId"]}}],"DefaultPageSize":{"ChildPanel":10,"Dashboard":10,"Popup":10,"Workspace":50},"MaxRows":0,"Editable":false,"System":false,"IsOutOfTheBox":false,"IsCommonlyUsed":true,"IsBradalinOwned":false,"IsFrsOwned":false,"Revision":0,"LastModified":"0001-01-01T00:00:00Z","TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin');

-- the seeded services' codes, and a package of the network service, so that an org unit has agreements for two services
UPDATE ci SET servicecode = CASE recid WHEN 'C1000000000000000000000000000001' THEN 'WPL' ELSE 'NET' END
WHERE recid IN ('C1000000000000000000000000000001', 'C1000000000000000000000000000002');
INSERT INTO servicelevelpackage (recid, name, description, servicelink_recid, status) VALUES
    ('5A000000000000000000000000000002', 'Network Standard', 'Standard delivery for network requests', 'C1000000000000000000000000000002', 'Active');
