-- Stands in for SQL Server's built-ins in the tenant database (PostgreSQL 15), for the T-SQL that the data layer
-- writes and that stubs/SqlServerStandIn translates at execute time: case-insensitive strings (citext), string '+',
-- bit compared with 0/1, ISNULL, GETUTCDATE/GETDATE, DATEADD/DATEDIFF/DATEPART (the translator quotes the date part),
-- LEN, CHARINDEX, NEWID, full-text CONTAINS/FREETEXT as a substring match. Loaded first, as the superuser.

CREATE EXTENSION IF NOT EXISTS citext;

-- SQL Server's dbo schema: the translator drops the "dbo." prefix, objects live in public.
CREATE SCHEMA IF NOT EXISTS dbo;

-- bit: SQL Server stores 0/1 into bit columns and reads bit as 0/1; the data layer writes bools as the ints 0 and 1.
UPDATE pg_cast SET castcontext = 'a'
 WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
UPDATE pg_cast SET castcontext = 'a'
 WHERE castsource = 'boolean'::regtype AND casttarget = 'integer'::regtype;

CREATE FUNCTION tsql_bool_eq_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE FUNCTION tsql_bool_ne_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE FUNCTION tsql_int_eq_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) = $2';
CREATE FUNCTION tsql_int_ne_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) <> $2';
CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bool_eq_int, COMMUTATOR = =, NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bool_ne_int, COMMUTATOR = <>, NEGATOR = =);
CREATE OPERATOR = (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql_int_eq_bool, COMMUTATOR = =, NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql_int_ne_bool, COMMUTATOR = <>, NEGATOR = =);

-- tinyint: PostgreSQL has no one-byte integer; the translator maps T-SQL tinyint to this domain, and the stand-in's reader
-- gives its columns as System.Byte, as SQL Server does (RowDescription names the base type, smallint)
CREATE DOMAIN tinyint AS smallint CHECK (VALUE BETWEEN 0 AND 255);

-- string concatenation with '+' (NULL + 'x' is NULL, as with CONCAT_NULL_YIELDS_NULL)
CREATE FUNCTION tsql_concat(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1 || $2';
CREATE FUNCTION tsql_concat(citext, citext) RETURNS citext LANGUAGE sql IMMUTABLE AS 'SELECT ($1::text || $2::text)::citext';
CREATE FUNCTION tsql_concat(citext, text) RETURNS citext LANGUAGE sql IMMUTABLE AS 'SELECT ($1::text || $2)::citext';
CREATE FUNCTION tsql_concat(text, citext) RETURNS citext LANGUAGE sql IMMUTABLE AS 'SELECT ($1 || $2::text)::citext';
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat);
CREATE OPERATOR + (LEFTARG = citext, RIGHTARG = citext, FUNCTION = tsql_concat);
CREATE OPERATOR + (LEFTARG = citext, RIGHTARG = text, FUNCTION = tsql_concat);
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = citext, FUNCTION = tsql_concat);

