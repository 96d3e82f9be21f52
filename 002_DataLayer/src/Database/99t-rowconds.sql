-- 99t-rowconds.sql: the self-service role's row conditions. Its policy has none (03-metadata.sql), so My Items
-- GetRecent (services/MyItems.asmx) listed User1 the My Items of Admin, and SubmitVote (which 99j-votes.sql lets the role
-- update) took User1's vote on an approval whose approver is Admin. The data layer adds a business object's row condition
-- to every query of the object and checks it on every update (RowConditionQuery): a My Item is the signed-in user's when
-- its Owner is the user's LoginID, a vote when its Approver is. Kind 3 (UserAssociatedList) compares RowFieldRef with the
-- signed-in user's own AssociatedFieldName (no AssociatedRelKey), with no expression function, which the role editor
-- (AppDesignRoleController.ParseExpressionRowCondition) would refuse when the role is saved again; Permission 2 allows read
-- and write. MyItemsController reads the FRS_ objects and updates the vote through BRADALIN_ApprovalVoteTracking#, the
-- free-text search goes through BRADALIN_MyItem#.
UPDATE frs_def_role_policy
SET definition = jsonb_set(definition::text::jsonb, '{Policy,BusinessObjectRowConditions}',
    coalesce(definition::text::jsonb #> '{Policy,BusinessObjectRowConditions}', '{}'::jsonb) || jsonb_build_object(
        'FRS_MyItem#', jsonb_build_object('Kind', 3, 'Permission', 2, 'Not', false, 'AssociatedRelKey', '', 'AssociatedFieldName', 'LoginID', 'RowFieldRef', 'Owner'),
        'BRADALIN_MyItem#', jsonb_build_object('Kind', 3, 'Permission', 2, 'Not', false, 'AssociatedRelKey', '', 'AssociatedFieldName', 'LoginID', 'RowFieldRef', 'Owner'),
        'FRS_ApprovalVoteTracking#', jsonb_build_object('Kind', 3, 'Permission', 2, 'Not', false, 'AssociatedRelKey', '', 'AssociatedFieldName', 'LoginID', 'RowFieldRef', 'Approver'),
        'BRADALIN_ApprovalVoteTracking#', jsonb_build_object('Kind', 3, 'Permission', 2, 'Not', false, 'AssociatedRelKey', '', 'AssociatedFieldName', 'LoginID', 'RowFieldRef', 'Approver')))::text
WHERE roleid = 'SelfService';
