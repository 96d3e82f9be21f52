-- Business rules attached to single object instances (triggers); a delete or save collects the table refs of the rules
-- of its objects from here and from frs_def_businessrules (002_DataLayer ObjectTransactionContainerOps.GetAllRuleTableRefs).
CREATE TABLE IF NOT EXISTS frs_data_objectinstancetriggers (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    name citext,
    tableref citext,
    othertableref citext,
    objectid citext,
    actiontype citext,
    disable boolean NOT NULL DEFAULT false,
    definition citext,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext
);
CREATE OR REPLACE VIEW bradalin_data_objectinstancetriggers AS SELECT * FROM frs_data_objectinstancetriggers;
