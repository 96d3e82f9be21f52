-- 99j-votes.sql: a self-service approver's votes. My Items SubmitVote (services/MyItems.asmx) as User1 answered "Role SelfService
-- does not have rights to update field Status in object BRADALIN_ApprovalVoteTracking#": 05-catalog.sql gives the role view and
-- create there (Rights 3), and both seeded approvals name Admin. The role also updates a vote (Rights 7: Status, Reason,
-- VotedDateTime), and User1 is the approver of the seeded requests 38001 and 38002.
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::text::jsonb, '{Policy,BusinessObjectRights}',
    (definition::text::jsonb #> '{Policy,BusinessObjectRights}') || '{"BRADALIN_ApprovalVoteTracking#":{"Rights":7,"DefaultFieldRights":5}}'::jsonb)::text
WHERE roleid = 'SelfService';

INSERT INTO frs_approvalvotetracking (recid, status, status_valid, duedatetime, parentlink_recid, parentlink_category, approver, approver_valid, createdby, createddatetime)
SELECT 'A7' || lpad(servicereqnumber::text, 30, '0'), 'Pending', 'A5000000000000000000000000000001', timestamp '2027-01-31', recid, 'ServiceReq',
    'User1', '6079D45FF0700CEDB2729BB1B3CD26D9', 'Admin', timestamp '2026-01-01'
FROM servicereq WHERE servicereqnumber IN (38001, 38002)
ON CONFLICT (recid) DO NOTHING;
