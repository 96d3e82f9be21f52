-- Search and knowledge tables of the tenant database, loaded by tools/db/db.sh after 03-metadata.sql and 04-business.sql:
-- the object matching definitions (011_HEAT/src/ObjectMatching: Name and the JSON Definition of the ObjectMatching model),
-- with the universal search over incidents and knowledge, and the feedback that users give on knowledge articles
-- (011_HEAT/src/KnowledgeBase/Controllers/KnowledgeController.cs). Strings are citext, bit is boolean, datetime is timestamp.

CREATE TABLE IF NOT EXISTS frs_def_object_matching (
    name citext PRIMARY KEY,
    definition citext,
    lastmodified timestamp,
    modifiedby citext
);
CREATE OR REPLACE VIEW bradalin_def_object_matching AS SELECT * FROM frs_def_object_matching;

INSERT INTO frs_def_object_matching (name, definition, lastmodified, modifiedby)
VALUES ('Universal Search',
        '{"Name":"Universal Search","IsUniversalSearch":true,"MatchesPerSearchArea":10,"SearchSources":['
        || '{"SourceName":"Incident","DisplayName":"Incident","SourceConfig":{"TableRef":"Incident#","TitleField":"Subject","PreviewField":"Symptom","Buttons":[]},"FilterConfig":[],"ChildObjectsSources":[]},'
        || '{"SourceName":"FRS_Knowledge","DisplayName":"Knowledge","SourceConfig":{"TableRef":"FRS_Knowledge#","TitleField":"Title","PreviewField":"Details","Buttons":[]},"FilterConfig":[],"ChildObjectsSources":[]}]}',
        timestamp '2026-01-01', 'Admin')
ON CONFLICT (name) DO NOTHING;

-- one row per user and article (KnowledgeController.SaveFeedback)
CREATE TABLE IF NOT EXISTS frs_knowledgefeedback (
    recid citext PRIMARY KEY,
    articlelink_recid citext NOT NULL,
    userid citext NOT NULL,
    rating integer,
    isarticleuseful boolean NOT NULL DEFAULT false,
    comments citext,
    createddatetime timestamp,
    lastmoddatetime timestamp
);
CREATE INDEX IF NOT EXISTS frs_knowledgefeedback_article ON frs_knowledgefeedback (articlelink_recid, userid);

-- saving a saved search logs the metadata change with the database revision (DL/MetaDataChangeLogger.cs ReportChange)
ALTER TABLE frs_ops_metadata_history ADD COLUMN IF NOT EXISTS dbrevision citext;
CREATE OR REPLACE VIEW bradalin_ops_metadata_history AS SELECT * FROM frs_ops_metadata_history;

-- the schema queries that the search paths reach (DL/DdlInternal.cs ColumnExists) compare with SCHEMA_NAME()
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_proc WHERE proname = 'schema_name') THEN
        CREATE FUNCTION schema_name() RETURNS citext LANGUAGE sql STABLE AS 'SELECT current_schema()::citext';
    END IF;
END
$$;

-- the record count of a table (DL/CommandUtility.cs GetRecordCount: SUM(row_count) ... WHERE object_id=OBJECT_ID(@name)),
-- which saving a saved search reads for the metadata reverse index; row_count is integer so that SUM gives bigint
DO $$
BEGIN
    IF to_regclass('sys.dm_db_partition_stats') IS NULL THEN
        CREATE VIEW sys.dm_db_partition_stats AS
        SELECT c.oid::integer AS object_id, 1 AS index_id,
               (xpath('/row/n/text()', query_to_xml(format('SELECT count(*) AS n FROM %I.%I', ns.nspname, c.relname), false, true, '')))[1]::text::integer AS row_count
        FROM pg_class c JOIN pg_namespace ns ON ns.oid = c.relnamespace
        WHERE c.relkind IN ('r', 'v') AND ns.nspname NOT IN ('pg_catalog', 'information_schema');
    END IF;
END
$$;

-- the metadata permissions of a business object (PermissionMetaData, keyed by TableRef), which saving, changing and
-- deleting a saved search checks (MetaDataPermissionsController.ValidateMetaPermissions); no row means every operation
CREATE TABLE IF NOT EXISTS frs_def_permissions (
    tableref citext PRIMARY KEY,
    definition citext NOT NULL,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext
);
CREATE OR REPLACE VIEW bradalin_def_permissions AS SELECT * FROM frs_def_permissions;

