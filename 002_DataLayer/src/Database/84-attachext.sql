-- The attachment file extensions an administrator allows: AdminAPI.asmx Add/RemoveAllowedAttachExtensions and
-- AttachExtensionsController.LoadAllowedAttachExtensions keep them in Bradalin_def_attach_extensions, an extension (without
-- the dot, lower case) being its own record id.
CREATE TABLE IF NOT EXISTS bradalin_def_attach_extensions (
    recid citext PRIMARY KEY,
    extension citext
);
