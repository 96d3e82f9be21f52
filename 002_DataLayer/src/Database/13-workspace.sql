-- Workspace, quick action, attachment and image tables of the tenant database, loaded by tools/db/db.sh after the
-- earlier files: the tables that 001_SaaSWebUI/src/QuickActions, Handlers and 002_DataLayer/src/AttachmentsController.cs
-- read and write by name, with the columns the code names. Strings are citext, bit is boolean, datetime is timestamp.

-- a link workspace of the Admin role (Layout/Workspaces.cs: a workspace whose configuration has Module and Url is
-- opened by its Link, e.g. through RunWorkspaceLink.go)
UPDATE frs_def_role_desktops
SET definition = jsonb_set(definition::jsonb, '{Workspaces}', (definition::jsonb -> 'Workspaces') || jsonb_build_array(jsonb_build_object(
        'tabTitle', 'IncidentLoader', 'workspaceType', 'LinkWorkspace',
        'jsonConfig', '{"Module":"Incident","Url":"~/WorkspaceLoader.aspx?Id=Incident%23&LayoutName=Incident.Layout&Profile=Runtime"}',
        'tabVisible', true, 'tabClosable', true)))::text
WHERE roleid = 'Admin' AND definition NOT LIKE '%IncidentLoader%';

-- My Shelf (MyShelf/MyShelfController*.cs): the shelf items of a user, each pointing at a record (ShelfObjectId, its
-- table in ShelfObjectCategory) or at a dashboard or report (CustomData), owned by the user's employee record
CREATE TABLE IF NOT EXISTS myshelfitem (
    recid citext PRIMARY KEY,
    createddatetime timestamp DEFAULT (now() AT TIME ZONE 'utc'),
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    shelfobjectcategory citext,
    shelfobjectid citext,
    shelfobjecttype integer,
    customdata citext,
    owner_recid citext,
    owner_category citext
);
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
VALUES ('MyShelfItem#', 'MyShelfItem', 'MyShelfItem', 'My Shelf Item', '{"TableRef":"MyShelfItem#","TableName":"MyShelfItem","DesignerName":"MyShelfItem","DisplayName":"My Shelf Item","Description":"A record, dashboard or report that a user keeps on the shelf","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedDateTime":{"FieldName":"CreatedDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created On","Unique":false,"DesignerName":"CreatedDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedBy":{"FieldName":"CreatedBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created By","Unique":false,"DesignerName":"CreatedBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModDateTime":{"FieldName":"LastModDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified On","Unique":false,"DesignerName":"LastModDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModBy":{"FieldName":"LastModBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified By","Unique":false,"DesignerName":"LastModBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ShelfObjectCategory":{"FieldName":"ShelfObjectCategory","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ShelfObjectCategory","Unique":false,"DesignerName":"ShelfObjectCategory","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ShelfObjectId":{"FieldName":"ShelfObjectId","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ShelfObjectId","Unique":false,"DesignerName":"ShelfObjectId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ShelfObjectType":{"FieldName":"ShelfObjectType","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"ShelfObjectType","Unique":false,"DesignerName":"ShelfObjectType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CustomData":{"FieldName":"CustomData","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"CustomData","Unique":false,"DesignerName":"CustomData","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Owner_RecID":{"FieldName":"Owner_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Owner_RecID","Unique":false,"DesignerName":"Owner_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Owner_Category":{"FieldName":"Owner_Category","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Owner_Category","Unique":false,"DesignerName":"Owner_Category","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"ShelfObjectCategory","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[{"FieldRef":"ShelfObjectCategory","DisplayName":"ShelfObjectCategory"}],"SearchPreviewFields":[{"FieldRef":"ShelfObjectCategory","DisplayName":"ShelfObjectCategory"}],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":false,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"MyShelfItem#"}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT DO NOTHING;
-- the records that can go on the shelf (an incident) and the owner (the employee) point at their shelf items
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships,MyShelfItem#.ShelfObject}', '{"Tag":"ShelfObject","Binding":"ByReference","Direction":"Forward","ForeignKey":{"FKField":"(other)ShelfObjectId","PKField":"RecId"},"DisplayName":"My Shelf Items","DesignerName":"My Shelf Items","HereRequired":false,"IsASymmetric":false,"IsDeprecated":false,"ThereRequired":false,"Implementation":"ForeignKey","IsCommonlyUsed":false,"HereCardinality":"One","ThereCardinality":"ManyToOne","HerePreventDelete":false,"FullTextSearchIndex":false}'::jsonb)::text
WHERE tableref = 'Incident#';
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships,MyShelfItem#.ShelfOwner}', '{"Tag":"ShelfOwner","Binding":"ByReference","Direction":"Forward","ForeignKey":{"FKField":"(other)Owner_RecID","PKField":"RecId"},"DisplayName":"My Shelf Items","DesignerName":"My Shelf Items","HereRequired":false,"IsASymmetric":false,"IsDeprecated":false,"ThereRequired":false,"Implementation":"ForeignKey","IsCommonlyUsed":false,"HereCardinality":"One","ThereCardinality":"ManyToOne","HerePreventDelete":false,"FullTextSearchIndex":false}'::jsonb)::text
WHERE tableref = 'Profile#Employee';

-- how a shelf item of an object is titled (ShelfObjectMetadata; none stored: the item has no title)
CREATE TABLE IF NOT EXISTS frs_def_shelf_objects (
    tableref citext PRIMARY KEY,
    definition citext NOT NULL,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext,
    revision citext,
    createdby citext
);
CREATE OR REPLACE VIEW bradalin_def_shelf_objects AS SELECT * FROM frs_def_shelf_objects;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
VALUES ('MyShelfItem#', '{"Id":"MyShelfItem#","TableRef":"MyShelfItem#","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT DO NOTHING;

-- attachments of records (002_DataLayer/src/AttachmentsController.cs, HEAT Attachments): the attachment record belongs
-- to its object through ParentLink; its content is in fusionattachments (02-system.sql) when the tenant keeps
-- attachments in the database, else in a file named by its RecId under SaveDirectory; a URL attachment has no content
CREATE TABLE IF NOT EXISTS attachment (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    attachname citext,
    description citext,
    contenttype citext,
    contentlength integer,
    savetype citext,
    savedirectory citext,
    url citext,
    hostname citext,
    parentlink_recid citext,
    parentlink_category citext
);
CREATE INDEX IF NOT EXISTS attachment_parentlink_recid ON attachment (parentlink_recid);

-- images uploaded for the tenant (HEAT ImageManager, Handlers/ImageUploadHandler, ImageDownloadHandler)
CREATE TABLE IF NOT EXISTS frs_def_images (
    recid citext PRIMARY KEY,
    name citext NOT NULL UNIQUE,
    imagedata bytea,
    lastmoddatetime timestamp
);
CREATE OR REPLACE VIEW bradalin_def_images AS SELECT * FROM frs_def_images;
