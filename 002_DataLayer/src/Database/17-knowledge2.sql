-- Search and knowledge, second part: tables, metadata and rows that the REST full-text search, knowledge from a
-- record, bulk knowledge import and incident correlation read, loaded by tools/db/db.sh after 06-search.sql.
-- Strings are citext, bit is boolean, datetime is timestamp.

-- sys.fulltext_system_stopwords: the full-text query leaves out the server's noise words of the language
-- (ObjectQuery.RetrieveFullTextStopWordsFromServer); a few English (1033) ones
CREATE TABLE IF NOT EXISTS sys.fulltext_system_stopwords (stopword citext, language_id integer);
INSERT INTO sys.fulltext_system_stopwords (stopword, language_id)
SELECT w, 1033 FROM unnest(ARRAY['a', 'an', 'and', 'are', 'as', 'at', 'be', 'by', 'for', 'from', 'in', 'is', 'it', 'of',
                                 'on', 'or', 'that', 'the', 'this', 'to', 'was', 'with']) AS w;

-- The bot's knowledge base (ConfigController.GetBotKnowledgeBaseAndFAQ): an object matching over the knowledge documents,
-- and the article view form by which it reads a found article (named <TableRef with '.' for '#'>.ArticleView), here the
-- knowledge form's controls under that name
INSERT INTO frs_def_object_matching (name, definition, lastmodified, modifiedby)
VALUES ('Bot Knowledge Base',
        '{"Name":"Bot Knowledge Base","IsUniversalSearch":false,"MatchesPerSearchArea":10,"SearchSources":['
        || '{"SourceName":"FRS_Knowledge","DisplayName":"Knowledge","SourceConfig":{"TableRef":"FRS_Knowledge#Document","TitleField":"Title","PreviewField":"Details","Buttons":[]},"FilterConfig":[],"ChildObjectsSources":[]}]}',
        timestamp '2026-01-01', 'Admin')
ON CONFLICT (name) DO NOTHING;
INSERT INTO frs_def_forms (name, tableref, definition, lastmodified, modifiedby, revision, createdby)
SELECT 'FRS_Knowledge.Document.ArticleView', tableref,
       replace(replace(definition::text, '"FRS_Knowledge.Form"', '"FRS_Knowledge.Document.ArticleView"'), '"Knowledge Form"', '"Knowledge Article"'),
       lastmodified, modifiedby, revision, createdby
  FROM frs_def_forms WHERE name = 'FRS_Knowledge.Form'
ON CONFLICT DO NOTHING;

-- Incident correlation (002_DataLayer/src/CorrelationMapping, IncidentCorrelationMapping.asmx): the table of the
-- mapping of incident fields that the correlation store copies (one row, its JSON in IncidentCorrelationMapping), the
-- link of an incident to its master incident that related incidents show, and the global constant that, with the user
-- feature of that name (FormService UpdateUserFeatureSetting), copies saved incidents to the store (ObjectTransaction)
CREATE TABLE IF NOT EXISTS aiitsmcorrelationmapping (
    recid citext PRIMARY KEY,
    incidentcorrelationmapping citext,
    createddatetime timestamp,
    lastmoddatetime timestamp,
    createdby citext,
    lastmodby citext
);
ALTER TABLE incident ADD COLUMN IF NOT EXISTS masterincidentlink_recid citext;
INSERT INTO frs_def_global_constants (recid, name, type, description, value, issystem, createdby, createddatetime, lastmodby, lastmoddatetime)
VALUES ('4E1C0F7A2B9D4C3E8F5A6B7C8D9E0F12', 'EnableIncidentCorrelation', 'Boolean', 'Incident correlation copies saved incidents to the correlation store',
        'True', true, 'Admin', timestamp '2026-01-01', 'Admin', timestamp '2026-01-01')
ON CONFLICT DO NOTHING;
