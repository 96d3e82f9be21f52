-- 48-ipcm2.sql: what IPCMService's certificate, WiFi and contract sync methods read (Services/IPCMServiceController.Reports.cs).
-- The tenant's certificates (BRADALINCertificate): a file with its password, category and expiry, found by its CertificateID.
CREATE TABLE IF NOT EXISTS frs_certificate (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    readonly boolean,
    certificateid citext,
    certificatepassword citext,
    certificatecategory citext,
    certificateexpirationdate timestamp,
    certificate bytea,
    certificate_filename citext,
    certificate_filetype citext
);
INSERT INTO frs_certificate (recid, createdby, createddatetime, lastmodby, lastmoddatetime, readonly, certificateid, certificatepassword,
    certificatecategory, certificateexpirationdate, certificate, certificate_filename, certificate_filetype) VALUES
    ('48000000000000000000000000000C01', 'Admin', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', false, 'MobileMdm', 'Mdm#1234',
     'Device', '2028-06-30 00:00:00', '\x3082010a'::bytea, 'mobilemdm.pfx', 'pfx')
ON CONFLICT (recid) DO NOTHING;

-- the WiFi networks of a settings record (its RecId in ParentLink_RecID), handed to devices with their password and encryption
CREATE TABLE IF NOT EXISTS frs_wificonfiguration (
    recid citext PRIMARY KEY,
    parentlink_recid citext,
    networkname citext,
    password citext,
    encryption citext
);
INSERT INTO frs_wificonfiguration (recid, parentlink_recid, networkname, password, encryption) VALUES
    ('480000000000000000000000000000A1', '480000000000000000000000000000B1', 'Office', 'Office#1234', 'WPA2'),
    ('480000000000000000000000000000A2', '480000000000000000000000000000B1', 'Guests', 'Guest#1234', 'WPA'),
    ('480000000000000000000000000000A3', '480000000000000000000000000000B2', 'Lab', 'Lab#1234', 'WEP')
ON CONFLICT (recid) DO NOTHING;

-- contracts (CI#Contract) and their line items, which the contract sync sends to SpendIntelligence's service bus queue
ALTER TABLE ci
    ADD COLUMN IF NOT EXISTS directoryfullpath citext,
    ADD COLUMN IF NOT EXISTS expirydate timestamp,
    ADD COLUMN IF NOT EXISTS externalid citext,
    ADD COLUMN IF NOT EXISTS internalid citext,
    ADD COLUMN IF NOT EXISTS datesigned timestamp,
    ADD COLUMN IF NOT EXISTS vendor citext,
    ADD COLUMN IF NOT EXISTS terminationnoticedays int,
    ADD COLUMN IF NOT EXISTS governinglaw citext;
INSERT INTO ci (recid, createddatetime, createdby, citype, name, status, directoryfullpath, expirydate, externalid, internalid,
    datesigned, vendor, terminationnoticedays, governinglaw) VALUES
    ('480000000000000000000000000000D1', '2026-01-01 00:00:00', 'Admin', 'Contract', 'Office suite agreement', 'Active', 'Contracts/Software',
     '2027-12-31 00:00:00', 'EXT-4801', 'INT-4801', '2026-01-15 00:00:00', 'Contoso', 60, 'Delaware')
ON CONFLICT (recid) DO NOTHING;
CREATE TABLE IF NOT EXISTS contractlineitem (
    recid citext PRIMARY KEY,
    contractrecid citext,
    lineitemtype citext,
    purchasedate timestamp,
    quantity int,
    suppliersku citext,
    initialunitcost numeric(18, 2),
    initialunitcost_currency citext,
    initialtotalcost numeric(18, 2),
    initialtotalcost_currency citext,
    softwareversion citext,
    softwaremanufacturer citext,
    effectivedate timestamp,
    enddate timestamp,
    licensemetrictype citext,
    entitlementdetail citext,
    entitlementtype citext,
    softwaretitle citext,
    softwareedition citext,
    organizationalunit citext,
    lcmuniqueid citext
);
INSERT INTO contractlineitem (recid, contractrecid, lineitemtype, purchasedate, quantity, suppliersku, initialunitcost, initialunitcost_currency,
    initialtotalcost, initialtotalcost_currency, softwareversion, softwaremanufacturer, effectivedate, enddate, licensemetrictype,
    entitlementdetail, entitlementtype, softwaretitle, softwareedition, organizationalunit, lcmuniqueid) VALUES
    ('480000000000000000000000000000E1', '480000000000000000000000000000D1', 'Software', '2026-01-15 00:00:00', 25, 'OFF-STD-25', 120.00, 'USD',
     3000.00, 'USD', '2026', 'Contoso', '2026-02-01 00:00:00', '2027-12-31 00:00:00', 'Per User', 'Standard seats', 'Subscription',
     'Office', 'Standard', 'IT', 'LCM-4801')
ON CONFLICT (recid) DO NOTHING;

-- a saved report that the report designer has taken for editing is locked until IPCMService.UnlockReport frees it
ALTER TABLE frs_def_reports ADD COLUMN IF NOT EXISTS islocked boolean;
INSERT INTO frs_def_reports (id, name, displayname, islocked) VALUES ('480000000000000000000000000000F1', 'ContractRenewals', 'Contract renewals', true)
ON CONFLICT (id) DO NOTHING;
