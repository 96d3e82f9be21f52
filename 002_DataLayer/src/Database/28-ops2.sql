-- SQL Server's sp_rename for the data layer's DDL (DdlInternal.RenameColumn calls it as a stored procedure with @objname
-- '[schema].[table].[column]', @newname and @objtype 'COLUMN'; RenameTable with 'table', 'new name'), loaded by
-- tools/db/db.sh after the earlier files. Names are lower case, as the tables and columns are created unquoted.
CREATE OR REPLACE FUNCTION sp_rename(objname text, newname text, objtype text DEFAULT NULL) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    parts text[] := string_to_array(lower(replace(replace(objname, '[', ''), ']', '')), '.');
    n integer := array_length(parts, 1);
BEGIN
    IF upper(coalesce(objtype, '')) = 'COLUMN' THEN
        IF n < 2 THEN
            RAISE EXCEPTION 'Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.';
        END IF;
        IF n >= 3 THEN
            EXECUTE format('ALTER TABLE %I.%I RENAME COLUMN %I TO %I', parts[n - 2], parts[n - 1], parts[n], lower(newname));
        ELSE
            EXECUTE format('ALTER TABLE %I RENAME COLUMN %I TO %I', parts[1], parts[2], lower(newname));
        END IF;
    ELSE
        EXECUTE format('ALTER TABLE %I RENAME TO %I', parts[n], lower(newname));
    END IF;
    PERFORM tsql_restore_views();
    RETURN 0;
END $$;

-- Views that read a table as SQL Server's (not schema-bound) views do: they don't stop a change of the table's columns
-- and read the columns by name again afterwards. A view over a table that ALTER TABLE changes is kept here and dropped,
-- and made again after the change, or, while a column that it reads is missing (the data layer retypes a column by
-- adding a temporary one, dropping the old and renaming the new), after a later ALTER TABLE or sp_rename.
CREATE TABLE IF NOT EXISTS tsql_pending_views (
    viewname text PRIMARY KEY,
    definition text NOT NULL
);

CREATE OR REPLACE FUNCTION tsql_restore_views() RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    r record;
BEGIN
    FOR r IN SELECT * FROM tsql_pending_views LOOP
        BEGIN
            EXECUTE format('CREATE VIEW %I AS %s', r.viewname, r.definition);
            DELETE FROM tsql_pending_views WHERE viewname = r.viewname;
        EXCEPTION WHEN undefined_column OR undefined_table THEN
            NULL;
        END;
    END LOOP;
END $$;

-- ALTER TABLE as the database stand-in runs it (stubs/SqlServerStandIn StandInCommand): the views over the table are
-- kept and made again after the change; the wrapper view bradalin_x of a table frs_x (SELECT * FROM frs_x) is made
-- again over all of the table's columns, so that an added one shows through it as through SQL Server's
CREATE OR REPLACE FUNCTION tsql_alter_table(ddl text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    t text := lower(trim(both '"' from (regexp_match(ddl, '^\s*alter\s+table\s+("[^"]+"|[\w.]+)', 'i'))[1]));
    wrapper text;
    had_wrapper boolean := false;
    r record;
BEGIN
    t := regexp_replace(t, '^(dbo|public)\.', '');
    wrapper := CASE WHEN t LIKE 'frs\_%' THEN 'bradalin_' || substr(t, 5) END;
    FOR r IN SELECT DISTINCT v.relname, v.oid FROM pg_depend d JOIN pg_rewrite w ON w.oid = d.objid
             JOIN pg_class v ON v.oid = w.ev_class
             WHERE d.refobjid = to_regclass(t) AND v.oid <> d.refobjid AND v.relkind = 'v' LOOP
        IF r.relname = wrapper THEN
            had_wrapper := true;
        ELSE
            INSERT INTO tsql_pending_views VALUES (r.relname, pg_get_viewdef(r.oid)) ON CONFLICT (viewname) DO NOTHING;
        END IF;
        EXECUTE format('DROP VIEW %I', r.relname);
    END LOOP;
    EXECUTE ddl;
    IF had_wrapper AND EXISTS (SELECT 1 FROM pg_tables WHERE tablename = t) THEN
        EXECUTE format('CREATE VIEW %I AS SELECT * FROM %I', wrapper, t);
    END IF;
    PERFORM tsql_restore_views();
END $$;

-- Generic bulk upload (GenericBulkUploadController, GbuLogger): the pipelines with their location, mapping and data
-- processor, and each run's history (rows uploaded, rows refused, details)
CREATE TABLE IF NOT EXISTS frs_ops_gbu_pipeline (
    recid citext PRIMARY KEY, name citext, locationtype citext, location citext, timezone citext, username citext,
    password citext, status citext, workflowid citext, scheduleid citext, enableschedule boolean, scheduletype citext,
    createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp
);
CREATE OR REPLACE VIEW bradalin_ops_gbu_pipeline AS SELECT * FROM frs_ops_gbu_pipeline;
CREATE TABLE IF NOT EXISTS frs_ops_gbu_mapping (
    recid citext PRIMARY KEY, pipelineid citext, name citext, targetobject citext, configuration citext, configfilename citext,
    createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp
);
CREATE OR REPLACE VIEW bradalin_ops_gbu_mapping AS SELECT * FROM frs_ops_gbu_mapping;
CREATE TABLE IF NOT EXISTS frs_ops_gbu_dataprocessor (
    recid citext PRIMARY KEY, pipelineid citext, name citext, type citext, configuration citext,
    createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp
);
CREATE OR REPLACE VIEW bradalin_ops_gbu_dataprocessor AS SELECT * FROM frs_ops_gbu_dataprocessor;
CREATE TABLE IF NOT EXISTS frs_ops_gbu_pipeline_history (
    recid citext PRIMARY KEY, pipelinename citext, success integer, errors integer, eventdate timestamp, details citext,
    createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp
);
CREATE OR REPLACE VIEW bradalin_ops_gbu_pipeline_history AS SELECT * FROM frs_ops_gbu_pipeline_history;

-- The log level of each of the tenant's services (Maintenance/LoggingDiagnostics.aspx reports the AppServer's); INFO as
-- the application's log4net configuration writes
CREATE TABLE IF NOT EXISTS loggingconfiguration (servicename citext PRIMARY KEY, loglevel citext);
INSERT INTO loggingconfiguration (servicename, loglevel) VALUES ('AppServer', 'INFO') ON CONFLICT DO NOTHING;
