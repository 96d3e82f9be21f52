-- Request offerings: the grid of ServicePublication.asmx GetRequestOfferings, and the grid that a link field to a
-- software manufacturer opens (FormService.GetLinkFieldSelectData names the grid by the linked table's ref).

INSERT INTO frs_def_grids (name, tableref, definition, lastmodified, modifiedby) VALUES ('WebUIServiceReqTemplate', 'ServiceReqTemplate#', '{"Id":"WebUIServiceReqTemplate","Name":"WebUIServiceReqTemplate","TableRef":"ServiceReqTemplate#","DisplayName":"Request Offerings","Columns":[{"Id":"Name","Name":"Name","FieldRef":"Name","Header":"Name","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},{"Id":"Status","Name":"Status","FieldRef":"Status","Header":"Status","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},{"Id":"Description","Name":"Description","FieldRef":"Description","Header":"Description","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0}],"DefaultSortField":"Name","DefaultSortDir":"ASC","FilterFields":[],"Joins":[],"DefaultPageSize":{"ChildPanel":10,"Dashboard":10,"Popup":10,"Workspace":50},"MaxRows":0,"Editable":false,"System":false,"IsOutOfTheBox":false,"IsCommonlyUsed":true,"IsBradalinOwned":false,"IsFrsOwned":false,"Revision":0,"LastModified":"0001-01-01T00:00:00Z","TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin');
INSERT INTO frs_def_grids (name, tableref, definition, lastmodified, modifiedby) VALUES ('Manufacturer#', 'Manufacturer#', '{"Id":"Manufacturer#","Name":"Manufacturer#","TableRef":"Manufacturer#","DisplayName":"Manufacturers","Columns":[{"Id":"Manufacturer","Name":"Manufacturer","FieldRef":"Manufacturer","Header":"Manufacturer","Width":150,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0}],"DefaultSortField":"Manufacturer","DefaultSortDir":"ASC","FilterFields":[],"Joins":[],"DefaultPageSize":{"ChildPanel":10,"Dashboard":10,"Popup":10,"Workspace":50},"MaxRows":0,"Editable":false,"System":false,"IsOutOfTheBox":false,"IsCommonlyUsed":true,"IsBradalinOwned":false,"IsFrsOwned":false,"Revision":0,"LastModified":"0001-01-01T00:00:00Z","TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin');

-- fields the offerings list adds to its grid: IsExternal, and the offering's access rows (Frs_ServiceCatalog_Access) under the
-- relationship ServiceReqTemplateEntityAccess#.EntityAccess, whose CanCopy/CanEdit/CanDelete the list fills per user
ALTER TABLE servicereqtemplate ADD COLUMN isexternal boolean NOT NULL DEFAULT false;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'ServiceReqTemplateEntityAccess#', tablename, 'ServiceReqTemplateEntityAccess', 'Request Offering Entity Access',
       (definition::text::jsonb || '{"Id":"ServiceReqTemplateEntityAccess#","TableRef":"ServiceReqTemplateEntityAccess#","DesignerName":"ServiceReqTemplateEntityAccess","DisplayName":"Request Offering Entity Access"}')::text,
       lastmodified, modifiedby
FROM frs_def_tables WHERE tableref = 'Frs_ServiceCatalog_Access#';
UPDATE frs_def_tables SET definition = jsonb_set(jsonb_set(definition::text::jsonb,
    '{Fields,IsExternal}', '{"FieldName":"IsExternal","DataType":"Boolean","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"IsExternal","Unique":false,"DesignerName":"IsExternal","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}'),
    '{Relationships,ServiceReqTemplateEntityAccess#.EntityAccess}', '{"Tag":"EntityAccess","DesignerName":"ServiceReqTemplateEntityAccess","DisplayName":"EntityAccess","ForeignKey":{"PKField":"RecId","FKField":"(other)ServiceReqTemplateLink_RecID"},"Implementation":"ForeignKey","HereCardinality":"One","ThereCardinality":"Many","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"Direction":"Forward","Binding":"ByReference","FullTextSearchIndex":false,"IsASymmetric":false,"IsCommonlyUsed":false,"IsDeprecated":false}')::text
WHERE tableref = 'ServiceReqTemplate#';

-- the self-service role views the offerings' access rows under their list name too, as it views Frs_ServiceCatalog_Access#
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::text::jsonb, '{Policy,BusinessObjectRights}',
    (definition::text::jsonb #> '{Policy,BusinessObjectRights}') || '{"ServiceReqTemplateEntityAccess#":{"Rights":1,"DefaultFieldRights":1}}'::jsonb)::text
WHERE roleid = 'SelfService';
