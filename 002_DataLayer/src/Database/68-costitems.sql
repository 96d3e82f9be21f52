-- 68-costitems.sql: the cost items of a record and their cost history (ObjectWorkspace/CostController: Workspace.asmx
-- GetCostItems/AddCostItem/UpdateCostItem/DeleteCostItem, GetRollUpGridRows, CreateCostLineItems, GetCostHistoryItems,
-- CostController.asmx RunCostHistory): Bradalin_data_cost_items# (a record's items by ParentLink; Cost a number or a "$"
-- expression, Recurrence onetime/month/year from StartDate to EndDate), Bradalin_data_cost_rollup# (the percent of a child's
-- cost that rolls up to its parent) and Bradalin_data_expense_line# (the cost history: a record's direct and rolled-up lines).
CREATE TABLE IF NOT EXISTS bradalin_data_cost_items (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    name citext,
    cost citext,
    recurrence citext,
    startdate timestamp,
    enddate timestamp,
    parentlink_recid citext,
    parentlink_category citext
);
CREATE TABLE IF NOT EXISTS bradalin_data_cost_rollup (
    recid citext PRIMARY KEY,
    parentlink_recid citext,
    childlink_recid citext,
    childlink_category citext,
    percentage numeric(19,4)
);
CREATE TABLE IF NOT EXISTS bradalin_data_expense_line (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    name citext,
    cost numeric(19,4),
    rolledupexpense numeric(19,4),
    sourcerecid citext,
    sourcecategory citext,
    type citext,
    costitemrecid citext
);

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, jsonb_set(catalog2_tabledef(t.ref, t.name, t.display, t.fields::jsonb, '{}')::jsonb, '{DisplayFieldRef}', t.display_field)::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('Bradalin_data_cost_items#', 'Bradalin_data_cost_items', 'Cost Item', '"Name"'::jsonb,
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["Cost","Text",254],["Recurrence","Text",50],["StartDate","DateTime",0],["EndDate","DateTime",0],
       ["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50]]'),
    ('Bradalin_data_cost_rollup#', 'Bradalin_data_cost_rollup', 'Cost Rollup', '"RecId"'::jsonb,
     '[["RecId","Text",32],["ParentLink_RecID","Text",32],["ChildLink_RecID","Text",32],["ChildLink_Category","Text",50],["Percentage","Decimal",0]]'),
    ('Bradalin_data_expense_line#', 'Bradalin_data_expense_line', 'Expense Line', '"Name"'::jsonb,
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["Name","Text",254],["Cost","Decimal",0],
       ["RolledUpExpense","Decimal",0],["SourceRecId","Text",32],["SourceCategory","Text",50],["Type","Text",50],["CostItemRecId","Text",32]]')
) AS t(ref, name, display, display_field, fields)
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT ref, '{"Id":"' || ref || '","TableRef":"' || ref || '","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('Bradalin_data_cost_items#'), ('Bradalin_data_cost_rollup#'), ('Bradalin_data_expense_line#')) AS r(ref)
ON CONFLICT (tableref) DO NOTHING;

-- the links of a cost transaction (DataLayer/Financial/Transaction.cs Post, Extensions.LinkObjects), as Workspace.asmx
-- CreateTransactionFromPrice makes one of a record from a price item: to its master transaction (tag MasterTransaction), its
-- price item (PriceItem) and the record it belongs to (CostItem, by ParentLink as GetCostItemSummary reads it; a recurring
-- price item's subscription by RecurrenceSubscription); each kept on the linked-to side, by the foreign key of the cost item
UPDATE frs_def_tables d SET definition = jsonb_set(d.definition::jsonb, '{Relationships}', (d.definition::jsonb -> 'Relationships') || r.rels)::text
FROM (SELECT ref, jsonb_object_agg(there || '.' || tag, (gantt_rel_children(there, tag, name) -> (there || '.' || tag)) ||
          jsonb_build_object('ForeignKey', jsonb_build_object('PKField', 'RecId', 'FKField', '(other)' || fk || '_RecID', 'FKCategoryField', '(other)' || fk || '_Category'))) AS rels
      FROM (VALUES ('Frs_ITFM_Transaction#', 'Frs_ITFM_Transaction#', 'MasterTransaction', 'MasterTransaction', 'TransactionContainsTransaction'),
                   ('FRS_PriceItem#', 'Frs_ITFM_Transaction#', 'PriceItem', 'PriceItemLink', 'PriceItemContainsTransaction'),
                   ('CI#', 'Frs_ITFM_Transaction#', 'CostItem', 'ParentLink', 'CIContainsCostItem'),
                   ('CI#', 'Frs_ITFM_Recurring_Service_Subscription#', 'RecurrenceSubscription', 'ParentLink', 'CIContainsRecurrenceSubscription')) AS v(ref, there, tag, fk, name)
      GROUP BY ref) AS r
WHERE d.tableref = r.ref AND NOT (d.definition::jsonb -> 'Relationships') ?| ARRAY(SELECT jsonb_object_keys(r.rels));
