-- 78-trees2.sql: the self relationship OrganizationalUnit (ParentLink_RecID holds the parent unit's RecId) that the organizational
-- unit trees of TreeSample (self-relationship containers) follow; Sales sits under IT (its ParentOrgUnit).
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships}',
    (definition::jsonb -> 'Relationships') || catalog2_rel('OrganizationalUnit#', 'OrganizationalUnit', 'RecId', 'ParentLink_RecID'))::text
WHERE tableref = 'OrganizationalUnit#' AND NOT (definition::jsonb -> 'Relationships') ? 'OrganizationalUnit#.OrganizationalUnit';
UPDATE organizationalunit SET parentlink_recid = '207A63E52364A3046D973EE8251FBAC3' WHERE recid = '47442BF104501475B3AE4932844FD0BB';
