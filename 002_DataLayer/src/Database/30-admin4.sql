-- Application setup and REST client configuration data of the tenant database, loaded by tools/db/db.sh after the
-- earlier files. Strings are citext.

-- the services provided of the setup wizard (AdminUI/Controllers/ApplicationSetup/SetupItems.cs ServiceProvided):
-- a service CI's default hours of operation and type of service, each with its validation link
ALTER TABLE ci ADD COLUMN IF NOT EXISTS defaulthop citext, ADD COLUMN IF NOT EXISTS defaulthop_valid citext,
    ADD COLUMN IF NOT EXISTS typeofservice citext, ADD COLUMN IF NOT EXISTS typeofservice_valid citext;
UPDATE frs_def_tables t SET definition = (
    SELECT jsonb_set(t.definition::jsonb, '{Fields}', (t.definition::jsonb -> 'Fields') || jsonb_object_agg(f.name,
        (t.definition::jsonb -> 'Fields' -> 'Description') || jsonb_build_object('FieldName', f.name, 'DisplayName', f.label,
            'DesignerName', f.name, 'Length', f.len)))
    FROM (VALUES ('DefaultHOP', 'Default Hours of Operation', 100), ('DefaultHOP_Valid', 'DefaultHOP_Valid', 32),
                 ('TypeOfService', 'Type of Service', 100), ('TypeOfService_Valid', 'TypeOfService_Valid', 32)) AS f(name, label, len)
)::text
WHERE t.tableref IN ('CI#', 'CI#Computer', 'CI#Service') AND t.definition NOT LIKE '%"DefaultHOP"%';

-- the org units of the setup wizard (AppSetup/Services/AppSetupWizard.asmx.cs GetOrgUnits): owner, type and cost centre
ALTER TABLE organizationalunit ADD COLUMN IF NOT EXISTS owner citext, ADD COLUMN IF NOT EXISTS typeoforganizationalunit citext,
    ADD COLUMN IF NOT EXISTS costcenter citext;
UPDATE frs_def_tables t SET definition = (
    SELECT jsonb_set(t.definition::jsonb, '{Fields}', (t.definition::jsonb -> 'Fields') || jsonb_object_agg(f.name,
        (t.definition::jsonb -> 'Fields' -> 'Description') || jsonb_build_object('FieldName', f.name, 'DisplayName', f.label,
            'DesignerName', f.name, 'Length', 100)))
    FROM (VALUES ('Owner', 'Owner'), ('TypeofOrganizationalUnit', 'Type of Organizational Unit'),
                 ('CostCenter', 'Cost Center')) AS f(name, label)
)::text
WHERE t.tableref = 'OrganizationalUnit#' AND t.definition NOT LIKE '%"CostCenter"%';

-- countries and states of addresses (RestAPI/Handlers/LocationHandler.cs reads these tables by name)
CREATE TABLE IF NOT EXISTS addresscountry (
    recid citext PRIMARY KEY,
    countrylong citext,
    countryshort citext
);
CREATE TABLE IF NOT EXISTS addressstate (
    recid citext PRIMARY KEY,
    country citext,
    statelong citext,
    stateshort citext
);
INSERT INTO addresscountry (recid, countrylong, countryshort) VALUES
    ('5D8C4F0E2B7A4C11A2E1D6B7C8F90A01', 'Germany', 'DE'),
    ('5D8C4F0E2B7A4C11A2E1D6B7C8F90A02', 'United States', 'US')
ON CONFLICT DO NOTHING;
INSERT INTO addressstate (recid, country, statelong, stateshort) VALUES
    ('6E9D5A1F3C8B4D22B3F2E7C8D9A01B01', 'United States', 'California', 'CA'),
    ('6E9D5A1F3C8B4D22B3F2E7C8D9A01B02', 'United States', 'Texas', 'TX'),
    ('6E9D5A1F3C8B4D22B3F2E7C8D9A01B03', 'Germany', 'Bavaria', 'BY')
ON CONFLICT DO NOTHING;

-- the tenant's languages besides English (LocalizationUtils.GetApplicationLanguages reads bradalin_def_Languages): German
-- and French, whose language packs the farm offers (web.config AvailableLanguages)
INSERT INTO frs_def_languages (recid, culture, displayname, languagepack)
SELECT v.recid, v.culture, v.displayname, v.languagepack
FROM (VALUES ('4E1A7C3B9D5F4A2C8E6B0D1F3A5C7E01', 'de-DE', 'Deutsch (Deutschland)', 'de-DE'),
             ('4E1A7C3B9D5F4A2C8E6B0D1F3A5C7E02', 'fr-FR', 'Français (France)', 'fr-FR')) AS v(recid, culture, displayname, languagepack)
WHERE NOT EXISTS (SELECT 1 FROM frs_def_languages l WHERE l.culture = v.culture);

-- dynamic styles of the branding designer (AdminUI/Controllers/DynamicStyleController.cs reads and writes
-- Bradalin_def_styles by name; css/dynamic/DynamicStyleGenerator.ashx writes them out as CSS)
CREATE TABLE IF NOT EXISTS frs_def_styles (
    name citext PRIMARY KEY,
    description citext,
    selectorformat citext,
    definition citext,
    lastmodified timestamp DEFAULT now(),
    modifiedby citext,
    isbradalinowned boolean DEFAULT false,
    purpose integer DEFAULT 0,
    mediaquery citext
);
CREATE OR REPLACE VIEW bradalin_def_styles AS SELECT * FROM frs_def_styles;
