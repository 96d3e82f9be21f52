-- Operations: the SQL Server catalog (sys.*) that the schema reads of the data layer name (DdlInternal: table type,
-- columns, indexes, triggers, defaults; MaintenceService SyncDBWithMetadata through DBMaintain.SyncDbSctructure) and
-- the database identity that MetaDataProviderIdentityService checks, as views over pg_catalog of the current schema.

CREATE FUNCTION schema_id() RETURNS integer LANGUAGE sql STABLE
  AS 'SELECT oid::integer FROM pg_namespace WHERE nspname = current_schema()';
CREATE FUNCTION schema_id(name text) RETURNS integer LANGUAGE sql STABLE
  AS $$SELECT oid::integer FROM pg_namespace WHERE nspname = CASE WHEN lower(name) = 'dbo' THEN current_schema() ELSE lower(name) END$$;
CREATE FUNCTION schema_name(id integer) RETURNS text LANGUAGE sql STABLE
  AS $$SELECT CASE WHEN nspname = current_schema() THEN 'dbo' ELSE nspname::text END FROM pg_namespace WHERE oid = id$$;

CREATE VIEW sys.all_objects AS
  SELECT c.oid::integer AS object_id, c.relname::citext AS name,
         (CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END)::citext AS type, 0 AS parent_object_id, c.relnamespace::integer AS schema_id
    FROM pg_class c WHERE c.relkind IN ('r', 'p', 'v') AND c.relnamespace = schema_id()
  UNION ALL
  SELECT t.oid::integer, t.tgname::citext, 'TR'::citext, t.tgrelid::integer, c.relnamespace::integer
    FROM pg_trigger t JOIN pg_class c ON c.oid = t.tgrelid WHERE NOT t.tgisinternal AND c.relnamespace = schema_id()
  UNION ALL
  SELECT k.oid::integer, k.conname::citext, (CASE k.contype WHEN 'p' THEN 'PK' WHEN 'u' THEN 'UQ' ELSE 'F' END)::citext,
         k.conrelid::integer, k.connamespace::integer
    FROM pg_constraint k WHERE k.contype IN ('p', 'u', 'f') AND k.connamespace = schema_id();
CREATE VIEW sys.objects AS SELECT * FROM sys.all_objects;
CREATE VIEW sys.tables AS SELECT object_id, name, schema_id FROM sys.all_objects WHERE type = 'U';

CREATE VIEW sys.all_columns AS
  SELECT a.attrelid::integer AS object_id, a.attnum::integer AS column_id, a.attname::citext AS name, NOT a.attnotnull AS is_nullable
    FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid
   WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relnamespace = schema_id();
CREATE VIEW sys.columns AS SELECT * FROM sys.all_columns;

-- index_id is the index's oid (a join key, as in SQL Server); type 1 clustered, 2 nonclustered
CREATE VIEW sys.indexes AS
  SELECT i.indrelid::integer AS object_id, i.indexrelid::integer AS index_id, c.relname::citext AS name,
         (CASE WHEN i.indisclustered THEN 1 ELSE 2 END) AS type, i.indisunique AS is_unique, false AS is_disabled,
         pg_get_expr(i.indpred, i.indrelid)::citext AS filter_definition, i.indisprimary AS is_primary_key,
         EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid AND k.contype = 'u') AS is_unique_constraint
    FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid WHERE c.relnamespace = schema_id();
CREATE VIEW sys.index_columns AS
  SELECT i.indrelid::integer AS object_id, i.indexrelid::integer AS index_id, k.attnum::integer AS column_id,
         (CASE WHEN k.ord <= i.indnkeyatts THEN k.ord ELSE 0 END)::integer AS key_ordinal,
         (k.ord > i.indnkeyatts) AS is_included_column,
         (k.ord <= i.indnkeyatts AND (i.indoption[k.ord - 1] & 1) = 1) AS is_descending_key
    FROM pg_index i CROSS JOIN LATERAL unnest(i.indkey::int2[]) WITH ORDINALITY AS k(attnum, ord)
    JOIN pg_class c ON c.oid = i.indexrelid WHERE c.relnamespace = schema_id();

CREATE VIEW sys.triggers AS SELECT object_id, name, parent_object_id AS parent_id FROM sys.all_objects WHERE type = 'TR';

