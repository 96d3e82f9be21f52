-- Dashboards, dashboard parts, saved reports and self-service dashboards of the tenant database, loaded by
-- tools/db/db.sh after 03/04: the tables that 001_SaaSWebUI/src/Dashboard, Report and MetadataServices/Dashboard*
-- read and write by name, with the columns the code names. Where 03-metadata.sql already makes a table, only the
-- columns it lacks are added. Strings are citext, bit is boolean, datetime is timestamp.

-- dashboards (Dashboard/DashboardController*.cs, MetadataServices/Dashboard*.cs)
CREATE TABLE IF NOT EXISTS frs_def_dashboards (id citext PRIMARY KEY);
ALTER TABLE frs_def_dashboards
    ADD COLUMN IF NOT EXISTS name citext,
    ADD COLUMN IF NOT EXISTS description citext,
    ADD COLUMN IF NOT EXISTS ownerid citext,
    ADD COLUMN IF NOT EXISTS groupname citext,
    ADD COLUMN IF NOT EXISTS rolescope citext,
    ADD COLUMN IF NOT EXISTS roledefault citext,
    ADD COLUMN IF NOT EXISTS layout integer,
    ADD COLUMN IF NOT EXISTS layoutconfig citext,
    ADD COLUMN IF NOT EXISTS render integer,
    ADD COLUMN IF NOT EXISTS contexts citext,
    ADD COLUMN IF NOT EXISTS definition citext,
    ADD COLUMN IF NOT EXISTS createdby citext,
    ADD COLUMN IF NOT EXISTS createddatetime timestamp,
    ADD COLUMN IF NOT EXISTS lastmodby citext,
    ADD COLUMN IF NOT EXISTS lastmoddatetime timestamp;

-- dashboard parts: charts, pivot grids, object grids and special parts (Dashboard/DashboardPartController*.cs)
CREATE TABLE IF NOT EXISTS frs_def_dashboardpart (recid citext PRIMARY KEY);
ALTER TABLE frs_def_dashboardpart
    ADD COLUMN IF NOT EXISTS name citext,
    ADD COLUMN IF NOT EXISTS description citext,
    ADD COLUMN IF NOT EXISTS type citext,
    ADD COLUMN IF NOT EXISTS objectid citext,
    ADD COLUMN IF NOT EXISTS config citext,
    ADD COLUMN IF NOT EXISTS data citext,
    ADD COLUMN IF NOT EXISTS searchid citext,
    ADD COLUMN IF NOT EXISTS openinparentobject boolean,
    ADD COLUMN IF NOT EXISTS createdby citext,
    ADD COLUMN IF NOT EXISTS createddatetime timestamp,
    ADD COLUMN IF NOT EXISTS lastmodby citext,
    ADD COLUMN IF NOT EXISTS lastmoddatetime timestamp;
DO $$ BEGIN IF to_regclass('bradalin_def_dashboardpart') IS NULL THEN CREATE VIEW bradalin_def_dashboardpart AS SELECT * FROM frs_def_dashboardpart; END IF; END $$;

-- the object grid of a grid part (Dashboard/DashboardPartController.Parts.cs, MetadataServices/GridpartMetadata.cs)
CREATE TABLE IF NOT EXISTS frs_def_dbpartobjgrid (recid citext PRIMARY KEY);
ALTER TABLE frs_def_dbpartobjgrid
    ADD COLUMN IF NOT EXISTS dbpartid citext,
    ADD COLUMN IF NOT EXISTS griddef citext,
    ADD COLUMN IF NOT EXISTS sortorder integer;
DO $$ BEGIN IF to_regclass('bradalin_def_dbpartobjgrid') IS NULL THEN CREATE VIEW bradalin_def_dbpartobjgrid AS SELECT * FROM frs_def_dbpartobjgrid; END IF; END $$;

-- the parts of a dashboard (MetadataServices/Dashboard.Store.cs)
CREATE TABLE IF NOT EXISTS frs_def_dbdashboardpart (recid citext PRIMARY KEY);
ALTER TABLE frs_def_dbdashboardpart
    ADD COLUMN IF NOT EXISTS dashboardid citext,
    ADD COLUMN IF NOT EXISTS dashboardpartid citext;

-- saved reports: a published report with its parameter values, audience and schedule (Report/ReportHelper.Reports.cs)
CREATE TABLE IF NOT EXISTS frs_def_reports (id citext PRIMARY KEY);
ALTER TABLE frs_def_reports
    ADD COLUMN IF NOT EXISTS name citext,
    ADD COLUMN IF NOT EXISTS displayname citext,
    ADD COLUMN IF NOT EXISTS description citext,
    ADD COLUMN IF NOT EXISTS groupname citext,
    ADD COLUMN IF NOT EXISTS parametervalues citext,
    ADD COLUMN IF NOT EXISTS publishedto citext,
    ADD COLUMN IF NOT EXISTS subscriptionid citext,
    ADD COLUMN IF NOT EXISTS schedule citext,
    ADD COLUMN IF NOT EXISTS timezone citext,
    ADD COLUMN IF NOT EXISTS dst boolean;

-- self-service dashboards by version and audience (Dashboard/src/SelfServiceDashboardController.Data.cs)
CREATE TABLE IF NOT EXISTS frs_def_selfservicedashboard (recid citext PRIMARY KEY);
ALTER TABLE frs_def_selfservicedashboard
    ADD COLUMN IF NOT EXISTS name citext,
    ADD COLUMN IF NOT EXISTS usertype citext,
    ADD COLUMN IF NOT EXISTS version citext,
    ADD COLUMN IF NOT EXISTS configuration citext;
