using System;
using System.Collections.Generic;
using System.Web;
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.handlers
{
    public static partial class CalendarAgent
    {
        /// <summary>
        /// The query of the calendar's objects in the requested date range and filters; tables maps the relationship tag ("" for the calendar's table) to its query table.
        /// </summary>
        private static ObjectQuery CreateLoadEventQuery(HttpContext context, ISessionContext sessionContext, out Dictionary<string, ObjectTable> tables)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The calendar body text of the object with the event moved to the given start and end.
        /// </summary>
        private static string GetBody(string objectId, ICalendarMetaData calendar, ITableMetaData calendarTable, string startDate, string endDate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The events of the objects whose parent is the requested object.
        /// </summary>
        public static string LoadEventByParentId(HttpContext context)
        {
            throw new NotImplementedException();
        }

        private static string ParseResult(object result, ICalendarMetaData calendar, IExpressionMetaData expression, ISessionContext sessionContext)
        {
            var writable = expression as ExpressionMetaData
                ?? JsonObject.JsonToObject<ExpressionMetaData>(JsonObject.ObjectToJson(expression));
            return ParseResult(result, calendar, writable, sessionContext);
        }
    }
}
