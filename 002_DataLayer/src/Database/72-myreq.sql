-- 72-myreq.sql: the self-service grid MyServiceRequests (05-catalog.sql) that ServiceSubscription.GetMyRequests lists keeps
-- to the signed-in user's requests: its condition is ProfileLink_RecID = $(CurrentUserRecId()), the requester link that
-- SubmitRequest writes and that GetMyRequests' org-unit join reads.
UPDATE frs_def_grids
SET definition = (definition::text::jsonb || '{"Condition":{"Tree":{"Left":{"FieldIndex":0,"Details":{"Container":null,"Selector":"ProfileLink_RecID","SubSelector":null,"Qualifiers":[],"IsObjectSelector":false,"Kind":39},"Kind":17},"Op":1,"Right":{"FunctionName":"CurrentUserRecId","Arguments":[],"IsMethod":false,"Kind":20},"Kind":3},"FieldRefs":["ProfileLink_RecID"],"Source":"$(ProfileLink_RecID = CurrentUserRecId())","Name":null,"Description":null,"IsFullExpression":true,"ValidationStatus":0}}'::jsonb)::text
WHERE name = 'MyServiceRequests';
