-- 79-fulltext.sql: sys.fulltext_languages, the full-text languages that the server configuration lists and the default
-- full-text language is checked against (ServerConfigurationController): the text search configurations of this server,
-- under their Windows locale identifiers
CREATE VIEW sys.fulltext_languages AS
SELECT l.lcid, (CASE c.cfgname WHEN 'simple' THEN 'Neutral' ELSE initcap(c.cfgname) END)::citext AS name
FROM pg_ts_config c
JOIN (VALUES (1033, 'english'), (1031, 'german'), (1036, 'french'), (3082, 'spanish'), (1040, 'italian'), (1043, 'dutch'),
             (2070, 'portuguese'), (1049, 'russian'), (1053, 'swedish'), (1030, 'danish'), (1044, 'norwegian'), (1035, 'finnish'),
             (1038, 'hungarian'), (1055, 'turkish'), (0, 'simple')) AS l (lcid, cfgname) ON l.cfgname = c.cfgname;
-- sys.configurations: the server option "default full-text language" (1126), this server's default text search configuration
CREATE VIEW sys.configurations AS
SELECT 1126 AS configuration_id, 'default full-text language'::citext AS name, l.lcid AS value_in_use
FROM sys.fulltext_languages l JOIN pg_ts_config c ON c.oid = current_setting('default_text_search_config')::regconfig
WHERE l.name = (CASE c.cfgname WHEN 'simple' THEN 'Neutral' ELSE initcap(c.cfgname) END);
