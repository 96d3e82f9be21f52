-- Search and knowledge, second part (issue 17): tables, metadata and rows that the REST full-text search, knowledge from a
-- record, bulk knowledge import and incident correlation read, loaded by tools/db/db.sh after 06-search.sql.
-- Strings are citext, bit is boolean, datetime is timestamp.

-- sys.fulltext_system_stopwords: the full-text query leaves out the server's noise words of the language
-- (ObjectQuery.RetrieveFullTextStopWordsFromServer); a few English (1033) ones
CREATE TABLE IF NOT EXISTS sys.fulltext_system_stopwords (stopword citext, language_id integer);
INSERT INTO sys.fulltext_system_stopwords (stopword, language_id)
SELECT w, 1033 FROM unnest(ARRAY['a', 'an', 'and', 'are', 'as', 'at', 'be', 'by', 'for', 'from', 'in', 'is', 'it', 'of',
                                 'on', 'or', 'that', 'the', 'this', 'to', 'was', 'with']) AS w;
