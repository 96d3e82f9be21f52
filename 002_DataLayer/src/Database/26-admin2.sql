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

-- Thumbnails of forms, grids and layout views (ThumbnailGenerator): the command line utility stores the picture of a
-- rendered page and its markup per request and metadata revision; ThumbnailManager reads them, ThumbManager deletes them.
CREATE TABLE IF NOT EXISTS frs_data_thumbs (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    requestinfo citext NOT NULL,
    revision citext NOT NULL,
    metatype citext,
    appid citext,
    thumb bytea,
    markup bytea,
    createddatetime timestamp NOT NULL DEFAULT now()
);
CREATE OR REPLACE VIEW bradalin_data_thumbs AS SELECT * FROM frs_data_thumbs;
CREATE TABLE IF NOT EXISTS frs_data_thumbs_dependencies (
    recid citext PRIMARY KEY DEFAULT upper(replace(gen_random_uuid()::text, '-', '')),
    thumblink_recid citext,
    revision citext NOT NULL,
    dependencyref citext
);
CREATE OR REPLACE VIEW bradalin_data_thumbs_dependencies AS SELECT * FROM frs_data_thumbs_dependencies;
