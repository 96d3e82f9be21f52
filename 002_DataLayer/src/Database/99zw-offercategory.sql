-- 99zw-offercategory.sql: an offering linked to a category through ServiceReqTemplateCategory (16-catalog2.sql) from the
-- REST API (POST servicereqtemplates(..)/ServiceReqTemplateCategory(..)/$ref). Linking first asks whether the pair is
-- linked already (ObjectTransaction.IsLinked), from the category's end, as a link relationship is kept on both of its
-- objects (63-links.sql: CIAssociatedChange on Change# and CI#); ServiceReqCategory# had no relationship back, so nothing
-- was written. The category's end reads the same link table through the same column mapping; a link row written with
-- the mapped columns only (ObjectTransaction.InsertLinkTableImpl) takes its RecId from the table.
UPDATE frs_def_tables SET definition = jsonb_set(definition::text::jsonb, '{Relationships,ServiceReqTemplate#.}',
    jsonb_build_object('Tag', '', 'DesignerName', 'ServiceReqTemplateCategory',
        'DisplayName', 'ServiceReqTemplate', 'Implementation', 'LinkTable', 'LinkTableName', 'ServiceReqTemplateCategory',
        'LinkTableFieldMapping', jsonb_build_object('ServiceReqTemplate#', 'ServiceReqTemplateLink_RecID', 'ServiceReqCategory#', 'ServiceReqCategoryLink_RecID'),
        'HereCardinality', 'Many', 'ThereCardinality', 'Many', 'HereRequired', false, 'ThereRequired', false, 'HerePreventDelete', false,
        'Direction', 'Reversed', 'Binding', 'ByReference', 'FullTextSearchIndex', false, 'IsASymmetric', false, 'IsCommonlyUsed', false,
        'IsDeprecated', false))::text
WHERE tableref = 'ServiceReqCategory#' AND NOT (definition::text::jsonb -> 'Relationships') ? 'ServiceReqTemplate#.';
ALTER TABLE servicereqtemplatecategory ALTER COLUMN recid SET DEFAULT upper(replace(gen_random_uuid()::text, '-', ''));
