-- 99zx-kbcategories.sql: the categories and sub-categories of knowledge articles as validation lists. The knowledge tree
-- (KnowledgeManagement/KBSearch.asmx GetKBObjectLinkTree) groups articles by Category_Valid and SubCategory_Valid, which
-- FRS_Knowledge# did not validate: no article saved through the program got them, and all of those went under the group of
-- the first. FRS_KnowledgeCategory# holds the categories, FRS_KnowledgeSubCategory# the sub-categories, each with its
-- category; an article's Category is validated by the list KnowledgeCategory, its SubCategory by KnowledgeSubCategory among
-- those of its Category, keeping the list record's RecId in <field>_Valid as Status does in Status_Valid. The seeded articles
-- take the ids of their records. Each object has an empty rule record and all rights.
CREATE TABLE IF NOT EXISTS frs_knowledgecategory (
    recid citext PRIMARY KEY, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    category citext
);
CREATE TABLE IF NOT EXISTS frs_knowledgesubcategory (
    recid citext PRIMARY KEY, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    category citext, subcategory citext
);
INSERT INTO frs_knowledgecategory (recid, category) VALUES
    ('99B00000000000000000000000000001', 'Account'), ('99B00000000000000000000000000002', 'Building'),
    ('99B00000000000000000000000000003', 'Facilities'), ('99B00000000000000000000000000004', 'Hardware'),
    ('99B00000000000000000000000000005', 'Network'), ('99B00000000000000000000000000006', 'Software')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_knowledgesubcategory (recid, category, subcategory) VALUES
    ('99B00000000000000000000000000011', 'Account', 'Password'), ('99B00000000000000000000000000012', 'Account', 'Access Rights'),
    ('99B00000000000000000000000000021', 'Building', 'Lifts'), ('99B00000000000000000000000000022', 'Building', 'Heating'),
    ('99B00000000000000000000000000023', 'Building', 'Doors'),
    ('99B00000000000000000000000000031', 'Facilities', 'Desks'), ('99B00000000000000000000000000032', 'Facilities', 'Garage'),
    ('99B00000000000000000000000000033', 'Facilities', 'Vending'), ('99B00000000000000000000000000034', 'Facilities', 'Kitchen'),
    ('99B00000000000000000000000000041', 'Hardware', 'Laptop'), ('99B00000000000000000000000000042', 'Hardware', 'Monitor'),
    ('99B00000000000000000000000000043', 'Hardware', 'Printer'), ('99B00000000000000000000000000044', 'Hardware', 'Phone'),
    ('99B00000000000000000000000000051', 'Network', 'VPN'), ('99B00000000000000000000000000052', 'Network', 'Wi-Fi'),
    ('99B00000000000000000000000000053', 'Network', 'Internet'),
    ('99B00000000000000000000000000061', 'Software', 'E-mail'), ('99B00000000000000000000000000062', 'Software', 'Office'),
    ('99B00000000000000000000000000063', 'Software', 'Operating System')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t || '#', t, t, d, (catalog2_tabledef(t || '#', t, d,
    '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
      ["Category","Text",100]]'::jsonb || f, '{}')::jsonb || jsonb_build_object('DisplayFieldRef', shown))::text, '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('FRS_KnowledgeCategory', 'Knowledge Category', 'Category', '[]'::jsonb),
    ('FRS_KnowledgeSubCategory', 'Knowledge Sub Category', 'SubCategory', '[["SubCategory","Text",100]]'::jsonb)) v(t, d, shown, f)
