-- 99q-gbukey.sql: the tenant's internal services employee, InternalServices, in the Admin role: the API key that the generic
-- bulk upload makes for its scheduled pipelines (GenericBulkUploadController.InsertGBUApiKey, group GBU) names this employee
-- by its RecId, and the pipeline's workflow calls ExecutePipelineWithAuth with that key. Without the employee the key signs
-- no one in ("Failed to initialize with API keys.", and "No role found for the user!" without the role). It has no password.
INSERT INTO profile (recid, createddatetime, createdby, lastmoddatetime, lastmodby, profiletype, loginid, displayname, firstname, lastname,
    status, disabled, storeisactive, isnameduser, isinternalauth, isexternalauth, loginattemptcount, status_valid)
VALUES ('FB884D18F7B746A0992880F2DFFE749C', '2026-01-01 00:00:00', 'Admin', '2026-01-01 00:00:00', 'Admin', 'Employee', 'InternalServices',
    'Internal Services', 'Internal', 'Services', 'Active', false, true, false, false, false, 0, '1CE29BA6EB3A4D860170D7E7D5344294')
ON CONFLICT (recid) DO NOTHING;
INSERT INTO frs_def_role_assignment (recid, sourceid, targetid, createddatetime, createdby, lastmoddatetime, lastmodby)
VALUES ('9A0E5C3B7D2F4E6A8B1C0D9E8F7A6B51', 'FB884D18F7B746A0992880F2DFFE749C', 'D149B850534BFFD441FCD63F40BD66F5', '2026-01-01 00:00:00',
    'Admin', '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (recid) DO NOTHING;