CREATE VIEW sys.default_constraints AS
  SELECT d.oid::integer AS object_id, ('DF_' || c.relname || '_' || a.attname)::citext AS name, d.adrelid::integer AS parent_object_id,
         d.adnum::integer AS parent_column_id, ('(' || pg_get_expr(d.adbin, d.adrelid) || ')')::citext AS definition, c.relnamespace::integer AS schema_id
    FROM pg_attrdef d JOIN pg_class c ON c.oid = d.adrelid JOIN pg_attribute a ON a.attrelid = d.adrelid AND a.attnum = d.adnum
   WHERE c.relnamespace = schema_id();

-- no full-text catalog: PostgreSQL's full text is not used by the data layer (01-compat.sql: CONTAINS as substring)
CREATE VIEW sys.fulltext_indexes AS SELECT 0 AS object_id, 0 AS unique_index_id, 0 AS fulltext_catalog_id WHERE false;
CREATE VIEW sys.types AS
  SELECT t.typname::citext AS name, t.typnamespace::integer AS schema_id, (t.typtype = 'd') AS is_user_defined
    FROM pg_type t WHERE t.typtype IN ('b', 'd');

CREATE FUNCTION object_definition(id integer) RETURNS citext LANGUAGE sql STABLE AS $$
SELECT COALESCE((SELECT pg_get_triggerdef(oid) FROM pg_trigger WHERE oid = id::oid),
                (SELECT pg_get_viewdef(id::oid) FROM pg_class WHERE oid = id::oid AND relkind = 'v'))::citext
$$;

-- the database's identity (SQL Server's database_guid), made once when the database is loaded
CREATE VIEW sys.databases AS SELECT oid::integer AS database_id, datname::citext AS name FROM pg_database;
CREATE TABLE sys.database_recovery_status (database_id integer, database_guid uuid);
INSERT INTO sys.database_recovery_status SELECT oid::integer, gen_random_uuid() FROM pg_database WHERE datname = current_database();

-- OBJECTPROPERTY(id, 'CnstIsClustKey'): whether the key's index (OBJECT_ID of a constraint name finds its index) is clustered
CREATE FUNCTION objectproperty(id integer, property text) RETURNS integer LANGUAGE sql STABLE AS $$
SELECT CASE WHEN lower(property) IN ('cnstisclustkey', 'isclustered')
            THEN (SELECT max(CASE WHEN indisclustered THEN 1 ELSE 0 END) FROM pg_index WHERE indexrelid = id::oid) END
$$;

-- INFORMATION_SCHEMA.COLUMNS (01-compat.sql) with the SQL Server type names that the data layer maps columns back to
-- metadata types (DBDataTypeMetaData): strings nvarchar (-1 = max), boolean bit, timestamp datetime, bytea varbinary(max)
CREATE OR REPLACE VIEW tsql_information_schema.columns AS SELECT table_catalog::citext AS table_catalog, table_schema::citext AS table_schema,
    table_name::citext AS table_name, column_name::citext AS column_name, ordinal_position::int AS ordinal_position,
    column_default::citext AS column_default, is_nullable::citext AS is_nullable,
    (CASE WHEN udt_name IN ('citext', 'text', 'varchar', 'bpchar') THEN 'nvarchar' WHEN udt_name = 'bool' THEN 'bit'
          WHEN udt_name IN ('timestamp', 'timestamptz', 'date') THEN 'datetime' WHEN udt_name = 'int4' THEN 'int'
          WHEN udt_name = 'int8' THEN 'bigint' WHEN udt_name = 'int2' THEN 'smallint' WHEN udt_name = 'bytea' THEN 'varbinary'
          WHEN udt_name = 'uuid' THEN 'uniqueidentifier' WHEN udt_name IN ('float4', 'float8') THEN 'decimal'
          WHEN udt_name = 'numeric' AND numeric_precision = 19 AND numeric_scale = 4 THEN 'money'
          ELSE data_type END)::citext AS data_type,
    (CASE WHEN udt_name IN ('citext', 'text', 'bytea') OR (udt_name = 'varchar' AND character_maximum_length IS NULL) THEN -1
          ELSE character_maximum_length END)::int AS character_maximum_length, numeric_precision::int AS numeric_precision,
    numeric_scale::int AS numeric_scale, collation_name::citext AS collation_name
FROM information_schema.columns WHERE table_schema NOT IN ('pg_catalog', 'information_schema');
