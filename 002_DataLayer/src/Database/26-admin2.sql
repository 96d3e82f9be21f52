-- Tree definitions of the tree designer (TreeAdminController, TreeSampleController): TreeMetaData, one row a tree,
-- without a revision column (002_DataLayer/src/Revisions/R1/MetaDataUtils.cs lists Bradalin_def_treeMeta so).
CREATE TABLE IF NOT EXISTS frs_def_treemeta (
    id citext PRIMARY KEY,
    name citext,
    definition citext NOT NULL,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext,
    createdby citext
);
CREATE OR REPLACE VIEW bradalin_def_treemeta AS SELECT * FROM frs_def_treemeta;

-- The first access policy of a role under enhanced object permissions (EnhanceAccessPolicy backup/roll back),
-- one row a role.
CREATE TABLE IF NOT EXISTS frs_def_role_policy_rollback (
    roleid citext PRIMARY KEY,
    definition citext NOT NULL,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext
);
