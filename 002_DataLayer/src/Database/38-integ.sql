-- Vendor orders and the Neurons client registration of an on-premise tenant.
-- Vendor orders (RestAPI/Handlers/VendorIntegrationHandler: api/rest/VendorIntegrations/*): the vendor's settings, the
-- purchase orders of a requisition with their line items, the orders sent to the vendor, and the stored procedures the
-- handler calls by name.
CREATE TABLE IF NOT EXISTS vendorintegrationconfig (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    readonly boolean DEFAULT false,
    customerid citext,
    customername citext,
    clientid citext,
    clientsecret citext,
    tokenurl citext,
    orderapiurl citext,
    vendorname citext,
    address1 citext,
    address2 citext,
    street citext,
    city citext,
    state_category citext,
    state_recid citext,
    country_category citext,
    country_recid citext,
    postalcode citext
);

CREATE TABLE IF NOT EXISTS purchaseorder (
    recid citext PRIMARY KEY,
    ponumber citext,
    requisitionnumber citext,
    status citext,
    currency citext,
    poamount numeric(19,4),
    vendor citext,
    datesubmitted timestamp
);
CREATE TABLE IF NOT EXISTS purchaseorderlineitem (
    recid citext PRIMARY KEY,
    parentlink_recid citext,
    servicereqnumber integer,
    itemname citext,
    itemmodel citext,
    partnumber citext,
    assetsubtype citext,
    quantity integer,
    costperunit numeric(19,4)
);
-- the purchase order a request was ordered under (UpdatePurchaseOrderAndServiceRequestLink)
ALTER TABLE servicereq ADD COLUMN IF NOT EXISTS purchaseorderlink_recid citext, ADD COLUMN IF NOT EXISTS purchaseorderlink_category citext;
ALTER TABLE journal ADD COLUMN IF NOT EXISTS source citext;

CREATE TABLE IF NOT EXISTS vendororderrequests (
    ponumber citext,
    srnumber citext,
    vendor citext,
    currencycode citext,
    orderamount citext,
    orderdate timestamp,
    status citext,
    errordescription citext,
    vendorreferencenumber citext,
    lastmoddatetime timestamp,
    PRIMARY KEY (ponumber, srnumber)
);

-- one row a line item of the requisition's purchase orders, with its request and the requester's name
CREATE FUNCTION sp_get_sr_po_lineitems_details("requisitionNumber" text)
RETURNS TABLE (datesubmitted text, ponumber text, requisitionnumber text, postatus text, currency text, poamount text, vendor text,
    srno text, firstname text, lastname text, costperunit text, assetsubtype text, itemname text, itemmodel text, partnumber text, quantity text)
LANGUAGE sql STABLE AS $$
    SELECT to_char(po.datesubmitted, 'YYYY-MM-DD HH24:MI:SS'), po.ponumber::text, po.requisitionnumber::text, po.status::text, po.currency::text,
        po.poamount::text, po.vendor::text, li.servicereqnumber::text, p.firstname::text, p.lastname::text, li.costperunit::text,
        li.assetsubtype::text, li.itemname::text, li.itemmodel::text, li.partnumber::text, li.quantity::text
    FROM purchaseorder po
    JOIN purchaseorderlineitem li ON li.parentlink_recid = po.recid
    LEFT JOIN servicereq s ON s.servicereqnumber = li.servicereqnumber
    LEFT JOIN profile p ON p.recid = s.profilelink_recid
    WHERE po.requisitionnumber = $1
    ORDER BY po.ponumber, li.recid
$$;

CREATE FUNCTION sp_upsert_vendor_requests(currencycode text, orderamount text, orderdate text, ponumber text, srnumber text, status text,
    errordescription text, vendor text, vendorreferencenumber text) RETURNS void LANGUAGE sql AS $$
    INSERT INTO vendororderrequests AS v (ponumber, srnumber, vendor, currencycode, orderamount, orderdate, status, errordescription, vendorreferencenumber, lastmoddatetime)
    VALUES ($4, $5, $8, $1, $2, $3::timestamp, $6, $7, $9, getutcdate())
    ON CONFLICT (ponumber, srnumber) DO UPDATE SET vendor = $8, currencycode = $1, orderamount = $2, orderdate = $3::timestamp,
        status = $6, errordescription = $7, vendorreferencenumber = coalesce($9, v.vendorreferencenumber), lastmoddatetime = getutcdate()
$$;

-- a note on the request that the order was placed
CREATE FUNCTION update_journal_with_vendor_response(srno text, journaltext text, "journalCategory" text, journalsource text, recid text, createdby text)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO journal (recid, category, subject, notesbody, source, parentlink_recid, parentlink_category, createdby, createddatetime, lastmodby, lastmoddatetime)
    SELECT upper($5), $3, 'Vendor order', $2, $4, s.recid, 'ServiceReq', $6, getutcdate(), $6, getutcdate()
    FROM servicereq s WHERE s.servicereqnumber::text = $1
$$;

-- two asset requests of User1 and one requisition of two purchase orders for them; the second request names no address
INSERT INTO servicereq (recid, createddatetime, createdby, lastmoddatetime, lastmodby, servicereqnumber, subject, status, service, owner, ownerteam, profilelink, profilelink_recid, profilelink_category, customerdisplayname) VALUES
    ('38A0000000000000000000000000A001', '2026-02-01 09:00:00', 'User1', '2026-02-01 09:00:00', 'User1', 38001, 'Laptop and dock', 'Submitted', 'Hardware Request', 'Admin', 'Service Desk', 'User One', '6079D45FF0700CEDB2729BB1B3CD26D9', 'Employee', 'User One'),
    ('38A0000000000000000000000000A002', '2026-02-01 09:05:00', 'User1', '2026-02-01 09:05:00', 'User1', 38002, 'Monitor', 'Submitted', 'Hardware Request', 'Admin', 'Service Desk', 'User One', '6079D45FF0700CEDB2729BB1B3CD26D9', 'Employee', 'User One')
ON CONFLICT DO NOTHING;
INSERT INTO servicereqparam (recid, parentlink_recid, parentlink_category, parametername, parametervalue, sequencenum) VALUES
    ('38B0000000000000000000000000B001', '38A0000000000000000000000000A001', 'ServiceReq', 'IsDelivertoOffice', 'false', 1),
    ('38B0000000000000000000000000B002', '38A0000000000000000000000000A001', 'ServiceReq', 'AddressLine1', '12 Harbour Road', 2),
    ('38B0000000000000000000000000B003', '38A0000000000000000000000000A001', 'ServiceReq', 'AddressLine2', 'Floor 3', 3),
    ('38B0000000000000000000000000B004', '38A0000000000000000000000000A001', 'ServiceReq', 'AddressCity', 'Hamburg', 4),
    ('38B0000000000000000000000000B005', '38A0000000000000000000000000A001', 'ServiceReq', 'State', 'HH', 5),
    ('38B0000000000000000000000000B006', '38A0000000000000000000000000A001', 'ServiceReq', 'AddressPostalCode', '20457', 6),
    ('38B0000000000000000000000000B007', '38A0000000000000000000000000A001', 'ServiceReq', 'AddressCountry', 'Germany', 7),
    ('38B0000000000000000000000000B008', '38A0000000000000000000000000A002', 'ServiceReq', 'IsDelivertoOffice', 'false', 1)
ON CONFLICT DO NOTHING;
INSERT INTO purchaseorder (recid, ponumber, requisitionnumber, status, currency, poamount, vendor, datesubmitted) VALUES
    ('38C0000000000000000000000000C001', 'PO-38001', 'REQ-38001', 'Approved', 'EUR', 1530, 'CDW', '2026-02-02 10:00:00'),
    ('38C0000000000000000000000000C002', 'PO-38002', 'REQ-38002', 'Approved', 'EUR', 240, 'CDW', '2026-02-02 10:30:00')
ON CONFLICT DO NOTHING;
INSERT INTO purchaseorderlineitem (recid, parentlink_recid, servicereqnumber, itemname, itemmodel, partnumber, assetsubtype, quantity, costperunit) VALUES
    ('38D0000000000000000000000000D001', '38C0000000000000000000000000C001', 38001, 'Laptop', 'Latitude 7440', 'CDW-7440', 'Laptop', 1, 1350),
    ('38D0000000000000000000000000D002', '38C0000000000000000000000000C001', 38001, 'Dock', 'WD19S', 'CDW-WD19S', 'Dock', 2, 90),
    ('38D0000000000000000000000000D003', '38C0000000000000000000000000C002', 38002, 'Monitor', 'P2423', 'CDW-P2423', 'Monitor', 1, 240)
ON CONFLICT DO NOTHING;

-- the tenant's client registration at the Neurons identity provider (RestAPI/Handlers/NeuronsDeviceRegistrationHandler,
-- BrideRa TokenRequestManagerBase): the device code of api/rest/NeuronsIntegration/RegisterDevice and the tokens (encrypted
-- by the tenant) of CreateToken and RefreshToken; here the identity stand-in of stubs/NeuronsIdentity on the README's start
CREATE TABLE IF NOT EXISTS clientregistration (
    recid citext PRIMARY KEY,
    name citext,
    clientid citext,
    clientsecret citext,
    isonpremise boolean DEFAULT true,
    devicecode citext,
    usercode citext,
    verificationurl citext,
    clientregistrationurl citext,
    scope citext,
    jwtgranttype citext,
    refreshtokengranttype citext,
    refreshtokencreationtime timestamp,
    jwt citext,
    refreshtoken citext
);
INSERT INTO clientregistration (recid, name, clientid, isonpremise, clientregistrationurl, scope) VALUES
    ('38E0000000000000000000000000E001', 'Neurons', 'ism-onprem', true, 'http://127.0.0.1:8080/NeuronsIdentityStandIn/connect/token', 'eventstore.write')
ON CONFLICT DO NOTHING;

-- external channel (GitHub) configurations of the tenant (RestAPI ExternalIntegrationHandler, ExternalIntegrationService:
-- api/rest/externalconfigurations/postgithubconfigurations): the repository a configuration is for, and its whole payload
CREATE TABLE IF NOT EXISTS dallelix_externalintegrationconfiguration (
    recid citext PRIMARY KEY,
    configid citext,
    name citext,
    externalchannel citext,
    subaccount citext,
    repositoryowner citext,
    repositoryname citext,
    configuration citext,
    tenantpat citext,
    externalid citext,
    objectdefinitionid citext,
    sharedobjectid citext,
    configuration_applications citext
);

-- the push notification token of a registered mobile device (ServiceAPI ViewData RegisterForPushNotification,
-- UnregisterPushNotifications)
ALTER TABLE dallelix_mobiledeviceregistration ADD COLUMN IF NOT EXISTS dallelix_notificationtoken citext;
