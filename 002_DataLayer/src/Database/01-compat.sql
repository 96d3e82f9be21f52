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

-- INFORMATION_SCHEMA (the translator reads it from here): the catalog views with their names as citext, so that
-- SQL Server's case-insensitive TABLE_NAME = 'Frs_def_tables' finds the lower-case table; COLUMNS names SQL Server's types
-- (citext is nvarchar(max), boolean bit, timestamp datetime ...), as the schema code maps them
CREATE SCHEMA tsql_information_schema;
CREATE VIEW tsql_information_schema.tables AS SELECT table_catalog::citext AS table_catalog, table_schema::citext AS table_schema,
    table_name::citext AS table_name, (CASE table_type WHEN 'VIEW' THEN 'VIEW' ELSE 'BASE TABLE' END)::citext AS table_type
FROM information_schema.tables WHERE table_schema NOT IN ('pg_catalog', 'information_schema');
CREATE VIEW tsql_information_schema.columns AS SELECT table_catalog::citext AS table_catalog, table_schema::citext AS table_schema,
    table_name::citext AS table_name, column_name::citext AS column_name, ordinal_position::int AS ordinal_position,
    column_default::citext AS column_default, is_nullable::citext AS is_nullable,
    (CASE udt_name WHEN 'citext' THEN 'nvarchar' WHEN 'text' THEN 'nvarchar' WHEN 'varchar' THEN 'nvarchar' WHEN 'bool' THEN 'bit'
      WHEN 'timestamp' THEN 'datetime' WHEN 'int2' THEN 'smallint' WHEN 'int4' THEN 'int' WHEN 'int8' THEN 'bigint'
      WHEN 'numeric' THEN 'decimal' WHEN 'float8' THEN 'float' WHEN 'bytea' THEN 'varbinary' WHEN 'uuid' THEN 'uniqueidentifier'
      ELSE data_type END)::citext AS data_type,
    (CASE WHEN udt_name IN ('citext', 'text') OR udt_name = 'bytea' THEN -1 ELSE character_maximum_length END)::int AS character_maximum_length,
    numeric_precision::int AS numeric_precision,
    numeric_scale::int AS numeric_scale, collation_name::citext AS collation_name
FROM information_schema.columns WHERE table_schema NOT IN ('pg_catalog', 'information_schema');
CREATE VIEW tsql_information_schema.table_constraints AS SELECT constraint_catalog::citext AS constraint_catalog,
    constraint_schema::citext AS constraint_schema, constraint_name::citext AS constraint_name, table_schema::citext AS table_schema,
    table_name::citext AS table_name, constraint_type::citext AS constraint_type
FROM information_schema.table_constraints WHERE table_schema NOT IN ('pg_catalog', 'information_schema');
CREATE VIEW tsql_information_schema.key_column_usage AS SELECT constraint_schema::citext AS constraint_schema,
    constraint_name::citext AS constraint_name, table_schema::citext AS table_schema, table_name::citext AS table_name,
    column_name::citext AS column_name, ordinal_position::int AS ordinal_position
FROM information_schema.key_column_usage WHERE table_schema NOT IN ('pg_catalog', 'information_schema');
CREATE VIEW tsql_information_schema.referential_constraints AS SELECT constraint_schema::citext AS constraint_schema,
    constraint_name::citext AS constraint_name, unique_constraint_schema::citext AS unique_constraint_schema,
    unique_constraint_name::citext AS unique_constraint_name, update_rule::citext AS update_rule, delete_rule::citext AS delete_rule
FROM information_schema.referential_constraints;

-- SCHEMA_ID() and the sys catalog views that the schema code (DdlInternal, SchemaUtility) reads before and after its
-- DDL: tables (type U) and views (V) with their constraints (PK, UQ, F, C, D), columns, indexes and triggers
CREATE FUNCTION schema_id() RETURNS integer LANGUAGE sql STABLE AS $$SELECT oid::integer FROM pg_namespace WHERE nspname = current_schema()$$;
CREATE FUNCTION schema_id(name text) RETURNS integer LANGUAGE sql STABLE AS $$SELECT oid::integer FROM pg_namespace WHERE nspname = lower(name)$$;
CREATE VIEW sys.all_objects AS
  SELECT c.oid::integer AS object_id, c.relname::citext AS name, c.relnamespace::integer AS schema_id, 0 AS parent_object_id,
         (CASE WHEN c.relkind IN ('r', 'p') THEN 'U' ELSE 'V' END)::citext AS type,
         (CASE WHEN c.relkind IN ('r', 'p') THEN 'USER_TABLE' ELSE 'VIEW' END)::citext AS type_desc
    FROM pg_class c WHERE c.relkind IN ('r', 'p', 'v', 'm')
  UNION ALL
  SELECT k.oid::integer, k.conname::citext, k.connamespace::integer, k.conrelid::integer,
         (CASE k.contype WHEN 'p' THEN 'PK' WHEN 'u' THEN 'UQ' WHEN 'f' THEN 'F' ELSE 'C' END)::citext,
         (CASE k.contype WHEN 'p' THEN 'PRIMARY_KEY_CONSTRAINT' WHEN 'u' THEN 'UNIQUE_CONSTRAINT' WHEN 'f' THEN 'FOREIGN_KEY_CONSTRAINT'
          ELSE 'CHECK_CONSTRAINT' END)::citext
    FROM pg_constraint k WHERE k.contype IN ('p', 'u', 'f', 'c');
