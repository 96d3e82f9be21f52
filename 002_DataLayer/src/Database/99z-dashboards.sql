-- 99z-dashboards.sql: the columns of a dashboard (08-reports.sql) as the metadata services' dashboard (MetadataServices/Dashboard)
-- reads and writes them and the dashboard service keeps them: its item definition Items, refresh on select, JSON and auto refresh.
ALTER TABLE frs_def_dashboards RENAME COLUMN definition TO items;
ALTER TABLE frs_def_dashboards
    ADD COLUMN IF NOT EXISTS refreshonselect boolean,
    ADD COLUMN IF NOT EXISTS jsondashboard boolean,
    ADD COLUMN IF NOT EXISTS autorefresh integer;
