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

-- the knowledge tree and categories (KBSearch.asmx GetKBObjectLinkTree, KnowledgeController.GetCategories) group articles
-- by the ids of their category and sub-category values: the seeded articles get theirs
UPDATE frs_knowledge SET category_valid = upper(md5('Category/' || category))
WHERE category_valid IS NULL AND category IS NOT NULL;
UPDATE frs_knowledge SET subcategory_valid = upper(md5('SubCategory/' || category || '/' || subcategory))
WHERE subcategory_valid IS NULL AND subcategory IS NOT NULL;
