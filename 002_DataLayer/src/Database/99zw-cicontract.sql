-- 99zw-cicontract.sql: the contract member of the CI group, CI#Contract, whose record 48-ipcm2.sql seeds (CIType Contract) and
-- IPCMService's contract sync reads. No business object held that type, so the REST/OData list of CIs (api/odata/businessobject/cis),
-- which names each record's member by its CIType (ServiceAPICommon.BuildWebServiceResultRecord), answered no body for a page that
-- held the contract, and the contract by its key "Invalid key". It is CI#Computer's definition under its own name, with the
-- contract's fields of 48-ipcm2.sql, and CI#Computer's rule record (the system fields' rules) and rights.
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'CI#Contract', tablename, 'Contract', 'Contract', (d || jsonb_build_object('TableRef', 'CI#Contract', 'Id', 'CI#Contract',
        'DesignerName', 'Contract', 'DisplayName', 'Contract', 'Description', 'Contract business object', 'SubtypeName', 'Contract',
        'Fields', (d -> 'Fields') || (catalog2_tabledef('x', 'x', 'x', '[["DirectoryFullPath","Text",254],["ExpiryDate","DateTime",0],
            ["ExternalId","Text",254],["InternalId","Text",254],["DateSigned","DateTime",0],["Vendor","Text",254],["TerminationNoticeDays","Integer",0],
            ["GoverningLaw","Text",254]]', '{}')::jsonb -> 'Fields')))::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (SELECT tablename, definition::jsonb AS d FROM frs_def_tables WHERE tableref = 'CI#Computer') s
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT 'CI#Contract', replace(definition, 'CI#Computer', 'CI#Contract'), '2026-01-01 00:00:00', 'Admin'
FROM frs_def_rules WHERE tableref = 'CI#Computer'
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_permissions (tableref, definition, lastmodified, modifiedby)
SELECT 'CI#Contract', replace(definition, 'CI#Computer', 'CI#Contract'), '2026-01-01 00:00:00', 'Admin'
FROM frs_def_permissions WHERE tableref = 'CI#Computer'
ON CONFLICT (tableref) DO NOTHING;
