-- Materialised views (view parts) of the tenant database, loaded by tools/db/db.sh after the earlier files. Strings are citext.

-- view part definitions (MetaDataDefinition ViewPartMetaData, id Name; MaterializedViewDesignController saves and reads them)
CREATE TABLE IF NOT EXISTS frs_def_viewparts (
    name citext PRIMARY KEY,
    definition citext NOT NULL,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext,
    createdby citext
);
CREATE OR REPLACE VIEW bradalin_def_viewparts AS SELECT * FROM frs_def_viewparts;

-- a materialised view of incidents: the rows its view parts build and synchronise (DL/MaterializedViews/MaterializedViewsController)
CREATE TABLE IF NOT EXISTS incidentview (
    recid citext PRIMARY KEY,
    sourcerecid citext,
    tenanturl citext,
    viewpart citext,
    lastsyncdatetime timestamp,
    incidentnumber integer,
    subject citext,
    status citext
);
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
VALUES ('IncidentView#', 'IncidentView', 'IncidentView', 'Incident View', '{"TableRef":"IncidentView#","TableName":"IncidentView","DesignerName":"IncidentView","DisplayName":"Incident View","Description":"Materialised view of incidents, filled by its view parts","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SourceRecId":{"FieldName":"SourceRecId","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Source Rec ID","Unique":false,"DesignerName":"SourceRecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"TenantUrl":{"FieldName":"TenantUrl","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Tenant URL","Unique":false,"DesignerName":"TenantUrl","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ViewPart":{"FieldName":"ViewPart","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"View Part","Unique":false,"DesignerName":"ViewPart","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastSyncDateTime":{"FieldName":"LastSyncDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Last Synchronized","Unique":false,"DesignerName":"LastSyncDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"IncidentNumber":{"FieldName":"IncidentNumber","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Incident Number","Unique":false,"DesignerName":"IncidentNumber","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Subject":{"FieldName":"Subject","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Subject","Unique":false,"DesignerName":"Subject","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Status":{"FieldName":"Status","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Status","Unique":false,"DesignerName":"Status","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"MaterializedView","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"Subject","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[],"SearchPreviewFields":[],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":false,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"IncidentView#"}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT DO NOTHING;

-- metadata validation (MetadataServices/Validation.asmx RunValidation): the workflow checks read a fulfilment plan's type as
-- ServiceReqFulfillmentPlanType (WorkflowMetadataServices/Helper.Queries, the BPE trigger of BPE/WorkflowController), the
-- catalog writes it as FulfillmentPlanType; both names hold the one value
ALTER TABLE servicereqfulfillmentplan ADD COLUMN IF NOT EXISTS servicereqfulfillmentplantype citext
    GENERATED ALWAYS AS (fulfillmentplantype) STORED;
-- a workflow definition's category (DL/WorkFlowMetaData CATEGORYLINK), read by the workflow checks
ALTER TABLE frs_def_workflow_definition ADD COLUMN IF NOT EXISTS categorylink_recid citext;
-- the Attachment business object over the attachment table: the metadata services add it to every data read
-- (MetadataServices/DataAccess.GetMasterBusinessObjectDefinitions), so the validator's metadata cache needs it
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, issystem, definition, lastmodified, modifiedby)
VALUES ('Attachment#', 'Attachment', 'Attachment', 'Attachment', true, '{"TableRef":"Attachment#","TableName":"Attachment","DesignerName":"Attachment","DisplayName":"Attachment","Description":"A file attached to a record","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedDateTime":{"FieldName":"CreatedDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created On","Unique":false,"DesignerName":"CreatedDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedBy":{"FieldName":"CreatedBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Created By","Unique":false,"DesignerName":"CreatedBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModDateTime":{"FieldName":"LastModDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified On","Unique":false,"DesignerName":"LastModDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastModBy":{"FieldName":"LastModBy","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Modified By","Unique":false,"DesignerName":"LastModBy","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ATTACHNAME":{"FieldName":"ATTACHNAME","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Name","Unique":false,"DesignerName":"ATTACHNAME","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Description":{"FieldName":"Description","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Description","Unique":false,"DesignerName":"Description","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ContentType":{"FieldName":"ContentType","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Content Type","Unique":false,"DesignerName":"ContentType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ContentLength":{"FieldName":"ContentLength","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Content Length","Unique":false,"DesignerName":"ContentLength","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SaveType":{"FieldName":"SaveType","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Save Type","Unique":false,"DesignerName":"SaveType","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SaveDirectory":{"FieldName":"SaveDirectory","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Save Directory","Unique":false,"DesignerName":"SaveDirectory","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Url":{"FieldName":"Url","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"URL","Unique":false,"DesignerName":"Url","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"HostName":{"FieldName":"HostName","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Host Name","Unique":false,"DesignerName":"HostName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ParentLink_RecID":{"FieldName":"ParentLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Parent Link Rec ID","Unique":false,"DesignerName":"ParentLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ParentLink_Category":{"FieldName":"ParentLink_Category","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Parent Link Category","Unique":false,"DesignerName":"ParentLink_Category","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"ATTACHNAME","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[],"SearchPreviewFields":[],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":true,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"Attachment#"}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT DO NOTHING;

-- the metadata validator's runs (AdminUI/services/MetadataValidator.asmx BeginCheckAllBusinessObjects, MetadataValidation/Validator):
-- what a run checks (one row), each run and the messages it logged
CREATE TABLE IF NOT EXISTS frs_metadatavalidation_config (
    recid citext PRIMARY KEY,
    metadata boolean,
    sqlschema boolean,
    settings boolean,
    expressions boolean,
    isgroup boolean
);
INSERT INTO frs_metadatavalidation_config (recid, metadata, sqlschema, settings, expressions, isgroup)
VALUES ('6D1F0A3C5B7E4D2A9C8B1E0F2A3B4C5D', true, false, false, true, false) ON CONFLICT DO NOTHING;
CREATE TABLE IF NOT EXISTS frs_metadatavalidation_run (
    recid citext PRIMARY KEY,
    batchnumber integer,
    progress citext,
    configlink_recid citext,
    configlink_category citext,
    metadata boolean,
    sqlschema boolean,
    settings boolean,
    expressions boolean,
    isgroup boolean,
    databaseversion citext,
    status citext,
    fixstatus citext,
    fixrundatetime timestamp,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);
CREATE TABLE IF NOT EXISTS frs_metadatavalidation_run_logs (
    recid citext PRIMARY KEY,
    batchlink_recid citext,
    batchlink_category citext,
    tableref citext,
    tablename citext,
    tableidvalue citext,
    jsonidvalue citext,
    batchmodeid integer,
    batchmodeenum citext,
    metadatatypeid integer,
    metadatatypeenum citext,
    metadatasubtypeid integer,
    metadatasubtypeenum citext,
    messagetypeid integer,
    messagetypeenum citext,
    messageseverityid integer,
    messageseverity citext,
    message citext,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);

-- the validator's auto fixes and their categories (MetadataValidatorController GetMetadataAutoFixes, RunMetaDataAutoFix):
-- each fix is named by the validator message it mends and belongs to a category
CREATE TABLE IF NOT EXISTS frs_metadatavalidation_autofixcategory (
    recid citext PRIMARY KEY,
    name citext,
    displayname citext,
    description citext
);
CREATE OR REPLACE VIEW bradalin_metadatavalidation_autofixcategory AS SELECT * FROM frs_metadatavalidation_autofixcategory;
CREATE TABLE IF NOT EXISTS frs_metadatavalidation_autofix (
    recid citext PRIMARY KEY,
    name citext,
    displayname citext,
    description citext,
    lastrundate timestamp,
    autofixcategorylink_recid citext
);
INSERT INTO frs_metadatavalidation_autofixcategory (recid, name, displayname, description) VALUES
    ('7A1C0E5B3D9F4A2C8E6B1D0F3A5C7E91', 'Metadata', 'Metadata', 'Fixes of the metadata definitions'),
    ('7A1C0E5B3D9F4A2C8E6B1D0F3A5C7E92', 'SqlSchema', 'Database schema', 'Fixes of the tables and indexes')
ON CONFLICT DO NOTHING;
INSERT INTO frs_metadatavalidation_autofix (recid, name, displayname, description, autofixcategorylink_recid) VALUES
    ('8B2D1F6C4E0A4B3D9F7C2E1A4B6D8F01', 'RedundantForm', 'Delete unused forms', 'Deletes the forms that no layout or role uses', '7A1C0E5B3D9F4A2C8E6B1D0F3A5C7E91'),
    ('8B2D1F6C4E0A4B3D9F7C2E1A4B6D8F02', 'RedundantLayout', 'Delete unused grids', 'Deletes the grids that no layout uses', '7A1C0E5B3D9F4A2C8E6B1D0F3A5C7E91'),
    ('8B2D1F6C4E0A4B3D9F7C2E1A4B6D8F03', 'MissingUniqueFieldIndex', 'Create unique field indexes', 'Creates the index of a unique field', '7A1C0E5B3D9F4A2C8E6B1D0F3A5C7E92')
ON CONFLICT DO NOTHING;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, issystem, definition, lastmodified, modifiedby)
VALUES ('Frs_MetadataValidation_AutoFix#', 'Frs_MetadataValidation_AutoFix', 'Frs_MetadataValidation_AutoFix', 'Metadata Validation Auto Fix', true, '{"TableRef":"Frs_MetadataValidation_AutoFix#","TableName":"Frs_MetadataValidation_AutoFix","DesignerName":"Frs_MetadataValidation_AutoFix","DisplayName":"Metadata Validation Auto Fix","Description":"Metadata Validation Auto Fix","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Name":{"FieldName":"Name","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Name","Unique":false,"DesignerName":"Name","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DisplayName":{"FieldName":"DisplayName","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Display Name","Unique":false,"DesignerName":"DisplayName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Description":{"FieldName":"Description","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Description","Unique":false,"DesignerName":"Description","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"LastRunDate":{"FieldName":"LastRunDate","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Last Run Date","Unique":false,"DesignerName":"LastRunDate","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"AutoFixCategoryLink_RecID":{"FieldName":"AutoFixCategoryLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Category","Unique":false,"DesignerName":"AutoFixCategoryLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{"Frs_MetadataValidation_AutoFixCategory#.AutoFixToAutoFixCategory":{"Tag":"AutoFixToAutoFixCategory","DesignerName":"AutoFixToAutoFixCategory","DisplayName":"AutoFixToAutoFixCategory","ForeignKey":{"PKField":"(other)RecId","FKField":"AutoFixCategoryLink_RecID"},"Implementation":"ForeignKey","HereCardinality":"Many","ThereCardinality":"One","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"Direction":"Forward","Binding":"ByReference","FullTextSearchIndex":false,"IsASymmetric":false,"IsCommonlyUsed":false,"IsDeprecated":false}},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"Name","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[],"SearchPreviewFields":[],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":true,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"Frs_MetadataValidation_AutoFix#"}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT DO NOTHING;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, issystem, definition, lastmodified, modifiedby)
VALUES ('Frs_MetadataValidation_AutoFixCategory#', 'Frs_MetadataValidation_AutoFixCategory', 'Frs_MetadataValidation_AutoFixCategory', 'Metadata Validation Auto Fix Category', true, '{"TableRef":"Frs_MetadataValidation_AutoFixCategory#","TableName":"Frs_MetadataValidation_AutoFixCategory","DesignerName":"Frs_MetadataValidation_AutoFixCategory","DisplayName":"Metadata Validation Auto Fix Category","Description":"Metadata Validation Auto Fix Category","Fields":{"RecId":{"FieldName":"RecId","DataType":"Text","Length":32,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Rec ID","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Name":{"FieldName":"Name","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Name","Unique":false,"DesignerName":"Name","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DisplayName":{"FieldName":"DisplayName","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Display Name","Unique":false,"DesignerName":"DisplayName","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Description":{"FieldName":"Description","DataType":"Text","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":false,"IsLocalizable":false,"DisplayName":"Description","Unique":false,"DesignerName":"Description","CommonlySearched":false,"HideFromUI":false,"IsInternal":false,"IsBradalinOwned":false,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{"Frs_MetadataValidation_AutoFix#.AutoFixToAutoFixCategory":{"Tag":"AutoFixToAutoFixCategory","DesignerName":"AutoFixToAutoFixCategory","DisplayName":"AutoFixToAutoFixCategory","ForeignKey":{"PKField":"RecId","FKField":"(other)AutoFixCategoryLink_RecID"},"Implementation":"ForeignKey","HereCardinality":"One","ThereCardinality":"Many","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"Direction":"Backward","Binding":"ByReference","FullTextSearchIndex":false,"IsASymmetric":false,"IsCommonlyUsed":false,"IsDeprecated":false}},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"Name","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[],"SearchPreviewFields":[],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":true,"IsBradalinOwned":false,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"Frs_MetadataValidation_AutoFixCategory#"}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT DO NOTHING;
