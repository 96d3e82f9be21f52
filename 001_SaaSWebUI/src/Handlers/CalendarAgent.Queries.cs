/*
 * Builds the data-layer queries behind the calendar handlers and turns their records into event
 * JSON. Each method resolves the calendar metadata and gets a base query plus a table map from
 * PrepareQuery. It then reads the calendar table's key from the entry under the empty tag and adds
 * its own conditions: a date range, one object's primary key, or a parent link. Records are turned
 * into event objects by CreateEventJsObjectFromRecord, so the single body text and the event lists
 * are built the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.handlers
{
    public static partial class CalendarAgent
    {
        /// <summary>
        /// The query of the calendar's objects in the requested date range and filters; tables maps the relationship tag ("" for the calendar's table) to its query table.
        /// </summary>
        private static ObjectQuery CreateLoadEventQuery(HttpContext context, ISessionContext sessionContext, out Dictionary<string, ObjectTable> tables)
        {
            // The calendar is named by the request parameter calendarNameParam. The query is
            // returned without a connection, so the caller gives it one and runs it.
            var calendar = Meta.Readonly.Get<ICalendarMetaData>(context.Request[calendarNameParam], sessionContext);
            var query = PrepareQuery(calendar, sessionContext, out tables);
            // PrepareQuery must register the calendar's own table under the empty tag; otherwise
            // the dictionary lookup throws KeyNotFoundException.
            var tableKey = tables[string.Empty].TableKey;

            // the events that overlap the requested days: starting before the range ends, ending (or, without an end,
            // starting) after it begins
            DateTime day;
            // Days are parsed with the invariant culture, whatever the server's culture. A missing
            // or unparsable startDay adds no lower bound.
            if (DateTime.TryParse(context.Request["startDay"], CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                // The start of the day is converted to UTC through the session before it is
                // compared with stored dates.
                var rangeStart = day.ToUtc(sessionContext);
                query.AddWhere(r => r.of[tableKey, calendar.EndDateFieldRef] >= rangeStart
                    || (r.of[tableKey, calendar.EndDateFieldRef] == null && r.of[tableKey, calendar.StartDateFieldRef] >= rangeStart));
            }
            if (DateTime.TryParse(context.Request["endDay"], CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                // One day is added so the end day counts in full. An endDay of day D gives a bound
                // of the midnight that ends D, so events starting late on D are still loaded.
                var rangeEnd = day.AddDays(1).ToUtc(sessionContext);
                query.AddWhere(r => r.of[tableKey, calendar.StartDateFieldRef] < rangeEnd);
            }
            else
            {
                // Without an end day there is no upper bound, but events that have no start date
                // are still left out.
                query.AddWhere(r => r.of[tableKey, calendar.StartDateFieldRef] != null);
            }

            return query;
        }

        /// <summary>
        /// The calendar body text of the object with the event moved to the given start and end.
        /// </summary>
        private static string GetBody(string objectId, ICalendarMetaData calendar, ITableMetaData calendarTable, string startDate, string endDate)
        {
            // The session is built from HttpContext.Current rather than passed in, so this works
            // only inside a web request.
            var sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            Dictionary<string, ObjectTable> tables;
            var query = PrepareQuery(calendar, sessionContext, out tables);
            var tableKey = tables[string.Empty].TableKey;
            // Only the object whose primary key equals objectId matches.
            query.AddWhere(r => r.of[tableKey, calendarTable.PrimaryKeyFieldRef] == objectId);

            using (query.Connection = new Connection(sessionContext))
            {
                // The loop returns on the first record, and the using block still disposes the
                // connection. An empty string comes back when no record matches.
                foreach (var record in query)
                {
                    return CreateEventJsObjectFromRecord(record, tables, sessionContext, calendar, null)["body"].ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The events of the objects whose parent is the requested object.
        /// </summary>
        public static string LoadEventByParentId(HttpContext context)
        {
            var sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            // A missing callback counts as false. A value other than true or false makes
            // bool.Parse throw.
            var callback = context.Request["callback"] != null && bool.Parse(context.Request["callback"]);
            var calendar = Meta.Readonly.Get<ICalendarMetaData>(context.Request[calendarNameParam], sessionContext);
            var parentId = context.Request["parentId"];

            Dictionary<string, ObjectTable> tables;
            var query = PrepareQuery(calendar, sessionContext, out tables);
            var tableKey = tables[string.Empty].TableKey;
            // Objects qualify when their ParentLink_RecID equals parentId. Objects without a start
            // date are skipped, because they cannot be placed on the calendar.
            query.AddWhere(r => r.of[tableKey, "ParentLink_RecID"] == parentId && r.of[tableKey, calendar.StartDateFieldRef] != null);

            var calendarList = new JSObjectList();
            using (query.Connection = new Connection(sessionContext))
            {
                foreach (var record in query)
                {
                    calendarList.Add(CreateEventJsObjectFromRecord(record, tables, sessionContext, calendar, null));
                }
            }

            var obj = new JSObject();
            // total is the number of events built, which is also the length of data.
            obj["total"] = calendarList.Count;
            obj["data"] = calendarList;
            return BackJson(obj, callback);
        }

        /// <summary>
        /// Gets an ExpressionMetaData for the expression. It uses the same object when it already
        /// is one; otherwise it makes a copy by serializing the expression to JSON and reading it
        /// back as ExpressionMetaData. It then parses the result against that.
        /// </summary>
        private static string ParseResult(object result, ICalendarMetaData calendar, IExpressionMetaData expression, ISessionContext sessionContext)
        {
            var writable = expression as ExpressionMetaData
                ?? JsonObject.JsonToObject<ExpressionMetaData>(JsonObject.ObjectToJson(expression));
            return ParseResult(result, calendar, writable, sessionContext);
        }
    }
}
