-- Operations: what the schema reads of MaintenceService SyncDBWithMetadata (DBMaintain.SyncDbSctructure, DdlInternal)
-- need beside the catalog views of 01-compat.sql (user types, SQL Server column types), and the database identity that
-- MetaDataProviderIdentityService checks.

CREATE FUNCTION schema_name(id integer) RETURNS text LANGUAGE sql STABLE
  AS $$SELECT CASE WHEN nspname = current_schema() THEN 'dbo' ELSE nspname::text END FROM pg_namespace WHERE oid = id$$;

CREATE VIEW sys.types AS
  SELECT t.typname::citext AS name, t.typnamespace::integer AS schema_id, (t.typtype = 'd') AS is_user_defined
    FROM pg_type t WHERE t.typtype IN ('b', 'd');

-- the database's identity (SQL Server's database_guid), made once when the database is loaded
CREATE VIEW sys.databases AS SELECT oid::integer AS database_id, datname::citext AS name FROM pg_database;
CREATE TABLE sys.database_recovery_status (database_id integer, database_guid uuid);
INSERT INTO sys.database_recovery_status SELECT oid::integer, gen_random_uuid() FROM pg_database WHERE datname = current_database();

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
