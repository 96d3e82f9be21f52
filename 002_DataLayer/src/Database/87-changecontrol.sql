-- 87-changecontrol.sql: whether a business object is under change control (ApplicationSetup SetChangeControlForTable) is a
-- column of the metadata table, as IsSystem is, so the business object briefs that the baseline definition lists
-- (ConfigurationManagementService GetObjectListInChangeControl) read it; seeded from each stored definition.
ALTER TABLE frs_def_tables ADD COLUMN IF NOT EXISTS isinchangecontrol boolean NOT NULL DEFAULT false;
UPDATE frs_def_tables SET isinchangecontrol = COALESCE((definition::jsonb->>'IsInChangeControl')::boolean, false);

-- the CMDB's CI components (FRS_CIComponent#, typed by CIComponentType, a CI's parts): that list puts its "CI Components"
-- heading before them (BSLDefController.UpdateChangeControlObjectList); the Memory component is under change control.
CREATE TABLE IF NOT EXISTS frs_cicomponent (
    recid citext PRIMARY KEY, createdby citext, createddatetime timestamp, lastmodby citext, lastmoddatetime timestamp,
    name citext, cicomponenttype citext, parentlink_recid citext, parentlink_category citext
);
INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby, isinchangecontrol)
SELECT t.ref, 'FRS_CIComponent', t.designer, t.display, (catalog2_tabledef(t.ref, 'FRS_CIComponent', t.display,
        '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
          ["Name","Text",254],["CIComponentType","Text",50],["ParentLink_RecID","Text",32],["ParentLink_Category","Text",50]]'::jsonb, '{}'::jsonb)::jsonb
        || jsonb_build_object('TypeSelectorFieldRef', 'CIComponentType', 'SubtypeName', t.sub, 'DesignerName', t.designer, 'DisplayFieldRef', 'Name',
            'IsInChangeControl', t.sub IS NOT NULL))::text,
    '2026-01-01 00:00:00', 'Admin', t.sub IS NOT NULL
FROM (VALUES ('FRS_CIComponent#', 'FRS_CIComponent', 'CI Component', NULL), ('FRS_CIComponent#Memory', 'Memory', 'Memory', 'Memory')) AS t(ref, designer, display, sub)
ON CONFLICT (tableref) DO NOTHING;
