-- Staging of the tenant database, loaded by tools/db/db.sh after the earlier files. Strings are citext.

-- the staging history: one row for each staging instance made from the tenant (StagingWebServices writes it when it makes
-- one; StagingAPI.PushStagingToProduction completes it; GetStagingInfo shows the latest)
CREATE TABLE IF NOT EXISTS frs_ops_staging_history (
    recid citext PRIMARY KEY,
    timebackuptaken timestamp NOT NULL,
    createstaginguserid citext,
    createstagingsessionid citext,
    timerestoretoproductioncompleted timestamp,
    pushtoproductionuserid citext
);

-- the staging instance that tools/db/db.sh makes, as a copy of this database named tenant_staging (StandIn.StagingDatabase)
INSERT INTO frs_ops_staging_history (recid, timebackuptaken, createstaginguserid, createstagingsessionid)
VALUES ('5A6E0C3F2B9D4E71A8C4D2F1E0B7A931', now() AT TIME ZONE 'utc', 'Admin', 'db.sh')
ON CONFLICT (recid) DO NOTHING;

-- staging matches a definition row of the tenant with its row in the staging copy by RecId where the table has no other
-- key to match on (TableSpecificFunctions.GetEntityColumn): these definition tables carry one
ALTER TABLE frs_def_rules ADD COLUMN IF NOT EXISTS recid citext NOT NULL DEFAULT upper(replace(gen_random_uuid()::text, '-', ''));
ALTER TABLE frs_def_forms ADD COLUMN IF NOT EXISTS recid citext NOT NULL DEFAULT upper(replace(gen_random_uuid()::text, '-', ''));
ALTER TABLE frs_def_grids ADD COLUMN IF NOT EXISTS recid citext NOT NULL DEFAULT upper(replace(gen_random_uuid()::text, '-', ''));
ALTER TABLE frs_def_businessobjectlayouts ADD COLUMN IF NOT EXISTS recid citext NOT NULL DEFAULT upper(replace(gen_random_uuid()::text, '-', ''));
ALTER TABLE frs_def_counters ADD COLUMN IF NOT EXISTS recid citext NOT NULL DEFAULT upper(replace(gen_random_uuid()::text, '-', ''));
ALTER TABLE frs_def_role_desktops ADD COLUMN IF NOT EXISTS recid citext NOT NULL DEFAULT upper(replace(gen_random_uuid()::text, '-', ''));

-- a quick action names the business object it belongs to as ObjectId, as searches do (TableSpecificFunctions.BusinessObjectReferences)
ALTER TABLE frs_def_quick_actions ADD COLUMN IF NOT EXISTS objectid citext;
UPDATE frs_def_quick_actions SET objectid = tableref WHERE objectid IS NULL;
