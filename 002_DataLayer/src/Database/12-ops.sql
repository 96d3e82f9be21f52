-- Operations: the database's identity that MetaDataProviderIdentityService checks (SQL Server's database_guid of
-- sys.database_recovery_status for the database of sys.databases), made once when the database is loaded.
CREATE VIEW sys.databases AS SELECT oid::integer AS database_id, datname::citext AS name FROM pg_database;
CREATE TABLE sys.database_recovery_status (database_id integer, database_guid uuid);
INSERT INTO sys.database_recovery_status SELECT oid::integer, gen_random_uuid() FROM pg_database WHERE datname = current_database();
