/*
 * Turns one stored schedule entry into a readable sentence such as "Every 2 weeks on Monday,
 * Friday". GetScheduleDescription reads the entry's row from the table whose metadata is named by
 * ScheduleObjectType plus the schedule type. It keeps every field as a string in one dictionary.
 * FillDisplayValue then adds week, weekday and month names from their lookup lists on the same
 * open connection. DescribeSchedule picks a sentence pattern by the type's prefix and builds the
 * text through the Every, Value and IsSet helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public partial class ScheduleService
    {
        /// <summary>
        /// The order here is the order the days appear in the weekly sentence, and each entry is
        /// both the field looked up and the word printed.
        /// </summary>
        private static readonly string[] WeekDayFieldNames = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        public static string GetScheduleDescription(ISessionContext context, string scheduleId, string scheduleType)
        {
            string objectType = ScheduleObjectType + scheduleType;
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(objectType, context, null);
            // Without table metadata there is nothing to read, so the bare type name is the
            // description.
            if (table == null)
            {
                return scheduleType;
            }

            // Case-insensitive keys let the fixed names used below, such as "RecurEvery" or
            // "DayNumber", find the fields however the metadata cases them.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var connection = new Connection(context))
            {
                var query = new ObjectQuery(context) { Connection = connection };
                query.AddFields(objectType, table.Fields.Keys);
                query.AddWhere(r => r.of[objectType, RecIdFieldName] == (DataValue)scheduleId);
                // Only the first matching record is read. When scheduleId matches nothing the
                // dictionary stays empty and, for example, a Daily type still yields "Every day".
                foreach (var record in query)
                {
                    foreach (string fieldName in table.Fields.Keys)
                    {
                        values[fieldName] = record.of[objectType, fieldName].GetString();
                    }
                    break;
                }

                // the names of the week, weekday and month that an entry stores by number alone (SchedulingService saves no *Display)
                FillDisplayValue(context, connection, values, WeekNumberObjectType, WeekNumberFieldName, WeekDisplayFieldName, "WeekNumberDisplay");
                FillDisplayValue(context, connection, values, WeekDaysObjectType, WeekDayFieldName, WeekDayDisplayFieldName, WeekDayDisplayFieldName);
                FillDisplayValue(context, connection, values, MonthNameObjectType, MonthNumberFieldName, MonthNameFieldName, "MonthNumberDisplay");
            }

            return DescribeSchedule(scheduleType, values);
        }

        /// <summary>
        /// Nothing is done when the display field already has text or the number field does not
        /// parse as an integer. Otherwise the first list record whose number equals it supplies its
        /// name, stored under displayFieldName.
        /// </summary>
        private static void FillDisplayValue(ISessionContext context, IConnection connection, IDictionary<string, string> values, string listType, string numberFieldName, string nameFieldName, string displayFieldName)
        {
            int number;
            if (!string.IsNullOrEmpty(Value(values, displayFieldName)) || !int.TryParse(Value(values, numberFieldName), out number))
            {
                return;
            }

            var query = new ObjectQuery(context) { Connection = connection };
            query.AddFields(listType, nameFieldName);
            query.AddWhere(r => r.of[listType, numberFieldName] == (DataValue)number);
            foreach (var record in query)
            {
                values[displayFieldName] = record.of[listType, nameFieldName].GetString();
                break;
            }
        }

        /// <summary>
        /// Types are matched by case-insensitive prefix, and a null type becomes an empty string.
        /// For example, Monthly with UseMethod1 "1", DayNumber "15" and RecurEvery "2" gives "Day
        /// 15 of every 2 months".
        /// </summary>
        private static string DescribeSchedule(string scheduleType, IDictionary<string, string> values)
        {
            string type = scheduleType ?? string.Empty;
            if (type.StartsWith("Daily", StringComparison.OrdinalIgnoreCase))
            {
                return Every(values, "day");
            }

            if (type.StartsWith("Weekly", StringComparison.OrdinalIgnoreCase))
            {
                // With RecurEvery "1" and only Monday and Friday set this gives "Every week on
                // Monday, Friday". With no day set, only "Every week".
                var days = WeekDayFieldNames.Where(d => IsSet(values, d)).ToList();
                string every = Every(values, "week");
                return days.Count == 0 ? every : every + " on " + string.Join(", ", days);
            }

            if (type.StartsWith("Monthly", StringComparison.OrdinalIgnoreCase))
            {
                return IsSet(values, "UseMethod1")
                    ? string.Format("Day {0} of {1}", Value(values, "DayNumber"), Every(values, "month").ToLowerInvariant())
                    : string.Format("The {0} {1} of {2}", Value(values, "WeekNumberDisplay"), Value(values, "WeekDayDisplay"), Every(values, "month").ToLowerInvariant());
            }

            if (type.StartsWith("Yearly", StringComparison.OrdinalIgnoreCase))
            {
                return IsSet(values, "UseMethod1")
                    ? string.Format("Every year on {0} {1}", Value(values, "MonthNumberDisplay"), Value(values, "DayNumber"))
                    : string.Format("Every year on the {0} {1} of {2}", Value(values, "WeekNumberDisplay"), Value(values, "WeekDayDisplay"), Value(values, "MonthNumberDisplay"));
            }

            return type;
        }

        /// <summary>
        /// RecurEvery "3" with unit "week" gives "Every 3 weeks". A value of "1", "0", a missing
        /// value or a non-numeric value gives "Every week".
        /// </summary>
        private static string Every(IDictionary<string, string> values, string unit)
        {
            int recurEvery;
            return int.TryParse(Value(values, "RecurEvery"), out recurEvery) && recurEvery > 1
                ? string.Format("Every {0} {1}s", recurEvery, unit)
                : "Every " + unit;
        }

        private static string Value(IDictionary<string, string> values, string fieldName)
        {
            string value;
            return values.TryGetValue(fieldName, out value) ? value : string.Empty;
        }

        /// <summary>
        /// True for "1" or for "true" in any letter case; any other text, including empty, is
        /// false.
        /// </summary>
        private static bool IsSet(IDictionary<string, string> values, string fieldName)
        {
            string value = Value(values, fieldName);
            bool flag;
            return value == "1" || (bool.TryParse(value, out flag) && flag);
        }
    }
}