ON CONFLICT (tableref) DO NOTHING;
-- a sub-category is one of its article's category ($([ValidationList]Category), the validated record's Category)
INSERT INTO frs_def_validation_lists (recid, name, tableref, lastmoddatetime, lastmodby, definition, lastmodified, modifiedby)
SELECT id, name, tableref, '2026-01-01 00:00:00', 'Admin', jsonb_build_object('Id', id, 'RecId', id, 'Name', name, 'TableRef', tableref,
    'DisplayName', display, 'Description', 'The ' || lower(display) || ' of a knowledge article',
    'DisplayValue', jsonb_build_object('Id', f, 'Name', f, 'FieldRef', f, 'Header', f),
    'StoreValue', jsonb_build_object('Id', f, 'Name', f, 'FieldRef', f, 'Header', f),
    'SortField', jsonb_build_object('Id', f, 'Name', f, 'FieldRef', f, 'Header', f), 'Sort', 'ASC',
    'Query', q, 'Source', 'Bo', 'Translated', false, 'AutoSelectSingleValue', false, 'SkipConstraintCondition', false,
    'IsBradalinOwned', false, 'IsFrsOwned', false, 'LastModified', '0001-01-01T00:00:00Z', 'Revision', 0, 'TenantMetaRevision', 0)::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES ('99B00000000000000000000000000101', 'KnowledgeCategory', 'FRS_KnowledgeCategory#', 'Knowledge Category', 'Category', '[]'::jsonb),
    ('99B00000000000000000000000000102', 'KnowledgeSubCategory', 'FRS_KnowledgeSubCategory#', 'Knowledge Sub Category', 'SubCategory',
     '[{"TableRef":"FRS_KnowledgeSubCategory#","FieldName":"Category","FieldType":"Text","FieldValue":"$([ValidationList]Category)","Condition":"=","JoinRule":"and","BracketLevel":0,"IsClosingBracket":false,"IsRelatedObjectQuery":false,"IsRelatedObjectCondition":false,"RelatedObjectCount":0,"ConditionType":"Field","CompareOperator":"Equal"}]'::jsonb)
    ) l(id, name, tableref, display, f, q)
ON CONFLICT (recid) DO NOTHING;
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{ValidatedFields}', (definition::jsonb -> 'ValidatedFields') ||
    '{"Category":{"ValidatorRef":"99B00000000000000000000000000101","IsStateTransition":false,"ValidatedIdFieldRef":"Category_Valid"},"SubCategory":{"ValidatorRef":"99B00000000000000000000000000102","IsStateTransition":false,"ValidatedIdFieldRef":"SubCategory_Valid"}}'::jsonb)::text
WHERE tableref IN ('FRS_Knowledge#', 'FRS_Knowledge#Document') AND NOT definition::jsonb -> 'ValidatedFields' ? 'Category';
UPDATE frs_knowledge k SET category_valid = c.recid FROM frs_knowledgecategory c WHERE c.category = k.category;
UPDATE frs_knowledge k SET subcategory_valid = s.recid FROM frs_knowledgesubcategory s WHERE s.category = k.category AND s.subcategory = k.subcategory;
INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
SELECT tableref, jsonb_build_object('Id', tableref, 'TableRef', tableref, 'Revision', 0, 'LastModified', '0001-01-01T00:00:00Z',
    'AutoFill', '{}'::jsonb, 'BeforeSaveValues', '[]'::jsonb, 'DefaultValues', '[]'::jsonb, 'ReadOnlyExpressions', '{}'::jsonb,
    'RequiredExpressions', '{}'::jsonb, 'RegExValidationRules', '{}'::jsonb, 'ReadOnlyDisabled', '{}'::jsonb, 'RequiredDisabled', '{}'::jsonb,
    'ReadOnlyStrict', '{}'::jsonb, 'ValidationOnSave', '[]'::jsonb, 'TenantMetaRevision', 0)::text, '2026-01-01 00:00:00', 'Admin'
FROM frs_def_tables WHERE tableref IN ('FRS_KnowledgeCategory#', 'FRS_KnowledgeSubCategory#')
ON CONFLICT (tableref) DO NOTHING;
SELECT seed_all_ops_permissions(ARRAY(SELECT tableref::text FROM frs_def_tables WHERE tableref IN ('FRS_KnowledgeCategory#', 'FRS_KnowledgeSubCategory#')));
