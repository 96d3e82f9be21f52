-- Calendar metadata of the tenant database, loaded by tools/db/db.sh after the earlier files: the calendars that the
-- designer saves (AppDesign.asmx SaveCalendar, Frs_def_calendar: CalendarName, TableRef, Definition as
-- MetadataValidation/CheckExpressions.cs reads them) and that Handlers/ChangeCalendarHandler shows.
CREATE TABLE IF NOT EXISTS frs_def_calendar (
    calendarname citext PRIMARY KEY,
    tableref citext,
    definition citext NOT NULL,
    lastmodified timestamp NOT NULL DEFAULT now(),
    modifiedby citext,
    createdby citext
);
CREATE OR REPLACE VIEW bradalin_def_calendar AS SELECT * FROM frs_def_calendar;

-- the second seeded change gets its schedule
UPDATE change SET scheduledstartdate = '2026-02-03 08:00:00', scheduledenddate = '2026-02-04 18:00:00'
WHERE changenumber = 30002 AND scheduledstartdate IS NULL;

-- the tenant's EPM remote-control connection (RestAPI/Helpers/RemoteControlHelper.cs reads the table RemoteControl by
-- name): the account, its password encrypted with the tenant's key (the configuration stand-in's StandIn.EncryptionKey),
-- the EPM core and its token and remote-control URLs, here the EPM stand-in of stubs/EpmRemoteControl on the README's start
CREATE TABLE IF NOT EXISTS remotecontrol (
    recid citext PRIMARY KEY,
    username citext,
    password citext,
    epmcore citext,
    jwttokenurl citext,
    sendencryptedcredentials boolean DEFAULT false,
    remotecontrolurl1 citext
);
INSERT INTO remotecontrol (recid, username, password, epmcore, jwttokenurl, remotecontrolurl1)
VALUES ('9A3B7C1D5E2F4A6B8C0D1E2F3A4B5C6D', 'rcadmin', 'r/o1xoknUG7MvLScWKwd3g==', 'epm-core-1',
        'http://127.0.0.1:8080/EpmStandIn/jwt', 'https://epm-core-1.example.test/remotecontrol/')
ON CONFLICT DO NOTHING;

-- Social IT feeds (SocialIT/FeedController, FeedExtensions, 011_HEAT ServiceHelpers/SocialIT/FeedHelper read and write the
-- table SocialFeeds by name): a message, its poster and time, its visibility, the feed it comments on (ParentRecId) and
-- the record it is about (ParentLink)
CREATE TABLE IF NOT EXISTS socialfeeds (
    recid citext PRIMARY KEY,
    createddatetime timestamp,
    createdby citext,
    lastmoddatetime timestamp,
    lastmodby citext,
    message citext,
    visibility citext,
    parentrecid citext,
    postedbyid citext,
    posteddatetime timestamp,
    parentlink_recid citext,
    parentlink_category citext
);
-- the revision of an employee's profile photo, which the feeds show with the poster's name
ALTER TABLE profile ADD COLUMN IF NOT EXISTS employeephotorevision smallint DEFAULT 0;
