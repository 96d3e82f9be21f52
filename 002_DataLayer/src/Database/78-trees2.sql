-- 78-trees2.sql: the self relationship OrganizationalUnit (ParentLink_RecID holds the parent unit's RecId) that the organizational
-- unit trees of TreeSample (self-relationship containers) follow; a unit under IT.
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships}',
    (definition::jsonb -> 'Relationships') || catalog2_rel('OrganizationalUnit#', 'OrganizationalUnit', 'RecId', 'ParentLink_RecID'))::text
WHERE tableref = 'OrganizationalUnit#' AND NOT (definition::jsonb -> 'Relationships') ? 'OrganizationalUnit#.OrganizationalUnit';
INSERT INTO organizationalunit (recid, createddatetime, createdby, lastmoddatetime, lastmodby, name, description, status, parentorgunit, parentlink_recid, manager, status_valid) VALUES ('5D1E0C7A9B3F4E2A8C6D4B2F0E8A6C41', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'IT Support', 'Service desk of IT', 'Active', 'IT', '207A63E52364A3046D973EE8251FBAC3', 'Admin', '25B05F8A44B0B18EF3650BBB5876F287');
