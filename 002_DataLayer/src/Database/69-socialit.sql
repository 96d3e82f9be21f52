-- Social IT helper (69-socialit.sql, after 25-reports2.sql's SocialFeeds table).
-- ParentSocialFeedsView: the conversations (feeds that comment on none) with their number of comments and the time of
-- their newest post, which FeedController (GetParentFeedsListByFilter, GetParentFeedsByIds) lists and pages by.
CREATE OR REPLACE VIEW parentsocialfeedsview AS
SELECT p.recid, p.createddatetime, p.createdby, p.lastmoddatetime, p.lastmodby, p.message, p.visibility, p.parentrecid,
    p.postedbyid, p.posteddatetime, p.parentlink_recid, p.parentlink_category,
    greatest(p.posteddatetime, max(c.posteddatetime)) AS latestposteddatetime, count(c.recid)::integer AS commentscnt
FROM socialfeeds p LEFT JOIN socialfeeds c ON c.parentrecid = p.recid
WHERE coalesce(p.parentrecid, '') = ''
GROUP BY p.recid;

-- GetFilteredParentFeeds(search condition, login, my-teams login): the conversations of the view whose message or a
-- comment matches the full-text search condition (as CONTAINS, 01-compat.sql), that the login started or commented on,
-- and that are visible to the team ("Virtual:Team:<team>") of the my-teams login; a null argument does not filter.
CREATE OR REPLACE FUNCTION getfilteredparentfeeds(search citext, bylogin citext, myteamslogin citext)
RETURNS SETOF parentsocialfeedsview LANGUAGE sql STABLE AS $$
SELECT v.* FROM parentsocialfeedsview v
WHERE (search IS NULL OR EXISTS (SELECT 1 FROM socialfeeds f WHERE (f.recid = v.recid OR f.parentrecid = v.recid)
        AND tsql_fulltext_match(f.message, search, true)))
  AND (bylogin IS NULL OR EXISTS (SELECT 1 FROM socialfeeds f WHERE (f.recid = v.recid OR f.parentrecid = v.recid)
        AND f.postedbyid = bylogin))
  AND (myteamslogin IS NULL OR EXISTS (SELECT 1 FROM profile e, regexp_split_to_table(trim(both '[]' FROM v.visibility), ',') AS i
        WHERE e.loginid = myteamslogin AND coalesce(e.team, '') <> '' AND lower(trim(both '" ' FROM i)) = lower('Virtual:Team:' || e.team)))
$$;

-- The employee's profile photo and what the Social IT profile shows with it (UploadProfilePhotoHandler,
-- DownloadProfilePhotoHandler, FeedController.ReadProfiles and UpdateUserPicture read and write them on the Employee):
-- the photo as a binary (Blob) field, its file name, the second phone and the personal information; the photo revision
-- column is 25-reports2.sql's, its field is added here.
ALTER TABLE profile ADD COLUMN IF NOT EXISTS employeephoto bytea, ADD COLUMN IF NOT EXISTS employeephotoname citext,
    ADD COLUMN IF NOT EXISTS phone2 citext, ADD COLUMN IF NOT EXISTS employeeinformation citext;
UPDATE frs_def_tables SET definition = jsonb_set(definition::jsonb, '{Fields}', (definition::jsonb -> 'Fields') || (
    SELECT jsonb_object_agg(n, jsonb_build_object('FieldName', n, 'DataType', t, 'Length', l, 'Scale', 0, 'Nullable', true,
        'Stored', true, 'System', false, 'IsLocalizable', false, 'DisplayName', d, 'Unique', false, 'DesignerName', n,
        'CommonlySearched', false, 'HideFromUI', false, 'IsInternal', false, 'IsBradalinOwned', false, 'IsFrsOwned', false,
        'FieldType', 0, 'IsContractField', false, 'ComputeHash', false, 'IsCommonlyUsed', false))
    FROM (VALUES ('EmployeePhoto', 'Blob', 0, 'Employee Photo'), ('EmployeePhotoName', 'Text', 254, 'Employee Photo Name'),
                 ('EmployeePhotoRevision', 'Integer', 0, 'Employee Photo Revision'), ('Phone2', 'Text', 50, 'Phone 2'),
                 ('EmployeeInformation', 'Text', 4000, 'Employee Information')) AS f (n, t, l, d)))::text
WHERE tableref IN ('Profile#', 'Profile#Employee');
