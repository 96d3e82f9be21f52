-- Integration tables of the tenant database (Services/IntegrationController*.cs, ActionShared IntegrationHelper):
-- connections, integrations (jobs) with their mappings, the run queue with its history and log.
-- An uploaded import file is kept on its connection (UploadFile) while it waits for the run (UploadLocked).

CREATE TABLE frs_def_integration_connection (
    recid citext PRIMARY KEY,
    name citext,
    type citext,
    description citext,
    server citext,
    db citext,
    ssl boolean DEFAULT false,
    login citext,
    password citext,
    settings citext,
    version integer DEFAULT 0,
    xslt citext,
    commonlink_recid citext,
    commonlink_category citext,
    uploadfile bytea,
    uploadlocked boolean DEFAULT false,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);
CREATE VIEW bradalin_def_integration_connection AS SELECT * FROM frs_def_integration_connection;

CREATE TABLE frs_def_integration (
    recid citext PRIMARY KEY,
    name citext,
    batchsize citext,
    maxsize citext,
    settings citext,
    isexport boolean DEFAULT false,
    active boolean DEFAULT false,
    published boolean DEFAULT false,
    version integer DEFAULT 0,
    connectionlink_recid citext,
    connectionlink_category citext,
    targetconnectionlink_recid citext,
    targetconnectionlink_category citext,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);
CREATE VIEW bradalin_def_integration AS SELECT * FROM frs_def_integration;

CREATE TABLE frs_def_integration_mapping (
    recid citext PRIMARY KEY,
    name citext,
    mappingdefinition citext,
    integrationlink_recid citext,
    integrationlink_category citext,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);
CREATE VIEW bradalin_def_integration_mapping AS SELECT * FROM frs_def_integration_mapping;

CREATE TABLE frs_ops_integration_queue (
    recid citext PRIMARY KEY,
    integrationobjectrecid citext,
    status citext,
    comments citext,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);
CREATE VIEW bradalin_ops_integration_queue AS SELECT * FROM frs_ops_integration_queue;

CREATE TABLE frs_data_integration_history (
    recid citext PRIMARY KEY,
    queuelink_recid citext,
    queuestatus citext,
    connectionname citext,
    sourcename citext,
    recordsprocessed integer DEFAULT 0,
    recordsfailed integer DEFAULT 0,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);
CREATE VIEW bradalin_data_integration_history AS SELECT * FROM frs_data_integration_history;

CREATE TABLE frs_data_integration_log (
    recid citext PRIMARY KEY DEFAULT replace(upper(gen_random_uuid()::text), '-', ''),
    historylink_recid citext,
    severity citext,
    message citext,
    createddatetime timestamp
);
CREATE VIEW bradalin_data_integration_log AS SELECT * FROM frs_data_integration_log;

-- LDAP directory configurations (Services/LdapService.cs, LDAP/LDAPPasswordHelper, the workflow editor's LDAP list):
-- Data holds the configuration wizard's JSON (server, baseDn, userName, password, filters, mapping, ...)
CREATE TABLE frs_ops_ldap_configuration (
    recid citext PRIMARY KEY,
    name citext,
    configurationtype citext,
    data citext,
    isenabled boolean DEFAULT false,
    lastsyncdatetime timestamp,
    lastsyncstatus citext,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp
);
CREATE VIEW bradalin_ops_ldap_configuration AS SELECT * FROM frs_ops_ldap_configuration;
