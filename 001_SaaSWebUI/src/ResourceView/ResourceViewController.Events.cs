/*
 * Builds the data of a change's resource calendar. The CIs linked to the change become the
 * resources. For each CI, the events are every scheduled change on that CI plus the CI's lockout
 * periods and change windows. getEventList and getCIResource both start from GetChangeCIs, so
 * events and resources follow the same CI list, ordered by CI name. GetCISchedules finds a CI's
 * schedule entries through its relationships, and getScheduleList reads one entry's recurrence
 * fields from the entry table of its recurrence type. Each query opens its own Connection, which
 * is disposed once its results have been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.ResourceView
{
    public partial class ResourceViewController
    {
        private const string ChangeTable = "Change#";
        private const string CITable = "CI#";
        /// <summary>
        /// Relationship from a CI to its changes; both GetChangeCIs and getEventList join through
        /// it.
        /// </summary>
        private const string CIChangeRelationship = "GroupAssociatedChange";
        /// <summary>
        /// Prefix of the schedule entry tables; the recurrence type is appended to it to name the
        /// table to read.
        /// </summary>
        private const string ScheduleTable = "ScheduleEntry#";
        private const string ChangeObjectType = "change";

        // The change's schedule and the schedules of the other changes on the same CIs, one event per CI, and the
        // lockout periods and change windows of those CIs.
        public static string getEventList(string mainFormObjectId, ISessionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            var events = new JSObjectList();
            // Event ids run from 1 across all CIs and all three kinds of event;
            // createResourceEvents takes objId by reference, so it carries on the same count.
            long objId = 1;
            foreach (JSObject ci in GetChangeCIs(mainFormObjectId, context))
            {
                string ciRecId = (string)ci["id"];
                var query = new ObjectQuery(context);
                ObjectTable ciTable = query.AddTable(CITable);
                // Inner join from this CI to its changes, so the opened change itself comes back
                // too and is marked by the current flag below.
                ObjectTable change = query.AddRel2Table(null, CIChangeRelationship, ciTable, QueryJoinKind.Inner);
                ObjectField changeId = query.AddField(change.TableKey, "RecId");
                ObjectField number = query.AddField(change.TableKey, "ChangeNumber");
                ObjectField subject = query.AddField(change.TableKey, "Subject");
                ObjectField start = query.AddField(change.TableKey, "ScheduledStartDate");
                ObjectField end = query.AddField(change.TableKey, "ScheduledEndDate");
                query.AddWhere(r => r.of[ciTable, "RecId"] == ciRecId, false);
                using (query.Connection = new Connection(context))
                {
                    foreach (Record r in query)
                    {
                        // A change lacking either scheduled date cannot be placed on the calendar,
                        // so it is left out rather than reaching the DateTime casts below.
                        if (r.of[start].IsNull() || r.of[end].IsNull())
                        {
                            continue;
                        }

                        // Stored dates are converted to the session's local time before the event
                        // is built.
                        DateTime startDate = DateTimeConversions.ToLocal((DateTime)r.of[start].GetValue(), context, null);
                        DateTime endDate = DateTimeConversions.ToLocal((DateTime)r.of[end].GetValue(), context, null);
                        var es = new EventSchedule
                        {
                            changeRecId = r.of[changeId].GetString(),
                            ciRecId = ciRecId,
                            scheduleName = S._S("Change {0}", r.of[number].GetString()),
                            scheduleDescription = r.of[subject].GetString()
                        };
                        // The id is passed before it is incremented, so the first change event
                        // gets id 1 and the next one 2.
                        JSObject item = createEventObject(es, objId++, ref startDate, ref endDate, ChangeObjectType);
                        item["changeRecId"] = es.changeRecId;
                        // Flags the opened change among the other changes on the same CI; record
                        // ids are compared ignoring case.
                        item["current"] = string.Equals(es.changeRecId, mainFormObjectId, StringComparison.OrdinalIgnoreCase);
                        events.Add(item);
                    }
                }

                // The CI's lockout periods and then its change windows are appended after its
                // change events, continuing the shared id counter.
                createResourceEvents(GetCISchedules(ciRecId, LOCKOUT, context), context, events, ref objId, LOCKOUT);
                createResourceEvents(GetCISchedules(ciRecId, CHANGEWINDOW, context), context, events, ref objId, CHANGEWINDOW);
            }

            // When the change has no CIs, the string form of an empty list is returned rather than
            // an error.
            return events.ToString();
        }

        // The CIs that the change is associated with: the resources of the view.
        public static string getCIResource(string mainFormObjectId, ISessionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            var resources = new JSObjectList();
            // Same CIs, in the same name order, that getEventList walks, each an object with id,
            // name and type.
            resources.AddRange(GetChangeCIs(mainFormObjectId, context));
            return resources.ToString();
        }

        // Reads the recurring schedule entry of a lockout or change window and adds it, filled in, to the list.
        private static void getScheduleList(ISessionContext context, EventSchedule schedule, List<EventSchedule> schedules, string recurrenceType, string objectType)
        {
            if (schedule == null)
                throw new ArgumentNullException(nameof(schedule));

            // Lockout entries carry their id in clRecId and change windows in cwRecId, as
            // GetCISchedules fills them; any objectType other than LOCKOUT reads cwRecId.
            string scheduleId = objectType == LOCKOUT ? schedule.clRecId : schedule.cwRecId;
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(ScheduleTable + recurrenceType, context);
            // With no entry id or no such entry table for the recurrence type, nothing is added
            // and no query is run.
            if (string.IsNullOrEmpty(scheduleId) || table == null)
            {
                return;
            }

            // Only the fields this entry table defines are queried, so the query names no column
            // the table lacks; the value helper below reads the rest as null.
            var fields = new[] { "Name", "StartDate", "StartTime", "EndDate", "EndTime", "NoEndDate", "AllDayEvent", "RecurEvery", "DayNumber", "WeekDay", "WeekNumber", "MonthNumber",
                "UseMethod1", "UseMethod2", "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "TimeZone" }.Where(table.Fields.ContainsKey).ToArray();
            var query = new ObjectQuery(context);
            ObjectTable t = query.AddTable(ScheduleTable + recurrenceType);
            query.AddFields(t.TableKey, fields);
            query.AddWhere(r => r.of[t, "RecId"] == scheduleId);
            using (query.Connection = new Connection(context))
            {
                foreach (Record r in query)
                {
                    // Absent or null fields read as null; flag turns null into false and number
                    // turns it into 0, so a missing RecurEvery gives 0.
                    Func<string, object> value = f => fields.Contains(f) && !r.of[t, f].IsNull() ? r.of[t, f].GetValue() : null;
                    Func<string, bool> flag = f => value(f) != null && Convert.ToBoolean(value(f));
                    Func<string, int> number = f => value(f) == null ? 0 : Convert.ToInt32(value(f));
                    // Fallbacks chain: no StartDate means today's UTC date, no StartTime means the
                    // start date, no EndTime means the start time, and no EndDate below means the
                    // start date.
                    DateTime startDate = value("StartDate") == null ? DateTime.UtcNow.Date : (DateTime)value("StartDate");
                    DateTime startTime = value("StartTime") == null ? startDate : (DateTime)value("StartTime");
                    DateTime endTime = value("EndTime") == null ? startTime : (DateTime)value("EndTime");
                    // A name or description already on the schedule wins over the entry's Name.
                    // Start and end times are rebuilt on the start date with only hour and minute,
                    // so a StartTime of 09:30:15 becomes 09:30:00 on the StartDate's day, whatever
                    // day the time field held. TimeZone is used for both ends.
                    schedules.Add(new EventSchedule
                    {
                        changeRecId = schedule.changeRecId,
                        ciRecId = schedule.ciRecId,
                        clRecId = schedule.clRecId,
                        cwRecId = schedule.cwRecId,
                        ScheduleRecurranceType = recurrenceType,
                        scheduleName = schedule.scheduleName ?? (string)value("Name"),
                        scheduleDescription = schedule.scheduleDescription ?? (string)value("Name"),
                        startDate = startDate,
                        endDate = value("EndDate") == null ? startDate : (DateTime)value("EndDate"),
                        startTime = new DateTime(startDate.Year, startDate.Month, startDate.Day, startTime.Hour, startTime.Minute, 0),
                        endTime = new DateTime(startDate.Year, startDate.Month, startDate.Day, endTime.Hour, endTime.Minute, 0),
                        noEndDate = flag("NoEndDate"),
                        allDayEvent = flag("AllDayEvent"),
                        recurEvery = number("RecurEvery"),
                        dayNumber = number("DayNumber"),
                        weekDay = number("WeekDay"),
                        weekNumber = number("WeekNumber"),
                        monthNumber = number("MonthNumber"),
                        useMethod1 = flag("UseMethod1"),
                        useMethod2 = flag("UseMethod2"),
                        sWeekDay = new ScheduleWeekDay
                        {
                            Sunday = flag("Sunday"), Monday = flag("Monday"), Tuesday = flag("Tuesday"), Wednesday = flag("Wednesday"),
                            Thursday = flag("Thursday"), Friday = flag("Friday"), Saturday = flag("Saturday")
                        },
                        startTimeTimezone = (string)value("TimeZone"),
                        endTimeTimezone = (string)value("TimeZone")
                    });
                }
            }
        }

        /// <summary>
        /// Lists the CIs joined to the given change, ordered by CI name, each as a JSObject with
        /// id, name and type keys.
        /// </summary>
        private static List<JSObject> GetChangeCIs(string changeRecId, ISessionContext context)
        {
            var result = new List<JSObject>();
            var query = new ObjectQuery(context);
            ObjectTable ci = query.AddTable(CITable);
            // When the CI table has no such relationship the join cannot be built, so an empty
            // list is returned and no query runs.
            if (ci.Table.Rel2 == null || !ci.Table.Rel2.ContainsKey(CIChangeRelationship))
            {
                return result;
            }

            ObjectTable change = query.AddRel2Table(null, CIChangeRelationship, ci, QueryJoinKind.Inner);
            query.AddFields(ci.TableKey, "RecId", "Name", "CIType");
            query.AddWhere(r => r.of[change, "RecId"] == changeRecId, false);
            query.AddOrderBy(r => r.of[ci, "Name"]);
            using (query.Connection = new Connection(context))
            {
                foreach (Record r in query)
                {
                    result.Add(new JSObject { { "id", r.of[ci, "RecId"].GetString() }, { "name", r.of[ci, "Name"].GetString() }, { "type", r.of[ci, "CIType"].GetString() } });
                }
            }

            return result;
        }

        // The lockout periods (or change windows) of a CI: schedule entries that the CI is related to by a relationship
        // whose name names them.
        private static List<EventSchedule> GetCISchedules(string ciRecId, string objectType, ISessionContext context)
        {
            var schedules = new List<EventSchedule>();
            ITableMetaData ciMeta = Meta.Readonly.Get<ITableMetaData>(CITable, context);
            // Missing CI metadata or a CI table without relationships gives an empty list.
            if (ciMeta == null || ciMeta.Rel2 == null)
            {
                return schedules;
            }

            // Relationship names are matched after removing underscores and ignoring case, so an
            // objectType of ab would match a key named X_A_B; entries of every matching
            // relationship are collected in turn.
            foreach (string rel2Name in ciMeta.Rel2.Keys.Where(k => k.Replace("_", string.Empty).IndexOf(objectType, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                var query = new ObjectQuery(context);
                ObjectTable ci = query.AddTable(CITable);
                ObjectTable entry = query.AddRel2Table(null, rel2Name, ci, QueryJoinKind.Inner);
                ObjectField id = query.AddField(entry.TableKey, "RecId");
                ObjectField type = query.AddField(entry.TableKey, "ScheduleEntryType");
                ObjectField name = query.AddField(entry.TableKey, "Name");
                query.AddWhere(r => r.of[ci, "RecId"] == ciRecId, false);
                using (query.Connection = new Connection(context))
                {
                    foreach (Record r in query)
                    {
                        // Only the id field that matches objectType is set, which is the one
                        // getScheduleList reads; a null ScheduleEntryType becomes an empty string.
                        schedules.Add(new EventSchedule
                        {
                            ciRecId = ciRecId,
                            clRecId = objectType == LOCKOUT ? r.of[id].GetString() : null,
                            cwRecId = objectType == CHANGEWINDOW ? r.of[id].GetString() : null,
                            ScheduleRecurranceType = r.of[type].GetString() ?? string.Empty,
                            scheduleName = r.of[name].GetString()
                        });
                    }
                }
            }

            return schedules;
        }
    }
}
