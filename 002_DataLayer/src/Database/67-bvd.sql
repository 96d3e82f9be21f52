-- 67-bvd.sql: the Business Value Dashboard's stored reports (BVDController, BusinessValueService.asmx): a report
-- (Bradalin_BV_Report, its Name and Settings), its parameters (Bradalin_BV_Parameter, ParentLink to the report), the monthly
-- results CalculateAndSaveData writes (Bradalin_BV_Result, links to report and parameter), and the validation lists of a
-- parameter's calculation type (a name starting "Metric" or "Expression" picks the calculation) and display format.
-- Table definitions use catalog2_tabledef (16-catalog2.sql); 70-permissions.sql gives them permissions and primary-key index.
CREATE TABLE IF NOT EXISTS bradalin_bv_report (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    name citext,
    settings citext
);
CREATE TABLE IF NOT EXISTS bradalin_bv_parameter (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    parentlink_recid citext,
    parentlink_category citext,
    name citext,
    description citext,
    sortorder integer,
    showinresult boolean,
    showinbaselineinput boolean,
    showinchart boolean,
    displayformat citext,
    displayformat_valid citext,
    iscalculated boolean,
    calctype citext,
    calctype_valid citext,
    calcconfig citext,
    colorizerconfig citext,
    smallcompany numeric(19,4),
    midsizecompany numeric(19,4),
    largecompany numeric(19,4),
    baseline numeric(19,4),
    value numeric(19,4)
);
CREATE TABLE IF NOT EXISTS bradalin_bv_result (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    resultdate timestamp,
    paramname citext,
    paramvalue numeric(19,4),
    parameterlink_recid citext,
    parameterlink_category citext,
    reportlink_recid citext,
    reportlink_category citext,
    reportname citext
);
CREATE TABLE IF NOT EXISTS bradalin_bv_parametercalctype (
    recid citext PRIMARY KEY,
    name citext
);
CREATE TABLE IF NOT EXISTS bradalin_bv_parameterdisplayformat (
    recid citext PRIMARY KEY,
    name citext,
    displayformat citext,
    symbolatend boolean,
    symbol citext
);

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
SELECT t.ref, t.name, t.name, t.display, jsonb_set(catalog2_tabledef(t.ref, t.name, t.display, t.fields, '{}')::jsonb, '{DisplayFieldRef}', to_jsonb(CASE t.ref WHEN 'Bradalin_BV_Result#' THEN 'ParamName' ELSE 'Name' END))::text,
    '2026-01-01 00:00:00', 'Admin'
FROM (VALUES
    ('Bradalin_BV_Report#', 'Bradalin_BV_Report', 'Business Value Report',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["Name","Text",254],["Settings","Text",0]]'::jsonb),
    ('Bradalin_BV_Parameter#', 'Bradalin_BV_Parameter', 'Business Value Parameter',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50],["Name","Text",254],["Description","Text",0],["SortOrder","Integer",0],
       ["ShowInResult","Boolean",0],["ShowInBaselineInput","Boolean",0],["ShowInChart","Boolean",0],["DisplayFormat","Text",100],
       ["DisplayFormat_Valid","Text",32],["IsCalculated","Boolean",0],["CalcType","Text",100],["CalcType_Valid","Text",32],["CalcConfig","Text",0],
       ["ColorizerConfig","Text",0],["SmallCompany","Decimal",0],["MidsizeCompany","Decimal",0],["LargeCompany","Decimal",0],["Baseline","Decimal",0],
       ["Value","Decimal",0]]'::jsonb),
    ('Bradalin_BV_Result#', 'Bradalin_BV_Result', 'Business Value Result',
     '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
       ["ResultDate","DateTime",0],["ParamName","Text",254],["ParamValue","Decimal",0],["ParameterLink_RecID","Text",32],["ParameterLink_Category","Text",50],
       ["ReportLink_RecID","Text",32],["ReportLink_Category","Text",50],["ReportName","Text",254]]'::jsonb),
    ('Bradalin_BV_ParameterCalcType#', 'Bradalin_BV_ParameterCalcType', 'Business Value Calculation Type',
     '[["RecId","Text",32],["Name","Text",100]]'::jsonb),
    ('Bradalin_BV_ParameterDisplayFormat#', 'Bradalin_BV_ParameterDisplayFormat', 'Business Value Display Format',
     '[["RecId","Text",32],["Name","Text",100],["DisplayFormat","Text",50],["SymbolAtEnd","Boolean",0],["Symbol","Text",10]]'::jsonb)
) AS t(ref, name, display, fields)
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO bradalin_bv_parametercalctype (recid, name) VALUES
    ('67000000000000000000000000000001', 'Metric'),
    ('67000000000000000000000000000002', 'Expression')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO bradalin_bv_parameterdisplayformat (recid, name, displayformat, symbolatend, symbol) VALUES
    ('67000000000000000000000000000011', 'Number', '#,##0', false, ''),
    ('67000000000000000000000000000012', 'Currency', '#,##0.00', false, '$'),
    ('67000000000000000000000000000013', 'Percent', '0.00', true, '%'),
    ('67000000000000000000000000000014', 'Hours', '#,##0.0', true, 'h')
ON CONFLICT (recid) DO NOTHING;
