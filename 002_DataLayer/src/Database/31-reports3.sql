-- Configuration baselines of the tenant database, loaded by tools/db/db.sh after the earlier files: the baseline
-- definitions that ConfigurationManagement/BSLDefControllerBase saves and loads (Frs_def_Baselinedef: the business
-- object, its change-controlled fields and relationships as JSON) and the suggested fields BSLDefController reads
-- (Frs_def_BaselineSuggestion: TableRef, FieldsSuggestion as a JSON list of field names).
CREATE TABLE IF NOT EXISTS frs_def_baselinedef (
    recid citext PRIMARY KEY,
    tableref citext NOT NULL UNIQUE,
    tablename citext,
    displayname citext,
    fieldsdef citext,
    relationsdef citext,
    lastmodby citext,
    lastmoddatetime timestamp
);
CREATE OR REPLACE VIEW bradalin_def_baselinedef AS SELECT * FROM frs_def_baselinedef;

CREATE TABLE IF NOT EXISTS frs_def_baselinesuggestion (
    tableref citext PRIMARY KEY,
    fieldssuggestion citext
);
CREATE OR REPLACE VIEW bradalin_def_baselinesuggestion AS SELECT * FROM frs_def_baselinesuggestion;