-- ISNULL(a, b)
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION isnull(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2 <> 0)';
CREATE FUNCTION iif(boolean, anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE
  AS 'SELECT CASE WHEN $1 THEN $2 ELSE $3 END';

-- dates: datetime is timestamp (without time zone)
CREATE FUNCTION getutcdate() RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT statement_timestamp() AT TIME ZONE 'UTC'$$;
CREATE FUNCTION sysutcdatetime() RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT statement_timestamp() AT TIME ZONE 'UTC'$$;
CREATE FUNCTION getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT statement_timestamp()::timestamp';
CREATE FUNCTION sysdatetime() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT statement_timestamp()::timestamp';

-- the date part names and abbreviations of DATEADD/DATEDIFF/DATEPART
CREATE FUNCTION tsql_datepart_name(part text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
SELECT CASE lower(trim(part))
  WHEN 'year' THEN 'year' WHEN 'yy' THEN 'year' WHEN 'yyyy' THEN 'year'
  WHEN 'quarter' THEN 'quarter' WHEN 'qq' THEN 'quarter' WHEN 'q' THEN 'quarter'
  WHEN 'month' THEN 'month' WHEN 'mm' THEN 'month' WHEN 'm' THEN 'month'
  WHEN 'dayofyear' THEN 'dayofyear' WHEN 'dy' THEN 'dayofyear' WHEN 'y' THEN 'dayofyear'
  WHEN 'day' THEN 'day' WHEN 'dd' THEN 'day' WHEN 'd' THEN 'day'
  WHEN 'week' THEN 'week' WHEN 'wk' THEN 'week' WHEN 'ww' THEN 'week'
  WHEN 'weekday' THEN 'weekday' WHEN 'dw' THEN 'weekday' WHEN 'w' THEN 'weekday'
  WHEN 'hour' THEN 'hour' WHEN 'hh' THEN 'hour'
  WHEN 'minute' THEN 'minute' WHEN 'mi' THEN 'minute' WHEN 'n' THEN 'minute'
  WHEN 'second' THEN 'second' WHEN 'ss' THEN 'second' WHEN 's' THEN 'second'
  WHEN 'millisecond' THEN 'millisecond' WHEN 'ms' THEN 'millisecond'
  WHEN 'microsecond' THEN 'microsecond' WHEN 'mcs' THEN 'microsecond'
  WHEN 'nanosecond' THEN 'nanosecond' WHEN 'ns' THEN 'nanosecond'
  WHEN 'iso_week' THEN 'iso_week' WHEN 'isowk' THEN 'iso_week' WHEN 'isoww' THEN 'iso_week'
  ELSE lower(trim(part)) END
$$;

CREATE FUNCTION dateadd(part text, n double precision, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
SELECT CASE tsql_datepart_name(part)
  WHEN 'year' THEN d + make_interval(years => trunc(n)::int)
  WHEN 'quarter' THEN d + make_interval(months => 3 * trunc(n)::int)
  WHEN 'month' THEN d + make_interval(months => trunc(n)::int)
  WHEN 'dayofyear' THEN d + make_interval(days => trunc(n)::int)
  WHEN 'day' THEN d + make_interval(days => trunc(n)::int)
  WHEN 'weekday' THEN d + make_interval(days => trunc(n)::int)
  WHEN 'week' THEN d + make_interval(weeks => trunc(n)::int)
  WHEN 'hour' THEN d + trunc(n) * interval '1 hour'
  WHEN 'minute' THEN d + trunc(n) * interval '1 minute'
  WHEN 'second' THEN d + trunc(n) * interval '1 second'
  WHEN 'millisecond' THEN d + trunc(n) * interval '1 millisecond'
  WHEN 'microsecond' THEN d + trunc(n) * interval '1 microsecond'
  WHEN 'nanosecond' THEN d + trunc(n / 1000) * interval '1 microsecond'
  END
$$;

CREATE FUNCTION datepart(part text, d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
SELECT CASE tsql_datepart_name(part)
  WHEN 'year' THEN extract(year FROM d)::int
  WHEN 'quarter' THEN extract(quarter FROM d)::int
  WHEN 'month' THEN extract(month FROM d)::int
  WHEN 'dayofyear' THEN extract(doy FROM d)::int
  WHEN 'day' THEN extract(day FROM d)::int
  WHEN 'week' THEN ((extract(doy FROM d)::int - 1 + extract(dow FROM date_trunc('year', d))::int) / 7) + 1
  WHEN 'weekday' THEN extract(dow FROM d)::int + 1
  WHEN 'hour' THEN extract(hour FROM d)::int
  WHEN 'minute' THEN extract(minute FROM d)::int
  WHEN 'second' THEN floor(extract(second FROM d))::int
  WHEN 'millisecond' THEN (floor(extract(milliseconds FROM d))::int % 1000)
  WHEN 'microsecond' THEN (floor(extract(microseconds FROM d))::int % 1000000)
  WHEN 'nanosecond' THEN (floor(extract(microseconds FROM d))::int % 1000000) * 1000
  WHEN 'iso_week' THEN extract(week FROM d)::int
  END
$$;

CREATE FUNCTION datename(part text, d timestamp) RETURNS text LANGUAGE sql IMMUTABLE AS $$
SELECT CASE tsql_datepart_name(part)
  WHEN 'month' THEN trim(to_char(d, 'FMMonth'))
  WHEN 'weekday' THEN trim(to_char(d, 'FMDay'))
  ELSE datepart(part, d)::text END
$$;

-- DATEDIFF counts the boundaries of the part crossed between a and b
CREATE FUNCTION datediff(part text, a timestamp, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
SELECT (CASE tsql_datepart_name(part)
  WHEN 'year' THEN extract(year FROM b) - extract(year FROM a)
  WHEN 'quarter' THEN (extract(year FROM b) * 4 + extract(quarter FROM b)) - (extract(year FROM a) * 4 + extract(quarter FROM a))
  WHEN 'month' THEN (extract(year FROM b) * 12 + extract(month FROM b)) - (extract(year FROM a) * 12 + extract(month FROM a))
  WHEN 'dayofyear' THEN b::date - a::date
  WHEN 'day' THEN b::date - a::date
  WHEN 'weekday' THEN b::date - a::date
  WHEN 'week' THEN ((b::date - extract(dow FROM b)::int) - (a::date - extract(dow FROM a)::int)) / 7
  WHEN 'iso_week' THEN ((b::date - extract(dow FROM b)::int) - (a::date - extract(dow FROM a)::int)) / 7
  WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', b)) - extract(epoch FROM date_trunc('hour', a))) / 3600
  WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', b)) - extract(epoch FROM date_trunc('minute', a))) / 60
  WHEN 'second' THEN extract(epoch FROM date_trunc('second', b)) - extract(epoch FROM date_trunc('second', a))
  WHEN 'millisecond' THEN floor(extract(epoch FROM b) * 1000) - floor(extract(epoch FROM a) * 1000)
  WHEN 'microsecond' THEN floor(extract(epoch FROM b) * 1000000) - floor(extract(epoch FROM a) * 1000000)
  END)::integer
$$;

CREATE FUNCTION year(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(year FROM d)::int';
CREATE FUNCTION month(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(month FROM d)::int';
CREATE FUNCTION day(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(day FROM d)::int';

-- strings (case-insensitive like SQL Server's default collation)
CREATE FUNCTION len(s text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$SELECT length(rtrim(s, ' '))$$;
CREATE FUNCTION charindex(needle text, haystack text) RETURNS integer LANGUAGE sql IMMUTABLE
  AS 'SELECT strpos(lower(haystack), lower(needle))';
CREATE FUNCTION charindex(needle text, haystack text, start integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
SELECT CASE WHEN start IS NULL OR start <= 1 THEN strpos(lower(haystack), lower(needle))
  ELSE (SELECT CASE WHEN p = 0 THEN 0 ELSE p + start - 1 END FROM strpos(lower(substr(haystack, start)), lower(needle)) AS p)
  END
$$;
CREATE FUNCTION isnumeric(s text) RETURNS integer LANGUAGE sql IMMUTABLE
  AS $$SELECT CASE WHEN s ~ '^\s*[-+]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][-+]?[0-9]+)?\s*$' THEN 1 ELSE 0 END$$;
CREATE FUNCTION round(v double precision, digits integer) RETURNS double precision LANGUAGE sql IMMUTABLE
  AS 'SELECT round(v::numeric, digits)::double precision';

CREATE FUNCTION newid() RETURNS citext LANGUAGE sql VOLATILE AS 'SELECT upper(gen_random_uuid()::text)::citext';

-- OBJECT_ID('dbo.Table'): the table's oid, or NULL
CREATE FUNCTION object_id(name text) RETURNS integer LANGUAGE sql STABLE AS $$
SELECT to_regclass(lower(replace(replace(regexp_replace(name, '^(\[?dbo\]?\.)', '', 'i'), '[', ''), ']', '')))::oid::integer
$$;
CREATE FUNCTION object_id(name text, kind text) RETURNS integer LANGUAGE sql STABLE AS 'SELECT object_id(name)';
-- SCHEMA_NAME() and DB_NAME(): the schema that holds the tables, and the database
CREATE FUNCTION schema_name() RETURNS text LANGUAGE sql STABLE AS 'SELECT current_schema()::text';
CREATE FUNCTION db_name() RETURNS text LANGUAGE sql STABLE AS 'SELECT current_database()::text';

-- full text: CONTAINS/CONTAINSTABLE (every term) and FREETEXT/FREETEXTTABLE (any term) as a case-insensitive substring
-- match of the terms of the search condition ("word*", FORMSOF(INFLECTIONAL, "word"), plain words)
CREATE FUNCTION tsql_fulltext_match(doc text, query text, match_all boolean) RETURNS boolean LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE
  terms text[];
  t text;
  hit boolean;
BEGIN
  IF doc IS NULL OR query IS NULL THEN
    RETURN false;
  END IF;
  SELECT array_agg(m[1]) INTO terms FROM regexp_matches(query, '"([^"]+)"', 'g') AS m;
  IF terms IS NULL THEN
    SELECT array_agg(w) INTO terms FROM regexp_split_to_table(query, '[\s,()]+') AS w
     WHERE w <> '' AND upper(w) NOT IN ('AND', 'OR', 'NOT', 'NEAR', 'FORMSOF', 'INFLECTIONAL', 'THESAURUS', '&', '|', '~', '&!');
  END IF;
  IF terms IS NULL THEN
    RETURN false;
  END IF;
  FOREACH t IN ARRAY terms LOOP
    t := trim(trailing '*' FROM trim(t));
    hit := t = '' OR strpos(lower(doc), lower(t)) > 0;
    IF match_all AND NOT hit THEN
      RETURN false;
    END IF;
    IF NOT match_all AND hit THEN
      RETURN true;
    END IF;
  END LOOP;
  RETURN match_all;
END
$$;

-- sys.messages: the data layer looks up the text and severity of an error number there (Command.GetSqlServerError)
CREATE SCHEMA IF NOT EXISTS sys;
CREATE TABLE IF NOT EXISTS sys.messages (message_id integer, language_id smallint, severity smallint, text citext);
-- sys.objects: the schema reader asks whether a name is a table (U) or a view (V) of the current schema (SchemaQuery)
CREATE FUNCTION schema_id() RETURNS integer LANGUAGE sql STABLE AS 'SELECT current_schema()::regnamespace::oid::int';
CREATE VIEW sys.objects AS SELECT c.relname::citext AS name, c.oid::int AS object_id, c.relnamespace::int AS schema_id,
    (CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END)::citext AS type, 0 AS parent_object_id
FROM pg_class c WHERE c.relkind IN ('r', 'v', 'p');
CREATE VIEW sys.all_objects AS SELECT * FROM sys.objects;
CREATE VIEW sys.tables AS SELECT * FROM sys.objects WHERE type = 'U';
-- the tenant's tables have no T-SQL triggers
CREATE VIEW sys.triggers AS SELECT name, object_id, parent_object_id FROM sys.objects WHERE false;
CREATE FUNCTION object_definition(integer) RETURNS citext LANGUAGE sql STABLE AS 'SELECT NULL::citext';
-- OBJECTPROPERTY: CnstIsClustKey (a key is clustered when its index is: PostgreSQL's CLUSTER; the translator drops [NON]CLUSTERED)
CREATE FUNCTION objectproperty(id integer, property text) RETURNS integer LANGUAGE sql STABLE AS $$
SELECT CASE WHEN lower(property) = 'cnstisclustkey' THEN (SELECT x.indisclustered::int FROM pg_index x WHERE x.indexrelid = id) END
$$;
-- sys.columns, sys.indexes, sys.index_columns: the schema reader's columns and indexes of a table (SchemaQuery)
CREATE VIEW sys.columns AS SELECT a.attrelid::int AS object_id, a.attnum::int AS column_id, a.attname::citext AS name
FROM pg_attribute a WHERE a.attnum > 0 AND NOT a.attisdropped;
CREATE VIEW sys.indexes AS SELECT x.indrelid::int AS object_id, x.indexrelid::int AS index_id, i.relname::citext AS name,
    (CASE WHEN x.indisclustered THEN 1 ELSE 2 END) AS type,
    (CASE WHEN x.indisclustered THEN 'CLUSTERED' ELSE 'NONCLUSTERED' END)::citext AS type_desc, x.indisunique AS is_unique, false AS is_disabled,
    pg_get_expr(x.indpred, x.indrelid)::citext AS filter_definition, x.indisprimary AS is_primary_key
FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid;
CREATE VIEW sys.index_columns AS SELECT x.indrelid::int AS object_id, x.indexrelid::int AS index_id, k.attnum::int AS column_id,
    k.ord::int AS key_ordinal, false AS is_descending_key, (k.ord > x.indnkeyatts) AS is_included_column
FROM pg_index x CROSS JOIN LATERAL unnest(x.indkey::int2[]) WITH ORDINALITY AS k(attnum, ord);
CREATE VIEW sys.all_columns AS SELECT * FROM sys.columns;
CREATE VIEW sys.default_constraints AS SELECT ('DF_' || c.relname || '_' || a.attname)::citext AS name, d.adrelid::int AS parent_object_id,
    d.adnum::int AS parent_column_id, ('(' || pg_get_expr(d.adbin, d.adrelid) || ')')::citext AS definition
FROM pg_attrdef d JOIN pg_class c ON c.oid = d.adrelid JOIN pg_attribute a ON a.attrelid = d.adrelid AND a.attnum = d.adnum;
CREATE VIEW sys.types AS SELECT t.typname::citext AS name, t.typnamespace::int AS schema_id FROM pg_type t;
-- full-text indexes: none (CONTAINS/FREETEXT above search without them)
CREATE VIEW sys.fulltext_indexes AS SELECT 0 AS object_id, 0 AS unique_index_id WHERE false;
CREATE VIEW sys.fulltext_index_columns AS SELECT 0 AS object_id, 0 AS column_id, 0 AS type_column_id WHERE false;

-- INFORMATION_SCHEMA (the translator reads it from here): the catalog views with their names as citext, so that
-- SQL Server's case-insensitive TABLE_NAME = 'Frs_def_tables' finds the lower-case table
CREATE SCHEMA tsql_information_schema;
CREATE VIEW tsql_information_schema.tables AS SELECT table_catalog::citext AS table_catalog, table_schema::citext AS table_schema,
    table_name::citext AS table_name, (CASE table_type WHEN 'VIEW' THEN 'VIEW' ELSE 'BASE TABLE' END)::citext AS table_type
FROM information_schema.tables WHERE table_schema NOT IN ('pg_catalog', 'information_schema');
CREATE VIEW tsql_information_schema.columns AS SELECT table_catalog::citext AS table_catalog, table_schema::citext AS table_schema,
    table_name::citext AS table_name, column_name::citext AS column_name, ordinal_position::int AS ordinal_position,
    column_default::citext AS column_default, is_nullable::citext AS is_nullable,
    (CASE WHEN domain_name = 'tinyint' THEN 'tinyint' WHEN udt_name IN ('citext', 'text', 'varchar') THEN 'nvarchar' WHEN udt_name = 'bool' THEN 'bit'
          WHEN udt_name = 'int4' THEN 'int' WHEN udt_name = 'int2' THEN 'smallint' WHEN udt_name = 'int8' THEN 'bigint'
          WHEN udt_name IN ('timestamp', 'timestamptz', 'date') THEN 'datetime' WHEN udt_name = 'bytea' THEN 'varbinary'
          WHEN udt_name = 'uuid' THEN 'uniqueidentifier' WHEN udt_name IN ('float4', 'float8') THEN 'decimal' WHEN udt_name = 'bpchar' THEN 'nchar'
          ELSE data_type END)::citext AS data_type,
    (CASE WHEN udt_name IN ('citext', 'text', 'bytea') THEN -1 WHEN udt_name = 'varchar' THEN coalesce(character_maximum_length, -1)
          ELSE character_maximum_length END)::int AS character_maximum_length, numeric_precision::int AS numeric_precision,
    numeric_scale::int AS numeric_scale, collation_name::citext AS collation_name
FROM information_schema.columns WHERE table_schema NOT IN ('pg_catalog', 'information_schema');
-- read from the catalog itself: information_schema's views, joined here, cost a schema read a fifth of a second each
CREATE VIEW tsql_information_schema.constraints AS SELECT k.oid, k.conrelid, k.conkey, current_database()::citext AS constraint_catalog,
    n.nspname::citext AS constraint_schema, k.conname::citext AS constraint_name, rn.nspname::citext AS table_schema,
    r.relname::citext AS table_name,
    (CASE k.contype WHEN 'p' THEN 'PRIMARY KEY' WHEN 'u' THEN 'UNIQUE' WHEN 'f' THEN 'FOREIGN KEY' ELSE 'CHECK' END)::citext AS constraint_type
FROM pg_constraint k JOIN pg_namespace n ON n.oid = k.connamespace JOIN pg_class r ON r.oid = k.conrelid
JOIN pg_namespace rn ON rn.oid = r.relnamespace
WHERE k.contype IN ('p', 'u', 'f', 'c') AND rn.nspname NOT IN ('pg_catalog', 'information_schema');
-- a plain view over one table (bradalin_x over frs_x) keeps that table's primary key, as the table of that name has (the views
-- that read one table are found once a query, not again for each constraint that it joins)
CREATE VIEW tsql_information_schema.view_keys AS WITH v AS MATERIALIZED (SELECT rw.ev_class AS view_oid, min(d.refobjid) AS table_oid
    FROM pg_rewrite rw JOIN pg_depend d ON d.classid = 'pg_rewrite'::regclass AND d.objid = rw.oid
        AND d.refclassid = 'pg_class'::regclass AND d.refobjid <> rw.ev_class
    GROUP BY rw.ev_class HAVING count(DISTINCT d.refobjid) = 1)
SELECT tc.conrelid, tc.conkey, tc.constraint_catalog, tc.constraint_schema,
    (vc.relname || '_' || tc.constraint_name)::citext AS constraint_name, vn.nspname::citext AS table_schema,
    vc.relname::citext AS table_name, tc.constraint_type
FROM v JOIN tsql_information_schema.constraints tc ON tc.conrelid = v.table_oid AND tc.constraint_type = 'PRIMARY KEY'
JOIN pg_class vc ON vc.oid = v.view_oid AND vc.relkind = 'v' JOIN pg_namespace vn ON vn.oid = vc.relnamespace
WHERE vn.nspname NOT IN ('pg_catalog', 'information_schema');
CREATE VIEW tsql_information_schema.table_constraints AS SELECT constraint_catalog, constraint_schema, constraint_name, table_schema,
    table_name, constraint_type
FROM tsql_information_schema.constraints
UNION ALL SELECT constraint_catalog, constraint_schema, constraint_name, table_schema, table_name, constraint_type
FROM tsql_information_schema.view_keys;
CREATE VIEW tsql_information_schema.key_column_usage AS SELECT tc.constraint_schema, tc.constraint_name, tc.table_schema, tc.table_name,
    a.attname::citext AS column_name, k.ord::int AS ordinal_position
FROM (SELECT conrelid, conkey, constraint_schema, constraint_name, table_schema, table_name FROM tsql_information_schema.constraints
      WHERE constraint_type <> 'CHECK'
      UNION ALL SELECT conrelid, conkey, constraint_schema, constraint_name, table_schema, table_name
      FROM tsql_information_schema.view_keys) tc
CROSS JOIN LATERAL unnest(tc.conkey) WITH ORDINALITY k(attnum, ord) JOIN pg_attribute a ON a.attrelid = tc.conrelid AND a.attnum = k.attnum;
CREATE VIEW tsql_information_schema.referential_constraints AS SELECT constraint_schema::citext AS constraint_schema,
    constraint_name::citext AS constraint_name, unique_constraint_schema::citext AS unique_constraint_schema,
    unique_constraint_name::citext AS unique_constraint_name, update_rule::citext AS update_rule, delete_rule::citext AS delete_rule
FROM information_schema.referential_constraints;

-- the designer's DDL (BoMetadataController, DBMaintainOperations): IF EXISTS (SELECT * FROM sys.indexes WHERE
-- (is_unique_constraint=1 OR is_primary_key=1) ...) around its key changes, SCHEMA_ID(name), COL_NAME, the views and
-- constraints of the sys catalog
CREATE OR REPLACE VIEW sys.indexes AS SELECT x.indrelid::int AS object_id, x.indexrelid::int AS index_id, i.relname::citext AS name,
    (CASE WHEN x.indisclustered THEN 1 ELSE 2 END) AS type,
    (CASE WHEN x.indisclustered THEN 'CLUSTERED' ELSE 'NONCLUSTERED' END)::citext AS type_desc, x.indisunique AS is_unique, false AS is_disabled,
    pg_get_expr(x.indpred, x.indrelid)::citext AS filter_definition, x.indisprimary AS is_primary_key,
    EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = x.indexrelid AND k.contype = 'u') AS is_unique_constraint
FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid;
CREATE FUNCTION schema_id(name text) RETURNS integer LANGUAGE sql STABLE AS $$SELECT oid::integer FROM pg_namespace WHERE nspname = lower(name)$$;
CREATE FUNCTION col_name(table_id integer, column_id integer) RETURNS citext LANGUAGE sql STABLE AS $$
SELECT attname::citext FROM pg_attribute WHERE attrelid = table_id AND attnum = column_id
$$;
CREATE VIEW sys.views AS SELECT * FROM sys.objects WHERE type = 'V';
CREATE VIEW sys.key_constraints AS SELECT k.conname::citext AS name, k.oid::int AS object_id, k.conrelid::int AS parent_object_id,
    (CASE k.contype WHEN 'p' THEN 'PK' ELSE 'UQ' END)::citext AS type, k.conindid::int AS unique_index_id
FROM pg_constraint k WHERE k.contype IN ('p', 'u');
CREATE VIEW sys.foreign_keys AS SELECT k.conname::citext AS name, k.oid::int AS object_id, k.conrelid::int AS parent_object_id,
    k.confrelid::int AS referenced_object_id
FROM pg_constraint k WHERE k.contype = 'f';
CREATE VIEW sys.fulltext_catalogs AS SELECT 0 AS fulltext_catalog_id, ''::citext AS name WHERE false;
