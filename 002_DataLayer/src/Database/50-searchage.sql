-- Enhanced search: the age in days of the records that AdminAPI.ElasticSearchUpdateIndex puts into the search index
-- (ElasticSearchController reads SearchIndexAge, and KnowledgeArticleSearchAge for knowledge articles)
INSERT INTO frs_def_global_constants (recid, name, type, description, value, issystem, createdby, createddatetime, lastmodby, lastmoddatetime) VALUES
('6F1C2B7A0E3D4C59A8B1D2E3F4A5B6C7', 'SearchIndexAge', 'Integer', 'Days of records kept in the search index', '3650', false, 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00'),
('7A2D3C8B1F4E5D60B9C2E3F4A5B6C7D8', 'KnowledgeArticleSearchAge', 'Integer', 'Days of knowledge articles kept in the search index', '3650', false, 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00')
ON CONFLICT (name) DO NOTHING;
