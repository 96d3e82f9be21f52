/*
 * A script-callable web service that reads schedule records and the lookup lists a schedule editor
 * needs. A schedule is found in two steps over one connection. First, the ScheduleEntry# row
 * linked to a parent record gives a RecId and a type. Then the type-specific object, named
 * ScheduleEntry# plus that type, is loaded whole. The month, weekday and week-in-month lists are
 * each loaded with an order-by on their number field. All reads go through GetObjects, which
 * selects every metadata field of the object type, applies the caller's filter or ordering and
 * maps each record through a creator delegate; GetObject narrows that to exactly one match.
 */
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.ScheduleEntry;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Web.UI.WebControls;
using System.Web.Services;
using HEAT.Form;
using System.Web.Script.Serialization;
using System.Web.Services.Protocols;
using System.Data;
using System.Web.Script.Services;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Summary description for ScheduleService
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ScriptService]
    public partial class ScheduleService : AppWebService
    {
        /// <summary>
        /// Object type names used in queries and metadata lookups. ScheduleObjectType is also the
        /// prefix of each type-specific schedule object name.
        /// </summary>
        private const string ScheduleObjectType = "ScheduleEntry#";
        private const string MonthNameObjectType = "MonthName#";
        private const string WeekDaysObjectType = "WeekDays#";
        private const string WeekNumberObjectType = "WeekNumber#";

        private const string ParentlinkRecIdFieldName = "ParentLink_RecID";
        private const string RecIdFieldName = "RecId";
        private const string ScheduleEntryTypeFieldName = "ScheduleEntryType";
        private const string MonthNameFieldName = "MonthName";
        private const string MonthNumberFieldName = "MonthNumber";
        private const string WeekDayFieldName = "WeekDay";
        private const string WeekDayDisplayFieldName = "WeekDayDisplay";
        private const string WeekDisplayFieldName = "WeekDisplay";
        private const string WeekNumberFieldName = "WeekNumber";

        public ScheduleService ()
        {

        }

        public ScheduleService (HttpContext httpContext) : base(httpContext)
        {
        }

        [WebMethod]
        public ScheduleData GetScheduleDataByParentId (string parentObjectRecId)
        {
            using (var connection = new Connection(SessionContext))
            {
                var scheduleInfo = GetScheduleInfoByParentId(connection, parentObjectRecId);
                // GetObject throws InvalidOperationException when zero or several schedule rows
                // match the parent id, and again when the typed object does not match exactly
                // once.
                var result = GetScheduleByIdAndType(connection, scheduleInfo.ObjectId, scheduleInfo.ScheduleType);
                return result;
            }
        }

        [WebMethod]
        public ScheduleControlData GetScheduleControlData ()
        {
            using (var connection = new Connection(SessionContext))
            {
                var monthes = GetMonthsList(connection);
                var weekdays = GetWeekDaysList(connection);
                var weekingmothnumbers = GetWeekInMonthNumbersList(connection);

                return new ScheduleControlData(monthes, weekdays, weekingmothnumbers);
            }
        }

        private ScheduleInfo GetScheduleInfoByParentId (IConnection connection, string parentObjectRecId)
        {
            return GetObject(connection, ScheduleObjectType, new[] { RecIdFieldName, ScheduleEntryTypeFieldName }, (query) =>
            {
                // Keeps only ScheduleEntry# rows whose ParentLink_RecID equals the given id.
                query.AddWhere(record => record.of[ScheduleObjectType, ParentlinkRecIdFieldName] == (DataValue)parentObjectRecId);
            },
            (name2value, record) =>
            {
                var recId = name2value[RecIdFieldName];
                var scheduleType = name2value[ScheduleEntryTypeFieldName];
                return new ScheduleInfo(recId, scheduleType);
            });
        }

        private ScheduleData GetScheduleByIdAndType (IConnection connection, string scheduleObjectRecId, string scheduleType)
        {
            // For example, schedule type "X" selects object type "ScheduleEntry#X", which is then
            // queried by the RecId found in the first step.
            var scheduleObjectType = ScheduleObjectType + scheduleType;

            // No field names are requested, so name2value stays empty and the creator works from
            // the full record.
            return GetObject(connection, scheduleObjectType, new string[] { }, (query) => query.AddWhere(record => record.of[scheduleObjectType, RecIdFieldName] == (DataValue)scheduleObjectRecId),
                            (name2value, record) =>
                            {
                                // The whole record is wrapped in a DataModel and returned together
                                // with the id, the full object type and the schedule type.
                                DataModel model = new DataModel(record);

                                return new ScheduleData(scheduleObjectRecId, scheduleObjectType, scheduleType, model);
                            });
        }

        private List<MonthName> GetMonthsList (IConnection connection)
        {
            return GetObjects(connection, MonthNameObjectType, new[] { RecIdFieldName, MonthNameFieldName, MonthNumberFieldName }, (query) =>
            {
                // Adds an order-by on MonthNumber. The name and number reach MonthName as the
                // strings read from the record.
                query.AddOrderBy<Record, DataValue>(record => record.of[MonthNameObjectType, MonthNumberFieldName], OrderByDirection.None, true);
            },
            (name2value, record) =>
            {
                string recId = name2value[RecIdFieldName];
                string monthName = name2value[MonthNameFieldName];
                string monthnumber = name2value[MonthNumberFieldName];

                return new MonthName(recId, monthName, monthnumber);
            });
        }

        private List<WeekDay> GetWeekDaysList (IConnection connection)
        {
            return GetObjects(connection, WeekDaysObjectType, new[] { RecIdFieldName, WeekDayDisplayFieldName, WeekDayFieldName }, (query) =>
            {
                query.AddOrderBy<Record, DataValue>(record => record.of[WeekDaysObjectType, WeekDayFieldName], OrderByDirection.None, true);
            },
            (name2value, record) =>
            {
                // WeekDayDisplay is passed as the second constructor argument and WeekDay as the
                // third, whatever the local variable names suggest.
                string recId = name2value[RecIdFieldName];
                string day = name2value[WeekDayDisplayFieldName];
                string weekday = name2value[WeekDayFieldName];

                return new WeekDay(recId, day, weekday);
            });
        }

        private List<WeekInMonthNumber> GetWeekInMonthNumbersList (IConnection connection)
        {
            return GetObjects(connection, WeekNumberObjectType, new[] { RecIdFieldName, WeekDisplayFieldName, WeekNumberFieldName }, (query) =>
            {
                query.AddOrderBy<Record, DataValue>(record => record.of[WeekNumberObjectType, WeekNumberFieldName], OrderByDirection.None, true);
            },
            (name2value, record) =>
            {
                // Same layout as the weekday list: WeekDisplay is passed second and WeekNumber
                // third.
                string recId = name2value[RecIdFieldName];
                string day = name2value[WeekDisplayFieldName];
                string weekday = name2value[WeekNumberFieldName];

                return new WeekInMonthNumber(recId, day, weekday);
            });
        }

        /// <summary>
        /// Builds and runs one query. It loads the read-only table metadata for objectType, selects
        /// all of its fields and applies the caller's filter or ordering. For each record it reads
        /// the requested fieldNames as strings into a dictionary and passes that, with the record,
        /// to objectCreator. Results keep query order, and no match gives an empty list. A repeated
        /// name in fieldNames makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private List<T> GetObjects<T> (IConnection connection, string objectType, string[] fieldNames, Action<ObjectQuery> addQueryAction, Func<Dictionary<string, string>, Record, T> objectCreator)
        {
            var query = CreateQuery(connection);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(objectType, SessionContext, null);
            // Because every metadata field is selected, the record handed to objectCreator carries
            // all columns, not only those in fieldNames.
            query.AddFields(objectType, table.Fields.Keys);

            // Runs after the fields are added and before the foreach reads records, so the filter
            // and ordering apply to the records read.
            addQueryAction(query);

            List<T> result = new List<T>();
            foreach (var record in query)
            {
                Dictionary<string, string> name2value = new Dictionary<string, string>();
                foreach (string fieldName in fieldNames)
                {
                    string fieldValue = record.of[objectType, fieldName].GetString();
                    name2value.Add(fieldName, fieldValue);
                }

                T resultObject = objectCreator(name2value, record);
                result.Add(resultObject);
            }

            return result;
        }

        /// <summary>
        /// Requires exactly one result. Two matching rows give "Too many objects returned" and zero
        /// give "Object was not found"; both are an InvalidOperationException that names the object
        /// type.
        /// </summary>
        private T GetObject<T> (IConnection connection, string objectType, string[] fieldNames, Action<ObjectQuery> addQueryAction, Func<Dictionary<string, string>, Record, T> objectCreator)
        {
            var objects = GetObjects(connection, objectType, fieldNames, addQueryAction, objectCreator);

            if (objects.Count == 1)
            {
                return objects[0];
            }
            else if (objects.Count == 0)
            {
                throw new InvalidOperationException(string.Format("Object was not found. Object type '{0}'.", objectType));
            }
            else
            {
                throw new InvalidOperationException(string.Format("Too many objects returned. Object type '{0}'.", objectType));
            }
        }

        private ObjectQuery CreateQuery (IConnection connection)
        {
            // Each query is bound to the caller's connection, so all reads within one web call use
            // the same connection.
            var query = new ObjectQuery(SessionContext);
            query.Connection = connection;
            return query;
        }

        /// <summary>
        /// An immutable pair of the ScheduleEntry# RecId and its ScheduleEntryType, carried from
        /// the parent lookup to the typed lookup.
        /// </summary>
        private class ScheduleInfo
        {
            private readonly string objectId;
            private readonly string scheduleType;

            public ScheduleInfo (string objectId, string scheduleType)
            {
                this.objectId = objectId;
                this.scheduleType = scheduleType;
            }

            public string ObjectId
            {
                get { return objectId; }
            }

            public string ScheduleType
            {
                get { return scheduleType; }
            }
        }
    }
}
