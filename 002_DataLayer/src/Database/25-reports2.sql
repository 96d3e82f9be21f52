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
