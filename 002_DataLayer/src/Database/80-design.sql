-- 80-design.sql: the tenant's currencies (business object CurrencyCode#, whose Code, Name, CurrencySymbol, DecimalSymbol and
-- GroupingSymbol DataLayer/CurrencyController reads) and the validation list CurrencyCodeTypeValidation over them, which the
-- designer requires of every object with a currency field (BoMetadataController.PrepareFields, CompositeTable.UpdateCurrencyValidation:
-- "Validation List CurrencyCodeTypeValidation is required for currency data field", e.g. saving FRS_PriceItem#) and which orders
-- the supported currencies. Table definition by catalog2_tabledef (16-catalog2.sql); permissions and key as 70-permissions.sql gives.
CREATE TABLE IF NOT EXISTS currencycode (
    recid citext CONSTRAINT "PK_CurrencyCode" PRIMARY KEY,
    code citext,
    name citext,
    currencysymbol citext,
    decimalsymbol citext,
    groupingsymbol citext
);
INSERT INTO currencycode (recid, code, name, currencysymbol, decimalsymbol, groupingsymbol) VALUES
    ('80000000000000000000000000000001', 'USD', 'United States Dollar', '$', '.', ','),
    ('80000000000000000000000000000002', 'EUR', 'Euro', '€', ',', '.')
ON CONFLICT (recid) DO NOTHING;

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT 'CurrencyCode#', 'CurrencyCode', 'CurrencyCode', 'Currency', jsonb_set(jsonb_set(catalog2_tabledef('CurrencyCode#', 'CurrencyCode', 'Currency',
    '[["RecId","Text",32],["Code","Text",3],["Name","Text",100],["CurrencySymbol","Text",10],["DecimalSymbol","Text",1],["GroupingSymbol","Text",1]]',
    '{}')::jsonb, '{DisplayFieldRef}', '"Code"'), '{Indexes}', jsonb_build_object('PK_CurrencyCode', jsonb_build_object('IndexName', 'PK_CurrencyCode',
    'Unique', true, 'System', true, 'IsClustered', false, 'IsDisabled', false, 'IsPrimaryKey', true, 'Origin', 'System', 'Fields',
    jsonb_build_array(jsonb_build_object('FieldRef', 'RecId', 'Order', 'Ascending', 'Included', false, 'KeyOrdinal', 1, 'Rank', 0)))))::text,
    '2026-01-01 00:00:00', 'Admin'
ON CONFLICT (tableref) DO NOTHING;
INSERT INTO frs_def_permissions (tableref, definition, lastmodified, modifiedby)
SELECT 'CurrencyCode#', replace(definition, 'FRS_PriceItem#', 'CurrencyCode#'), lastmodified, modifiedby FROM frs_def_permissions
WHERE tableref = 'FRS_PriceItem#'
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_validation_lists (recid, name, tableref, lastmoddatetime, lastmodby, definition, lastmodified, modifiedby) VALUES
('80000000000000000000000000000010', 'CurrencyCodeTypeValidation', 'CurrencyCode#', '2026-01-01 00:00:00', 'Admin', '{"Id":"80000000000000000000000000000010","RecId":"80000000000000000000000000000010","Name":"CurrencyCodeTypeValidation","TableRef":"CurrencyCode#","DisplayName":"Currencies","Description":"The currencies of currency fields","DisplayValue":{"Id":"Code","Name":"Code","FieldRef":"Code","Header":"Code","Width":0,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},"StoreValue":{"Id":"Code","Name":"Code","FieldRef":"Code","Header":"Code","Width":0,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},"SortField":{"Id":"Code","Name":"Code","FieldRef":"Code","Header":"Code","Width":0,"Alignment":"Left","NotGroupedBy":false,"NotSortable":false,"AllowTips":false,"WordWrap":false,"FollowGridResize":0},"Sort":"ASC","Query":[],"Source":"Bo","Translated":false,"AutoSelectSingleValue":false,"SkipConstraintCondition":false,"IsBradalinOwned":false,"IsFrsOwned":false,"LastModified":"0001-01-01T00:00:00Z","Revision":0,"TenantMetaRevision":0}', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (recid) DO NOTHING;

-- the stored prompts and stored values of the designer (StoredPromptService.asmx, StoredValueService.asmx, api/rest/StoredPrompt and
-- StoredValue; DataLayer/StoredPrompts/StoredPromptRepository reads Frs_def_stored_prompts, DataLayer/StoredValues/StoredValuesRepository
-- Bradalin_def_stored_values and a user's own values in Bradalin_def_user_specific_stored_values), columns as their definitions name them
CREATE TABLE IF NOT EXISTS frs_def_stored_prompts (
    recid citext PRIMARY KEY,
    promptname citext,
    promptdetails citext,
    prompttype citext,
    association citext,
    ismultiline boolean NOT NULL DEFAULT false,
    isfixedlength boolean NOT NULL DEFAULT false,
    fixedlength smallint NOT NULL DEFAULT 0,
    iscurrency boolean NOT NULL DEFAULT false,
    decimalprecision smallint NOT NULL DEFAULT 0,
    defaultvalue citext,
    defaultvalueexpression citext,
    objectname citext,
    fieldname citext,
    difffieldname citext,
    constraints citext,
    reprompt boolean NOT NULL DEFAULT false,
    onlyfromlist boolean NOT NULL DEFAULT false,
    returndifffield boolean NOT NULL DEFAULT false,
    lastmoddatetime timestamp,
    createddatetime timestamp,
    createdby citext,
    lastmodby citext,
    promptboxheight integer NOT NULL DEFAULT 0,
    promptboxwidth integer NOT NULL DEFAULT 0
);
CREATE OR REPLACE VIEW bradalin_def_stored_prompts AS SELECT * FROM frs_def_stored_prompts;
CREATE TABLE IF NOT EXISTS frs_def_stored_values (
    recid citext PRIMARY KEY,
    name citext,
    value citext,
    type citext,
    description citext,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    userspecific boolean NOT NULL DEFAULT false,
    sessionpersistent boolean NOT NULL DEFAULT false
);
CREATE OR REPLACE VIEW bradalin_def_stored_values AS SELECT * FROM frs_def_stored_values;
CREATE TABLE IF NOT EXISTS frs_def_user_specific_stored_values (
    storedvaluerecid citext NOT NULL,
    loginid citext NOT NULL,
    value citext,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    PRIMARY KEY (storedvaluerecid, loginid)
);
CREATE OR REPLACE VIEW bradalin_def_user_specific_stored_values AS SELECT * FROM frs_def_user_specific_stored_values;
