-- Admin UI metadata design.
-- The business object list reads a table's IsSystem column (TableMetaData.System): it follows the definition's System
-- flag for the rows that earlier files inserted without it.
UPDATE frs_def_tables SET issystem = COALESCE((definition::jsonb ->> 'System')::boolean, false);

-- Settings definitions (Authorization.GetUpgrade reads Definition by Type; Maintenance writes the MspUpgrade row)
CREATE TABLE IF NOT EXISTS frs_def_settings (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    definitiontype citext,
    definitionname citext,
    itemname citext,
    type citext,
    definition citext,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext
);
CREATE OR REPLACE VIEW bradalin_def_settings AS SELECT * FROM frs_def_settings;

-- Validation lists: who owns a list (AdminAPI.UpdateValidationList reads IsBradalinOwned from the row)
ALTER TABLE frs_def_validation_lists ADD COLUMN IF NOT EXISTS isbradalinowned boolean NOT NULL DEFAULT false;
CREATE OR REPLACE VIEW bradalin_def_validation_lists AS SELECT * FROM frs_def_validation_lists;

-- Global constants: a constant that the designer adds is enabled (GlobalConstantController.saveGlobalConstants)
ALTER TABLE frs_def_global_constants ADD COLUMN IF NOT EXISTS enabled boolean NOT NULL DEFAULT true;
CREATE OR REPLACE VIEW bradalin_def_global_constants AS SELECT * FROM frs_def_global_constants;

-- Metadata projects that changes are recorded under (the change log's ProjectLink; MetadataProjectController lists the
-- open ones, the package import adds closed ones)
CREATE TABLE IF NOT EXISTS frs_ops_project (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    name citext,
    description citext,
    isopen boolean NOT NULL DEFAULT true
);
CREATE OR REPLACE VIEW bradalin_ops_project AS SELECT * FROM frs_ops_project;