CREATE VIEW sys.objects AS SELECT * FROM sys.all_objects WHERE schema_id <> (SELECT oid::integer FROM pg_namespace WHERE nspname = 'pg_catalog');
CREATE VIEW sys.tables AS SELECT * FROM sys.objects WHERE type = 'U';
CREATE VIEW sys.views AS SELECT * FROM sys.objects WHERE type = 'V';
CREATE VIEW sys.all_columns AS
  SELECT a.attrelid::integer AS object_id, a.attname::citext AS name, a.attnum::integer AS column_id, NOT a.attnotnull AS is_nullable,
         format_type(a.atttypid, a.atttypmod)::citext AS type_name, a.attidentity <> '' AS is_identity
    FROM pg_attribute a WHERE a.attnum > 0 AND NOT a.attisdropped;
CREATE VIEW sys.columns AS SELECT * FROM sys.all_columns;
CREATE VIEW sys.indexes AS
  SELECT i.indrelid::integer AS object_id, c.relname::citext AS name, i.indexrelid::integer AS index_id,
         (CASE WHEN i.indisclustered THEN 1 ELSE 2 END) AS type,
         (CASE WHEN i.indisclustered THEN 'CLUSTERED' ELSE 'NONCLUSTERED' END)::citext AS type_desc,
         i.indisunique AS is_unique, i.indisprimary AS is_primary_key,
         EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid AND k.contype = 'u') AS is_unique_constraint,
         false AS is_disabled, pg_get_expr(i.indpred, i.indrelid)::citext AS filter_definition
    FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid;
CREATE VIEW sys.index_columns AS
  SELECT i.indrelid::integer AS object_id, i.indexrelid::integer AS index_id, k.attnum::integer AS column_id,
         k.ord::integer AS key_ordinal, (i.indoption[k.ord - 1] & 1) = 1 AS is_descending_key, k.ord > i.indnkeyatts AS is_included_column
    FROM pg_index i CROSS JOIN LATERAL unnest(i.indkey::smallint[]) WITH ORDINALITY AS k(attnum, ord);
CREATE VIEW sys.key_constraints AS SELECT * FROM sys.objects WHERE type IN ('PK', 'UQ');
CREATE VIEW sys.foreign_keys AS SELECT * FROM sys.objects WHERE type = 'F';
CREATE VIEW sys.triggers AS
  SELECT t.oid::integer AS object_id, t.tgname::citext AS name, t.tgrelid::integer AS parent_id, NOT (t.tgenabled = 'D') AS is_enabled
    FROM pg_trigger t WHERE NOT t.tgisinternal;
CREATE VIEW sys.default_constraints AS
  SELECT d.oid::integer AS object_id, ('DF_' || c.relname || '_' || a.attname)::citext AS name, d.adrelid::integer AS parent_object_id,
         d.adnum::integer AS parent_column_id, ('(' || pg_get_expr(d.adbin, d.adrelid) || ')')::citext AS definition
    FROM pg_attrdef d JOIN pg_class c ON c.oid = d.adrelid JOIN pg_attribute a ON a.attrelid = d.adrelid AND a.attnum = d.adnum;
-- no full-text catalogs: the full-text predicates are substring matches (tsql_fulltext_match)
CREATE VIEW sys.fulltext_catalogs AS SELECT 0 AS fulltext_catalog_id, ''::citext AS name WHERE false;
CREATE VIEW sys.fulltext_indexes AS SELECT 0 AS object_id, 0 AS unique_index_id, 0 AS fulltext_catalog_id, true AS is_enabled WHERE false;
CREATE VIEW sys.fulltext_index_columns AS SELECT 0 AS object_id, 0 AS column_id WHERE false;
CREATE FUNCTION object_definition(id integer) RETURNS text LANGUAGE sql STABLE AS $$
SELECT COALESCE((SELECT pg_get_triggerdef(t.oid) FROM pg_trigger t WHERE t.oid = id),
                (SELECT pg_get_viewdef(c.oid) FROM pg_class c WHERE c.oid = id AND c.relkind IN ('v', 'm')))
$$;
-- OBJECTPROPERTY(id, 'CnstIsClustKey'), COL_NAME(table, column): PostgreSQL keys are not clustered
CREATE FUNCTION objectproperty(id integer, property text) RETURNS integer LANGUAGE sql STABLE AS $$
SELECT CASE WHEN id IS NULL THEN NULL WHEN lower(property) = 'cnstisclustkey' THEN 0
            WHEN lower(property) = 'isusertable' THEN (SELECT CASE WHEN relkind IN ('r', 'p') THEN 1 ELSE 0 END FROM pg_class WHERE oid = id)
            WHEN lower(property) = 'isview' THEN (SELECT CASE WHEN relkind IN ('v', 'm') THEN 1 ELSE 0 END FROM pg_class WHERE oid = id)
            ELSE NULL END
$$;
CREATE FUNCTION col_name(table_id integer, column_id integer) RETURNS citext LANGUAGE sql STABLE AS $$
SELECT attname::citext FROM pg_attribute WHERE attrelid = table_id AND attnum = column_id
$$;
