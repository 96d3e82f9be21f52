-- 99x-mysubs.sql: the join Soffr of the catalog grid WebUI.Subscriptions (99c-catalog4.sql), which
-- ServiceSubscription.asmx/GetMySubscriptions filters on (Soffr.ProfileLink_RecID is the signed-in user): the requests made
-- through the subscription Sub, so a user's subscriptions are those the user has requested through.
UPDATE frs_def_grids SET definition = jsonb_set(definition::jsonb, '{Joins}', definition::jsonb->'Joins'
    || jsonb_build_array(catalog4_join('Soffr', 'ServiceReq#', 0, 'RecId', 'SubscriptionLink_RecID') || '{"LeftTableKey":"Sub"}'::jsonb))::text
WHERE name = 'WebUI.Subscriptions';