-- the business object of the change log's transactions, which every metadata change made from the web services reads
-- (DL/ChangeLogger.cs GetNextChangeLogTxId: whether the table has nrn_PackageName)
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, issystem, definition, lastmodified, modifiedby)
VALUES ('Bradalin_ops_change_log_txid#', 'Bradalin_ops_change_log_txid', 'ChangeLogTransaction', 'Change Log Transaction', true, '{"TableRef":"Bradalin_ops_change_log_txid#","TableName":"Bradalin_ops_change_log_txid","DesignerName":"ChangeLogTransaction","DisplayName":"Change Log Transaction","Description":"Transactions of the change log","Fields":{"RecId":{"FieldName":"RecId","DataType":"Integer","Length":0,"Scale":0,"Nullable":false,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"RecId","Unique":false,"DesignerName":"RecId","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"CreatedDateTime":{"FieldName":"CreatedDateTime","DataType":"DateTime","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"CreatedDateTime","Unique":false,"DesignerName":"CreatedDateTime","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"UserId":{"FieldName":"UserId","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"UserId","Unique":false,"DesignerName":"UserId","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SessionId":{"FieldName":"SessionId","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"SessionId","Unique":false,"DesignerName":"SessionId","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"DbRevision":{"FieldName":"DbRevision","DataType":"Text","Length":50,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"DbRevision","Unique":false,"DesignerName":"DbRevision","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"Source":{"FieldName":"Source","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"Source","Unique":false,"DesignerName":"Source","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"SourceChangeId":{"FieldName":"SourceChangeId","DataType":"Integer","Length":0,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"SourceChangeId","Unique":false,"DesignerName":"SourceChangeId","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"TxId":{"FieldName":"TxId","DataType":"Text","Length":100,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"TxId","Unique":false,"DesignerName":"TxId","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ProjectLink_RecID":{"FieldName":"ProjectLink_RecID","DataType":"Text","Length":32,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"ProjectLink_RecID","Unique":false,"DesignerName":"ProjectLink_RecID","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"ProjectLink_Category":{"FieldName":"ProjectLink_Category","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"ProjectLink_Category","Unique":false,"DesignerName":"ProjectLink_Category","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false},"nrn_PackageName":{"FieldName":"nrn_PackageName","DataType":"Text","Length":254,"Scale":0,"Nullable":true,"Stored":true,"System":true,"IsLocalizable":false,"DisplayName":"nrn_PackageName","Unique":false,"DesignerName":"nrn_PackageName","CommonlySearched":false,"HideFromUI":false,"IsInternal":true,"IsBradalinOwned":true,"IsFrsOwned":false,"FieldType":0,"IsContractField":false,"ComputeHash":false,"IsCommonlyUsed":false}},"PrimaryKeyFieldRef":"RecId","ValidatedFields":{},"Relationships":{},"Rel2":{},"ObjectType":"Abstract","CompositeContracts":[],"CalculatedRules":{},"DisplayFieldRef":"TxId","Indexes":{},"AuditedFieldsAndRelationships":[],"IsExternalData":false,"Annotations":{},"FieldsEncryption":{},"SearchDefaultFields":[],"SearchPreviewFields":[],"AuditObjectChanges":false,"AuditObjectView":false,"PureValidationObject":false,"System":true,"IsBradalinOwned":true,"IsFrsOwned":false,"IsInChangeControl":false,"IsRecordLockingEnabled":false,"ClusteredPrimaryKey":false,"CommonlyUsed":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0,"Id":"Bradalin_ops_change_log_txid#"}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (tableref) DO NOTHING;

-- Saved search ids in the code's form: the search calls look a search up by its Guid written with dashes
-- (Search.DeleteSearch: Id.ToString("D"); SearchController: searchId.ToString()), so the seeded ids of 03-metadata.sql
-- (32 hex digits) become dashed, in the searches and wherever a metadata definition names them.
DO $$
DECLARE
  s record;
  t record;
  dashed text;
BEGIN
  FOR s IN SELECT id FROM frs_def_searches WHERE id ~ '^[0-9A-Fa-f]{32}$' LOOP
    dashed := regexp_replace(s.id, '^(.{8})(.{4})(.{4})(.{4})(.{12})$', '\1-\2-\3-\4-\5');
    FOR t IN SELECT table_name FROM information_schema.columns
              WHERE table_schema = current_schema() AND column_name = 'definition' AND table_name LIKE 'frs\_def\_%'
                AND table_name IN (SELECT table_name FROM information_schema.tables WHERE table_type = 'BASE TABLE') LOOP
      EXECUTE format('UPDATE %I SET definition = replace(definition::text, $1, $2) WHERE strpos(definition::text, $1) > 0', t.table_name)
        USING s.id::text, dashed;
    END LOOP;
    UPDATE frs_def_searches SET id = dashed WHERE id = s.id;
  END LOOP;
END
$$;
