-- 34-cm.sql: configuration baselines (Frs_Baseline of a CI and the FRS_BaseLine_<table> snapshots that BaseLineComparison
-- reads), the CI map's named CI relationship (CINamedRelChild/CINamedRelParent through FusionLink) and the ITFM budget
-- plans with their budget items (ItfmCostController). Table definitions use catalog2_tabledef/catalog2_rel (16-catalog2.sql).

-- a CI's children and parents in the CI map: a relationship of CI with CI through FusionLink (RelationshipName CINamedRel)
INSERT INTO frs_def_relationships (recid, mastertableref, childtableref, nameinmaster, nameinchild, designername, definition, lastmodified, modifiedby)
SELECT '34000000000000000000000000000001', 'CI#', 'CI#', 'CINamedRelChild', 'CINamedRelParent', 'CINamedRel',
    '{"HereName":"CINamedRelParent","ThereName":"CINamedRelChild","DesignerName":"CINamedRel","TableRefThere":"CI#","MasterHere":false,"System":false,"Binding":"ByReference","LinkTable":{"LinkTableName":""}}',
    '2026-01-01 00:00:00', 'Admin'
WHERE NOT EXISTS (SELECT 1 FROM frs_def_relationships WHERE designername = 'CINamedRel');

-- a baseline of a CI: its number and name; its snapshot rows are in FRS_BaseLine_<table of the object> (one row a field)
CREATE TABLE IF NOT EXISTS frs_baseline (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    baselineid numeric(19,4),
    name citext,
    parentlink_recid citext,
    parentlink_category citext
);
CREATE TABLE IF NOT EXISTS frs_baseline_ci (
    baselinelink_recid citext NOT NULL,
    objectid citext NOT NULL,
    objectref citext,
    fieldname citext NOT NULL,
    fieldvalue citext
);
CREATE TABLE IF NOT EXISTS frs_baseline_frs_cicomponent (LIKE frs_baseline_ci);

-- the budget plans of IT financial management and their budget items (ParentLink to the plan)
CREATE TABLE IF NOT EXISTS frs_itfm_budgetplan (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    name citext,
    description citext
);
CREATE TABLE IF NOT EXISTS frs_itfm_budgetitem (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    name citext,
    amount numeric(19,4),
    amount_currency citext,
    amount_currencyvalid citext,
    units numeric(19,4),
    parentlink_recid citext,
    parentlink_category citext,
    costdriverlink_recid citext,
    costdriverlink_category citext,
    priceitemlink_recid citext,
    priceitemlink_category citext
);

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, jsonb_set(catalog2_tabledef(t.ref, t.name, t.display, t.fields, t.rels)::jsonb, '{DisplayFieldRef}', '"Name"')::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('Frs_Baseline#', 'Frs_Baseline', 'Baseline',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["BaselineID","Decimal",0],["Name","Text",254],["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50]]'::jsonb,
     catalog2_rel('CI#', '', 'RecId', 'ParentLink_RecID')),
    ('Frs_ITFM_BudgetPlan#', 'Frs_ITFM_BudgetPlan', 'Budget Plan',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["Description","Text",0]]'::jsonb,
     '{"Frs_ITFM_BudgetItem#.":{"Tag":"","DesignerName":"BudgetPlanContainsBudgetItem","DisplayName":"Budget Items","ForeignKey":{"PKField":"RecId","FKField":"(other)ParentLink_RecID","FKCategoryField":"(other)ParentLink_Category"},"Implementation":"ForeignKey","HereCardinality":"One","ThereCardinality":"Many","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"Direction":"Backward","Binding":"ByReference","FullTextSearchIndex":false,"IsASymmetric":false,"IsCommonlyUsed":false,"IsDeprecated":false}}'::jsonb),
    ('Frs_ITFM_BudgetItem#', 'Frs_ITFM_BudgetItem', 'Budget Item',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["Amount","Currency",0],["Amount_Currency","Text",10],["Amount_CurrencyValid","Text",32],["Units","Decimal",0],["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50],
       ["CostDriverLink_RecID","Text",32],["CostDriverLink_Category","Text",50],["PriceItemLink_RecID","Text",32],["PriceItemLink_Category","Text",50]]'::jsonb,
     '{"Frs_ITFM_BudgetPlan#.":{"Tag":"","DesignerName":"BudgetPlanContainsBudgetItem","DisplayName":"Budget Plan","ForeignKey":{"PKField":"RecId","FKField":"ParentLink_RecID","FKCategoryField":"ParentLink_Category"},"Implementation":"ForeignKey","HereCardinality":"Many","ThereCardinality":"One","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"Direction":"Forward","Binding":"ByReference","FullTextSearchIndex":false,"IsASymmetric":false,"IsCommonlyUsed":false,"IsDeprecated":false}}'::jsonb)
) AS t(ref, name, display, fields, rels)
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT ref, '{"Id":"' || ref || '","TableRef":"' || ref || '","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('Frs_Baseline#'), ('Frs_ITFM_BudgetPlan#'), ('Frs_ITFM_BudgetItem#')) AS r(ref)
ON CONFLICT (tableref) DO NOTHING;

-- a CI's baselines (CMController.GetBaseline finds Frs_Baseline among the CI's related tables)
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Relationships}', (definition::text::jsonb -> 'Relationships')
        || '{"Frs_Baseline#.":{"Tag":"","DesignerName":"CIContainsBaseline","DisplayName":"Baselines","ForeignKey":{"PKField":"RecId","FKField":"(other)ParentLink_RecID","FKCategoryField":"(other)ParentLink_Category"},"Implementation":"ForeignKey","HereCardinality":"One","ThereCardinality":"Many","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"Direction":"Backward","Binding":"ByReference","FullTextSearchIndex":false,"IsASymmetric":false,"IsCommonlyUsed":false,"IsDeprecated":false}}'::jsonb)::text
WHERE tableref = 'CI#';

-- the asset subtype that the CI map shows for each CI of the tree (GetRelatedItemsSimple reads it when CI# has it)
ALTER TABLE ci ADD COLUMN IF NOT EXISTS dallelix_assetsubtype citext;
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Fields}', (definition::text::jsonb -> 'Fields')
        || (catalog2_tabledef('x', 'x', 'x', '[["dallelix_AssetSubtype","Text",100]]', '{}')::jsonb -> 'Fields'))::text
WHERE tableref LIKE 'CI#%';
