/*
 * Returns validation list data for the schedule table that matches a schedule entry type, keyed by
 * field name. GetValidationData asks GetScheduleTable for the table name, loads that table's
 * metadata for the current HTTP session, and then gets validation data for each validated field.
 * It must run inside an HTTP request, because it reads HttpContext.Current to build the session
 * context.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.ServiceModel;
using System.Text;
using System.Web;
using DataLayer;
using DataLayer.Types;
using SaaS.Shared;
using SaaS.WebUI.Context;
using SaaS.Web.UI.Core.Utilities;


namespace SaaS.WebUI.AppSetup
{
    public partial class SchedulingServiceImpl : ISchedulingService
    {
        public SerializableDictionary<string, ValidationListClientDataContainer> GetValidationData(string scheduleEntryType)
        {
            SerializableDictionary<string, ValidationListClientDataContainer> data = new SerializableDictionary<string, ValidationListClientDataContainer>();
            // The same session context is passed to the metadata lookup and to every per-field
            // validation query.
            ISessionContext sessionContext = new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current));
            string tableName = GetScheduleTable(scheduleEntryType);
            var tableMetaData = Meta.Readonly.Get<ITableMetaData>(tableName, sessionContext);

            // Returning null here lets callers tell missing metadata apart from an empty
            // dictionary, which means validated fields exist but none of them returned data.
            if (tableMetaData == null || tableMetaData.ValidatedFields == null)
            {
                return null;
            }

            foreach(var fieldMetaData in tableMetaData.ValidatedFields)
            {
                // The same fixed "%" and empty-string arguments are used for every field, so the
                // query differs only by field key.
                var validationData = ValidationListDataController.GetValidationListDataWithoutCondition(tableName, fieldMetaData.Key, "%", string.Empty, sessionContext);
                // Fields with no validation data are left out of the result rather than added with
                // null values.
                if (validationData != null)
                {
                    data.Add(fieldMetaData.Key, validationData);
                }
            }
            return data;
        }
         
        private string GetScheduleTable(string scheduleType)
        {
            // ToLower makes the match case-insensitive, and a null scheduleType throws here. For
            // example, "WeeklySchedule" gives "ScheduleEntry#WeeklySchedule", while any unknown
            // type falls back to "ScheduleEntry", which has no "#".
            switch (scheduleType.ToLower())
            {
                case "dailyschedule": return Tags.ScheduleTable + "DailySchedule";
                case "weeklyschedule": return Tags.ScheduleTable + "WeeklySchedule";
                case "monthlyschedule": return Tags.ScheduleTable + "MonthlySchedule";
                case "yearlyschedule": return Tags.ScheduleTable + "YearlySchedule";
                default: return "ScheduleEntry";
            }
        }

        /// <summary>
        /// ScheduleTable is the prefix that GetScheduleTable joins with each recurrence suffix to
        /// form a table name.
        /// </summary>
        private static class Tags
        {
            public const string ScheduleTable = "ScheduleEntry#";
            public const string ScheduleEntryType = "ScheduleEntryType";
            public const string RecId = "RecId";
            public const string StartTime = "StartTime";
            public const string EndTime = "EndTime";
            public const string StartDate = "StartDate";
            public const string EndDate = "EndDate";
            public const string NoEndDate = "NoEndDate";
            public const string AllDayEvent = "AllDayEvent";
            public const string Name = "Name";
            public const string RecurEvery = "RecurEvery";
            public const string Sunday = "Sunday";
            public const string Monday = "Monday";
            public const string Tuesday = "Tuesday";
            public const string Wednesday = "Wednesday";
            public const string Thursday = "Thursday";
            public const string Friday = "Friday";
            public const string Saturday = "Saturday";
            public const string DayNumber = "DayNumber";
            public const string WeekNumber = "WeekNumber";
            public const string MonthNumber = "MonthNumber";
            public const string WeekDay = "WeekDay";
            public const string UseMethod1 = "UseMethod1";
            public const string UseMethod2 = "UseMethod2";
        }

    }
}
