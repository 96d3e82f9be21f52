-- 99c-catalog4.sql: search publishing, the database's full-text indexes, catalog grids
-- The Admin role's publish rights: it may publish a saved search to every role (Publish.Search, ActionController.GetActionScopes),
-- a report and a dashboard too (Publish.Report, ReportHelper.GetReportScope; Publish.Dashboard, DashboardController.GetDashboardScope)
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::jsonb, '{Policy,PublishRights}', '{"Publish.Search":{"ItemRights":{"all":2}},"Publish.Report":{"ItemRights":{"all":2}},"Publish.Dashboard":{"ItemRights":{"all":2}}}'::jsonb)::text
WHERE roleid = 'Admin';

-- The full-text indexes that the database holds, one row a column: CREATE, ALTER and DROP FULLTEXT INDEX, which the
-- database stand-in (StandInCommand) hands to tsql_fulltext_index, keep them here, and sys.fulltext_indexes,
-- sys.fulltext_index_columns list them as SQL Server's catalog does (the table's key index, the column's language)
CREATE TABLE sys.fulltext_index_store (object_id regclass NOT NULL, key_index citext NOT NULL, column_id smallint NOT NULL,
    type_column_id smallint, language_id integer NOT NULL);
CREATE OR REPLACE FUNCTION tsql_fulltext_index(ddl text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    m text[] := regexp_match(ddl, '^\s*(create|alter|drop)\s+fulltext\s+index\s+on\s+([\w.\[\]"]+)\s*(.*)$', 'is');
    t regclass := to_regclass(lower(regexp_replace(m[2], '^(\[?dbo\]?\.)|[\[\]"]', '', 'gi')));
    k citext;
    cols text;
    c text[];
    col text;
    lang integer;
BEGIN
    IF t IS NULL THEN
        RAISE EXCEPTION 'Cannot find the object "%" because it does not exist or you do not have permissions.', m[2];
    END IF;
    k := (SELECT key_index FROM sys.fulltext_index_store WHERE object_id = t LIMIT 1);
    IF lower(m[1]) = 'create' AND k IS NOT NULL THEN
        RAISE EXCEPTION 'A full-text index for table or indexed view "%" has already been created.', m[2];
    ELSIF lower(m[1]) <> 'create' AND k IS NULL THEN
        RAISE EXCEPTION 'Table or indexed view "%" does not have a full-text index or user does not have permission to perform this action.', m[2];
    END IF;
    IF lower(m[1]) = 'drop' THEN
        DELETE FROM sys.fulltext_index_store WHERE object_id = t;
        RETURN;
    END IF;
    IF lower(m[1]) = 'create' THEN
        k := (SELECT i.relname FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid WHERE x.indrelid = t AND x.indisunique
              AND lower(split_part(i.relname, '$', 1)) = lower(trim(both '[]"' from (regexp_match(m[3], '\)\s*key\s+index\s+(\S+)', 'i'))[1])));
        IF k IS NULL THEN
            RAISE EXCEPTION '"%" is not a valid index to enforce a full-text search key.', (regexp_match(m[3], 'key\s+index\s+(\S+)', 'i'))[1];
        END IF;
        cols := (regexp_match(m[3], '^\((.*)\)\s*key\s+index', 'is'))[1];
    ELSE
        FOREACH col IN ARRAY regexp_split_to_array(coalesce((regexp_match(m[3], 'drop\s*\(([^)]*)\)', 'i'))[1], ''), '\s*,\s*') LOOP
            DELETE FROM sys.fulltext_index_store s USING pg_attribute a
            WHERE s.object_id = t AND a.attrelid = t AND a.attnum = s.column_id AND a.attname = lower(trim(both ' []"' from col));
        END LOOP;
        cols := (regexp_match(m[3], 'add\s*\(([^)]*)\)', 'i'))[1];
    END IF;
    FOREACH col IN ARRAY regexp_split_to_array(coalesce(cols, ''), '\s*,\s*') LOOP
        CONTINUE WHEN trim(col) = '';
        c := regexp_match(col, '^\s*([\w\[\]"]+)(?:\s+type\s+column\s+([\w\[\]"]+))?(?:\s+language\s+(\S+))?\s*$', 'i');
        lang := CASE WHEN c[3] IS NULL THEN (SELECT value_in_use FROM sys.configurations WHERE configuration_id = 1126)
                     WHEN c[3] ~ '^\d+$' THEN c[3]::integer
                     ELSE (SELECT lcid FROM sys.fulltext_languages WHERE name = trim(both '''' from c[3])) END;
        IF NOT EXISTS (SELECT 1 FROM sys.fulltext_languages WHERE lcid = lang) THEN
            RAISE EXCEPTION '"%" is not a valid language name or language ID.', c[3];
        END IF;
        INSERT INTO sys.fulltext_index_store
        SELECT t, k, a.attnum, ty.attnum, lang FROM pg_attribute a
        LEFT JOIN pg_attribute ty ON ty.attrelid = t AND ty.attname = lower(trim(both '[]"' from c[2])) AND NOT ty.attisdropped
        WHERE a.attrelid = t AND a.attname = lower(trim(both '[]"' from c[1])) AND NOT a.attisdropped;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Column "%" does not exist in table or indexed view "%".', c[1], m[2];
        END IF;
    END LOOP;
END $$;
CREATE OR REPLACE VIEW sys.fulltext_indexes AS SELECT DISTINCT s.object_id::oid::int AS object_id, x.indexrelid::int AS unique_index_id,
    1 AS fulltext_catalog_id, 0 AS stoplist_id, 'A'::citext AS change_tracking_state, 'F'::citext AS crawl_type, true AS is_enabled
FROM sys.fulltext_index_store s JOIN pg_index x ON x.indrelid = s.object_id JOIN pg_class i ON i.oid = x.indexrelid AND i.relname::text = s.key_index::text;
CREATE OR REPLACE VIEW sys.fulltext_index_columns AS SELECT s.object_id::oid::int AS object_id, s.column_id::int AS column_id,
    s.type_column_id::int AS type_column_id, s.language_id
FROM sys.fulltext_index_store s JOIN pg_attribute a ON a.attrelid = s.object_id AND a.attnum = s.column_id AND NOT a.attisdropped;
-- the server's languages (SchemaUtility reads an index column's language through them)
CREATE OR REPLACE VIEW sys.syslanguages AS SELECT lcid, name COLLATE "default" AS name FROM sys.fulltext_languages;
-- the Incident object's full-text index (86-sctypes.sql) in the database, in the server's default language
SELECT tsql_fulltext_index('create fulltext index on Incident (Subject, Symptom) key index PK_Incident');

-- The service catalog's grids (ServiceSubscription.asmx): the subscriptions of the offerings (WebUI.Subscriptions, an
-- offering with its subscription joined as Sub), the offerings of the packages (WebUI.ServiceCatalog, with the subscription
-- joined as ServiceReqSubscription, whose org unit the list keeps to), the requests of a subscription (WebUI.ServiceRequest,
-- Sub joined), of the user's org units (WebUI.ServiceRequestByUnit) and the user's own (WebUI.SelfService.ServiceRequest)
CREATE FUNCTION catalog4_column(p_field text, p_header text) RETURNS jsonb LANGUAGE sql AS $$
SELECT jsonb_build_object('Id', p_header, 'Name', p_header, 'FieldRef', p_field, 'Header', p_header, 'Width', 150, 'Alignment', 'Left',
    'NotGroupedBy', false, 'NotSortable', false, 'AllowTips', false, 'WordWrap', false, 'FollowGridResize', 0)
$$;
CREATE FUNCTION catalog4_join(p_key text, p_tableref text, p_kind integer, p_field text, p_other text) RETURNS jsonb LANGUAGE sql AS $$
SELECT jsonb_build_object('RightTableKey', p_key, 'RightTableRef', p_tableref, 'JoinKind', p_kind, 'Condition', jsonb_build_object(
    'Tree', '{"Kind":3,"Op":1,"Left":{"Kind":17,"FieldIndex":0},"Right":{"Kind":17,"FieldIndex":1}}'::jsonb,
    'FieldRefs', jsonb_build_array(p_field, '(other)' || p_other)))
$$;
INSERT INTO frs_def_grids (name, tableref, definition, lastmodified, modifiedby)
SELECT g.name, g.tableref, (jsonb_build_object('Id', g.name, 'Name', g.name, 'TableRef', g.tableref, 'DisplayName', g.display,
    'Columns', g.columns, 'DefaultSortField', g.sort, 'DefaultSortDir', 'ASC', 'FilterFields', '[]'::jsonb, 'Joins', g.joins,
    'DefaultPageSize', '{"ChildPanel":10,"Dashboard":10,"Popup":10,"Workspace":50}'::jsonb, 'MaxRows', 0, 'Editable', false, 'System', false,
    'IsOutOfTheBox', false, 'IsCommonlyUsed', true, 'IsBradalinOwned', false, 'IsFrsOwned', false, 'Revision', 0,
    'LastModified', '0001-01-01T00:00:00Z', 'TenantMetaRevision', 0) || g.extra)::text, '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('WebUI.Subscriptions', 'ServiceReqTemplate#', 'Subscriptions', 'Name',
     jsonb_build_array(catalog4_column('Name', 'Name'), catalog4_column('[join:Sub]SubscriptionType', 'Subscription Type'),
        catalog4_column('[join:Sub]OrgUnitLink_RecID', 'Org. Unit'), catalog4_column('[join:Sub]Status', 'Status')),
     jsonb_build_array(catalog4_join('Sub', 'ServiceReqSubscription#', 0, 'RecId', 'ServiceReqTemplateLink_RecID')), '{}'::jsonb),
    ('WebUI.ServiceCatalog', 'ServiceReqTemplate#', 'Service Catalog', 'Name',
     jsonb_build_array(catalog4_column('Name', 'Name'), catalog4_column('Description', 'Description'), catalog4_column('Price', 'Price')),
     jsonb_build_array(catalog4_join('ServiceReqSubscription', 'ServiceReqSubscription#', 0, 'RecId', 'ServiceReqTemplateLink_RecID')), '{}'::jsonb),
    ('WebUI.ServiceRequest', 'ServiceReq#', 'Service Requests', 'ServiceReqNumber',
     jsonb_build_array(catalog4_column('ServiceReqNumber', 'Number'), catalog4_column('Subject', 'Subject'), catalog4_column('Status', 'Status'),
        catalog4_column('CreatedDateTime', 'Created On')),
     jsonb_build_array(catalog4_join('Sub', 'ServiceReqSubscription#', 0, 'SubscriptionLink_RecID', 'RecId')), '{}'::jsonb),
    ('WebUI.ServiceRequestByUnit', 'ServiceReq#', 'Service Requests', 'ServiceReqNumber',
     jsonb_build_array(catalog4_column('ServiceReqNumber', 'Number'), catalog4_column('Subject', 'Subject'), catalog4_column('Status', 'Status'),
        catalog4_column('CreatedDateTime', 'Created On')), '[]'::jsonb, '{}'::jsonb),
    ('WebUI.SelfService.ServiceRequest', 'ServiceReq#', 'My Service Requests', 'ServiceReqNumber',
     jsonb_build_array(catalog4_column('ServiceReqNumber', 'Number'), catalog4_column('Subject', 'Subject'), catalog4_column('Status', 'Status'),
        catalog4_column('CreatedDateTime', 'Created On')), '[]'::jsonb,
     (SELECT jsonb_build_object('Condition', definition::jsonb->'Condition') FROM frs_def_grids WHERE name = 'MyServiceRequests'))
) AS g(name, tableref, display, sort, columns, joins, extra);
-- the offerings' subscriptions and a subscription's service level package (through its agreement), which the package list joins
CREATE VIEW servicereqsubscriptionpackage AS SELECT s.recid AS servicereqsubscriptionlink_recid, a.servicelevelpackagelink_recid
FROM servicereqsubscription s JOIN serviceagreement a ON a.recid = s.agreementlink_recid;
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships,ServiceReqSubscription#.}',
    '{"Tag":"","Binding":"ByReference","Direction":"Forward","ForeignKey":{"FKField":"(other)ServiceReqTemplateLink_RecID","PKField":"RecId"},
      "DisplayName":"ServiceReqSubscription","DesignerName":"ServiceReqSubscription","HereRequired":false,"IsASymmetric":false,"IsDeprecated":false,
      "ThereRequired":false,"Implementation":"ForeignKey","IsCommonlyUsed":false,"HereCardinality":"One","ThereCardinality":"Many",
      "HerePreventDelete":false,"FullTextSearchIndex":false}'::jsonb)::text
WHERE tableref = 'ServiceReqTemplate#';
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Relationships,ServiceLevelPackage#.}',
    '{"Tag":"","Binding":"ByReference","Direction":"Forward","DisplayName":"ServiceLevelPackage","DesignerName":"ServiceReqSubscriptionPackage",
      "HereRequired":false,"IsASymmetric":false,"IsDeprecated":false,"LinkTableName":"ServiceReqSubscriptionPackage","ThereRequired":false,
      "Implementation":"LinkTable","IsCommonlyUsed":false,"HereCardinality":"Many","ThereCardinality":"One","HerePreventDelete":false,
      "FullTextSearchIndex":false,"LinkTableFieldMapping":{"ServiceLevelPackage#":"ServiceLevelPackageLink_RecID","ServiceReqSubscription#":"ServiceReqSubscriptionLink_RecID"}}'::jsonb)::text
WHERE tableref = 'ServiceReqSubscription#';
-- the self-service role reads the service level packages that the package list joins
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::text::jsonb, '{Policy,BusinessObjectRights}',
    (definition::text::jsonb #> '{Policy,BusinessObjectRights}') || '{"ServiceLevelPackage#":{"Rights":1,"DefaultFieldRights":1}}')::text
WHERE roleid = 'SelfService';
