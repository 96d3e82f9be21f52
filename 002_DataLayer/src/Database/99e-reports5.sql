-- 99e-reports5.sql: the tenants that feed this one (BRADALIN_SlaveTenants#, AdminUI/Controllers/MultiTenantApi*.cs): each row a
-- tenant's URL and the API key with which this tenant signs in there. A view part fed by another tenant, AppDesign.asmx
-- GetAllSlaveTenants and the row conditions of associated tenants answered "Table not found: BRADALIN_SlaveTenants#".
-- The staging instance localhost_staging (tools/db/db.sh copies this database) feeds this tenant with the key below, which
-- signs in as Admin in the Admin role; the copy holds the same key.
CREATE TABLE IF NOT EXISTS bradalin_slavetenants (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    tenanturl citext,
    apikey citext
);

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
VALUES ('BRADALIN_SlaveTenants#', 'Bradalin_SlaveTenants', 'SlaveTenants', 'Slave Tenants',
    (catalog2_tabledef('BRADALIN_SlaveTenants#', 'Bradalin_SlaveTenants', 'Slave Tenants',
        '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
          ["TenantUrl","Text",254],["APIKey","Text",32]]', '{}')::jsonb || '{"DisplayFieldRef":"TenantUrl"}'::jsonb)::text,
    '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
VALUES ('BRADALIN_SlaveTenants#', '{"Id":"BRADALIN_SlaveTenants#","TableRef":"BRADALIN_SlaveTenants#","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_data_api_key (recid, description, userrecid, rolerecid, groupname, activated)
VALUES ('99E00000000000000000000000000001', 'feeds the tenant localhost', '9E0E23752DDDD4A29C087F402AB51E48',
    'D149B850534BFFD441FCD63F40BD66F5', 'MultiTenant', true)
ON CONFLICT (recid) DO NOTHING;

INSERT INTO bradalin_slavetenants (recid, createdby, createddatetime, lastmodby, lastmoddatetime, tenanturl, apikey)
VALUES ('99E00000000000000000000000000002', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'localhost_staging',
    '99E00000000000000000000000000001')
ON CONFLICT (recid) DO NOTHING;
