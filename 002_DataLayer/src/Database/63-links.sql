-- 63-links.sql: the relationships that FormService.LinkObjects looks up (ObjectMatchingController.HasRelationship,
-- ObjectTransaction.AddLink) in the business objects' own Relationships, beside the named relationships of 08-reports.sql
-- and 34-cm.sql: a change and the CIs it touches through FusionLink (CIAssociatedChange, the change the link's source) and a
-- CI with its child CIs through CINamedRelLink (CINamedRel, the parent the link's source). A CI subtype finds them on CI#.
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships,CI#.}',
    '{"Tag":"","DesignerName":"CIAssociatedChange","DisplayName":"CI","Implementation":"LinkTable","LinkTableName":"","Direction":"Normal","HereCardinality":"Many","ThereCardinality":"Many","Binding":"ByReference","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"IsASymmetric":false,"FullTextSearchIndex":false,"IsCommonlyUsed":false,"IsDeprecated":false}'::jsonb)::text
WHERE tableref = 'Change#' AND NOT (definition::jsonb -> 'Relationships') ? 'CI#.';

UPDATE frs_def_tables SET definition = jsonb_set(jsonb_set(definition::jsonb, '{Relationships,Change#.}',
    '{"Tag":"","DesignerName":"CIAssociatedChange","DisplayName":"Change","Implementation":"LinkTable","LinkTableName":"","Direction":"Reversed","HereCardinality":"Many","ThereCardinality":"Many","Binding":"ByReference","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"IsASymmetric":false,"FullTextSearchIndex":false,"IsCommonlyUsed":false,"IsDeprecated":false}'::jsonb),
    '{Relationships,CI#.}',
    '{"Tag":"","DesignerName":"CINamedRel","DisplayName":"CI","Implementation":"LinkTable","LinkTableName":"CINamedRelLink","Direction":"Normal","HereCardinality":"Many","ThereCardinality":"Many","Binding":"ByReference","HereRequired":false,"ThereRequired":false,"HerePreventDelete":false,"IsASymmetric":true,"FullTextSearchIndex":false,"IsCommonlyUsed":false,"IsDeprecated":false}'::jsonb)::text
WHERE tableref = 'CI#' AND NOT (definition::jsonb -> 'Relationships') ? 'Change#.';
