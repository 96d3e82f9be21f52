/*
 * Serves the HTTP handlers behind a calendar screen. Each handler reads calendar metadata named by
 * the calendarName request parameter, queries the calendar's table and returns JSON, wrapped by
 * WrapCallback when the callback flag is true. LoadEvents is the main path: it builds a color map
 * from the main field's validation list, runs the event query, turns each record into an event
 * with CreateEventJsObjectFromRecord, which fills text templates by evaluating the calendar's
 * expressions, and drops duplicate ids. UpdateEvent writes new start and end values in an
 * ObjectTransaction and commits only on a clean response. InitialLoad, GetSetting and GetFilters
 * supply settings, colors, saved searches and filter lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ExtJs;
using Newtonsoft.Json;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using DataLayer;
using SaaS.WebUI.Helpers;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.ObjectMatching.Controllers;
using Newtonsoft.Json.Linq;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Exceptions;

namespace SaaS.WebUI.handlers
{
    public static partial class CalendarAgent
    {
        /// <summary>
        /// Returns one fixed calendar descriptor with id 1 and echoes only the userId request
        /// parameter. GetCalendarItemJson stamps calendarId 1 on every event, so all events point
        /// at this single entry.
        /// </summary>
        public static JSObjectList GetCalendar(HttpContext context)
        {
            var list = new JSObjectList();

            var obj = new JSObject();

            obj["id"] = 1;
            obj["userId"] = context.Request["userId"];
            obj["color"] = "blue";
            obj["creation_date"] = "/Date(1271441186000)/";
            obj["description"] = "";
            obj["hide"] = false;
            obj["name"] = "ChangeCalendar";
            obj["update_date"] = "/Date(1271972256000)/";

            list.Add(obj);

            return list;
        }

        /// <summary>
        /// bool.Parse accepts only "true" or "false" in any case and throws on other text. It runs
        /// before the try, so a bad callback value escapes this method's handlers.
        /// </summary>
        public static string LoadEvents(HttpContext context)
        {
            // Keyed by the calendar's main field ref. The inner map goes from validation-list
            // record id to color code. It is filled only when a calendar is named and its main
            // field is a validated field; otherwise GetEventColor finds no entry and returns
            // defaultColor.
            var colorCodesByField = new Dictionary<string, Dictionary<string, string>>();
            var sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var callback = context.Request["callback"] != null && bool.Parse(context.Request["callback"]);

            try
            {
                ICalendarMetaData calendar = null;
                if (!string.IsNullOrWhiteSpace(context.Request[calendarNameParam]))
                {
                    // calendar stays null when no calendarName is sent, and is passed on as null
                    // to CreateEventJsObjectFromRecord for each record.
                    calendar = Meta.Readonly.Get<ICalendarMetaData>(context.Request[calendarNameParam], sessionContext);

                    var tableMetadata = Meta.Readonly.Get<ITableMetaData>(calendar.TableRef, sessionContext);

                    if (!string.IsNullOrWhiteSpace(calendar.MainFieldRef) && tableMetadata.ValidatedFields.ContainsKey(calendar.MainFieldRef))
                    {
                        var mainField = tableMetadata.ValidatedFields[calendar.MainFieldRef];

                        if (mainField != null)
                        {
                            if (!colorCodesByField.ContainsKey(calendar.MainFieldRef))
                            {
                                // Loads the id-to-color map from the main field's validator
                                // through GetValidationListColors, which queries the validation
                                // table itself.
                                colorCodesByField.Add(calendar.MainFieldRef, GetValidationListColors(Meta.Readonly.Get<IValidationListDefinition>(mainField.ValidatorRef, sessionContext), sessionContext));
                            }
                        }
                    }
                }

                Dictionary<string, ObjectTable> tables;
                // CreateEventJsObjectFromRecord reads the main table from this out dictionary
                // under the empty-string key, the layout PrepareQuery produces.
                var query = CreateLoadEventQuery(context, sessionContext, out tables);

                var calendarList = new JSObjectList();
                var ids = new List<string>();
                CalendarUIActionDynamicItem dynamicItem = null;

                if (!string.IsNullOrEmpty(context.Request["dynamicItem"]))
                {
                    // This is an optional JSON item sent by the client. When present, its record
                    // is held back from the query results, and a replacement event is built from
                    // the client's own values after the loop.
                    dynamicItem = (CalendarUIActionDynamicItem)JsonReadWrite.JsonSerializer.Instance.Deserialize<CalendarUIActionDynamicItem>(context.Request["dynamicItem"]);
                }

                // The connection is assigned inside using, so it is disposed when enumeration
                // ends, including when a record throws partway through.
                using (query.Connection = new Connection(sessionContext))
                {
                    foreach (var record in query)
                    {
                        var jsObj = CreateEventJsObjectFromRecord(record, tables, sessionContext, calendar, colorCodesByField);

                        // A record is skipped when its id was already emitted, which happens when
                        // left joins to related tables return several rows for one record. The
                        // dynamic item's own record is also skipped.
                        if (!ids.Contains(jsObj["id"].ToString()) && (dynamicItem == null || dynamicItem.RecId != jsObj["id"].ToString()))
                        {
                            calendarList.Add(jsObj);
                            ids.Add(jsObj["id"].ToString());
                        }
                        else if (dynamicItem != null)
                        {
                            // Every skipped row overwrites the dynamic item's color, including
                            // duplicate rows of other records, so the last skipped row's color
                            // wins.
                            dynamicItem.BackgroundColor = jsObj["color"].ToString();
                        }
                    }
                }

                // Dates arrive as strings, and the literal text "null" marks a missing one. In
                // that case no replacement event is added.
                if (dynamicItem != null && dynamicItem.StartDate != "null" && dynamicItem.EndDate != "null")
                {
                    // Both dates are parsed with the invariant culture, so the client's format
                    // must not depend on the server culture.
                    DateTime startDate = DateTime.Parse(dynamicItem.StartDate, CultureInfo.InvariantCulture);
                    DateTime endDate = DateTime.Parse(dynamicItem.EndDate, CultureInfo.InvariantCulture);

                    // An end at exact midnight is pulled back one second, so the event does not
                    // reach into the next day. See ProcessEndDate.
                    endDate = ProcessEndDate(startDate, endDate);

                    // Without a RecId the item gets the id "(newcli1)". Without a color it falls
                    // back to "#F00". The client-supplied color, subject and title are
                    // HTML-encoded before output.
                    var jsObj = GetCalendarItemJson(calendar.TableRef, string.IsNullOrEmpty(dynamicItem.RecId) ? "(newcli1)" : dynamicItem.RecId, startDate.ToString("yyyy-MM-dd"), startDate.TimeOfDay.ToString(), endDate.ToString("yyyy-MM-dd"), endDate.TimeOfDay.ToString(), string.IsNullOrEmpty(dynamicItem.BackgroundColor) ? "#F00" : HttpUtility.HtmlEncode(dynamicItem.BackgroundColor));
                    // Body is left empty because the client supplies only subject and title for
                    // this item.
                    jsObj["body"] = string.Empty;
                    jsObj["subject"] = HttpUtility.HtmlEncode(dynamicItem.Subject);
                    jsObj["headerTitle"] = HttpUtility.HtmlEncode(dynamicItem.Title);

                    calendarList.Add(jsObj);
                }

                var obj = new JSObject();

                // total counts the deduplicated events plus the dynamic item when one was added.
                obj["total"] = calendarList.Count;
                obj["data"] = calendarList;

                return BackJson(obj, callback);
            }
            catch (ObjectQueryAccessDeniedException aEx)
            {
                // Access denial still reports success, with no results and showMessage set. The
                // message is JavaScript-string-encoded because it sits inside a single-quoted
                // literal.
                return WrapCallback(string.Format("{{'results':[],'total':'0','success':'true','showMessage':'true', 'errorInfo': '{0}'}}", HttpUtility.JavaScriptStringEncode(aEx.Message)), callback);
            }
            catch (PromptException pEx)
            {
                // Raised when the query needs user input. The reply lists the requested prompt,
                // followed by any prompts the request already carried, so the client can resend
                // them all.
                return WrapCallback(WritePromptCallback(pEx.PromptData, GetQueryPrompts(context)),callback);
            }
        }

        /// <summary>
        /// Deserializes the prompts request parameter into its Prompts collection. It returns null
        /// when the parameter is missing or empty, and WritePromptCallback then writes only the
        /// requested prompt.
        /// </summary>
        private static IEnumerable<PromptData> GetQueryPrompts(HttpContext context)
        {
            var promptsString = context.Request["prompts"];

            if (!string.IsNullOrEmpty(promptsString))
            {
                CalendarPrompts calendarPrompts = (CalendarPrompts) JsonReadWrite.JsonSerializer.Instance.Deserialize<CalendarPrompts>(promptsString);
                return calendarPrompts.Prompts;
            }

            return null;
        }
        
        /// <summary>
        /// Builds {results:[], total:0, success:true, prompts:[promptData, ...queryPrompts]}
        /// through the JSON sink. Every Start call needs its matching End call in order, or the
        /// text in the writer is malformed.
        /// </summary>
        private static string WritePromptCallback(PromptData promptData, IEnumerable<PromptData> queryPrompts)
        {

            StringWriter writer = new StringWriter();
            var sink = new JsonReadWrite.TextWriterJsonSink() {Writer = writer};
            sink.StartJson();
            sink.StartAttribute("results");
            sink.StartArray();
            sink.EndArray();
            sink.StartAttribute("total");
            sink.PutValue(0);
            sink.StartAttribute("success");
            sink.PutValue(true);
            sink.StartAttribute("prompts");
            sink.StartArray();
            sink.PutValue(promptData);

            if (queryPrompts != null)
            {
                foreach (var prompt in queryPrompts)
                {
                    sink.PutValue(prompt);
                }
            }

            sink.EndArray();
            sink.EndJson();

            return writer.ToString();
        }

        /// <summary>
        /// Builds the event query over the calendar's table. It selects the primary key, the start
        /// and end fields, the main field with its validated id field, and every field named by the
        /// calendar's expressions. Bracketed refs to related tables add one left outer join for
        /// each distinct table and tag pair. Rows are ordered by start date.
        /// </summary>
        private static ObjectQuery PrepareQuery(ICalendarMetaData calendar, ISessionContext sessionContext, out Dictionary<string, ObjectTable> tables)
        {
            // Alias pattern for joined tables, giving ch_0, ch_1 and so on.
            const string tablePattern = "ch_{0}";

            var tableMetadata = Meta.Readonly.Get<ITableMetaData>(calendar.TableRef, sessionContext);
            var query = new ObjectQuery(sessionContext);
            var objTable = query.AddTable(calendar.TableRef);
            var objTableTag = objTable.TableKey;
            tables = new Dictionary<string, ObjectTable>();
            // The empty-string key marks the main table. Joined tables are keyed by "table.tag".
            tables[string.Empty] = objTable;
            var tablesCount = 0;

            query.AddFields(objTableTag, tableMetadata.PrimaryKeyFieldRef, calendar.StartDateFieldRef, calendar.EndDateFieldRef);
            if (!string.IsNullOrWhiteSpace(calendar.MainFieldRef) && tableMetadata.ValidatedFields.ContainsKey(calendar.MainFieldRef))
            {
                // The validated id field is selected next to the display field because
                // GetEventColor looks colors up by that id.
                query.AddField(objTableTag, tableMetadata.ValidatedFields[calendar.MainFieldRef].ValidatedIdFieldRef);
                query.AddField(objTableTag, calendar.MainFieldRef);
            }

            foreach (ExpressionMetaData expression in calendar.Expressions)
            {
                foreach (var fieldRef in expression.FieldRefs)
                {
                    if (fieldRef.StartsWith("["))
                    {
                        string tableName;
                        string tableTag;

                        // Fills tableName and tableTag only when the bracketed identifier has
                        // exactly one dot. Otherwise tableName stays null and the next check
                        // throws.
                        ParseRelatedTableRef(fieldRef, out tableName, out tableTag);

                        if (string.IsNullOrWhiteSpace(tableName))
                        {
                            throw new UserInterfaceException(S._E("Unable to find table in {0}", fieldRef));
                        }

                        // The key combines table and tag, so the same table joined through two
                        // different tags gets two aliases.
                        var relTableRefAndTableRef = tableName + "." + tableTag;
                        if (!tables.ContainsKey(relTableRefAndTableRef))
                        {
                            // tablesCount grows only when a new join is added, so aliases follow
                            // the order in which related tables are first seen.
                            var relTableTag = string.Format(tablePattern, tablesCount++);

                            // A left outer join keeps calendar records that have no related row;
                            // their joined fields come back empty.
                            var relatedTable = query.AddRelatedTable(relTableTag, tableName, objTable, tableTag, QueryJoinKind.LeftOuterJoin);
                            tables[relTableRefAndTableRef] = relatedTable;
                        }

                        // Strips the brackets and then the "table.tag" text from the ref. For
                        // example, "[Owner.Link]Name" becomes "Owner.LinkName" and then "Name",
                        // assuming parsing yielded Owner and Link.
                        var fieldName = fieldRef.Replace("[", string.Empty).Replace("]", string.Empty).Replace(relTableRefAndTableRef, string.Empty);
                        query.AddField(tables[relTableRefAndTableRef].TableKey, fieldName);
                    }

                    // Also runs for bracketed refs. Any ref that names a field of the main table
                    // is selected from it directly.
                    if (tableMetadata.Fields.ContainsKey(fieldRef))
                    {
                        query.AddField(objTableTag, fieldRef);
                    }
                }
            }

            // Uses the extension at the end of this class, which orders ascending on the query's
            // first table.
            query.AddOrderBy(calendar.StartDateFieldRef);

            return query;
        }

        /// <summary>
        /// Splits a related-table identifier at its single dot: "Owner.Link" gives tableRef "Owner"
        /// and tag "Link". With no dot or more than one, or when parsing fails, both outputs stay
        /// null. fieldRef is passed by ref to the parser, but changes to it are not seen by the
        /// caller.
        /// </summary>
        private static void ParseRelatedTableRef(string fieldRef, out string tableRef, out string tag)
        {
            tableRef = null;
            tag = null;

            string relatedTableIdentifier = null;
            if (RelatedTableSpecifier.TryParseIdentifier(ref fieldRef, out relatedTableIdentifier))
            {
                if (relatedTableIdentifier.Count(m => m == '.') == 1)
                {
                    tableRef = relatedTableIdentifier.Substring(0, relatedTableIdentifier.IndexOf('.'));
                    // The length is the total length minus the dot index minus one, which is
                    // everything after the dot.
                    tag = relatedTableIdentifier.Substring(relatedTableIdentifier.IndexOf('.') + 1, relatedTableIdentifier.Length - relatedTableIdentifier.IndexOf('.') - 1);
                }
            }
        }

        /// <summary>
        /// Subtracting one second changes the day of month only when the time of day is under one
        /// second. Such an end, for example 00:00:00 on day 5, becomes 23:59:59 on day 4. The move
        /// is skipped when end equals start, so zero-length events keep their instant.
        /// </summary>
        private static DateTime ProcessEndDate(DateTime startDate, DateTime endDate)
        {
            if (endDate.AddSeconds(-1).Day != endDate.Day && endDate != startDate)
            {
                return endDate.AddSeconds(-1);
            }

            return endDate;
        }

        /// <summary>
        /// Turns one query row into an event. It formats the start and end in the session's time,
        /// picks a color, and fills the body, header and title templates by evaluating the
        /// calendar's expressions against the row.
        /// </summary>
        private static JSObject CreateEventJsObjectFromRecord(Record record, Dictionary<string, ObjectTable> tables, ISessionContext sessionContext, ICalendarMetaData calendar, Dictionary<string, Dictionary<string, string>> colorCodesByField)
        {
            var tableKey = tables[""].TableKey;
            // The direct cast expects the start field to hold a DateTime value.
            var startDate = (DateTime)record.of[tableKey, calendar.StartDateFieldRef];
            // ToLocal moves the stored value into the session's time before it is formatted.
            startDate = startDate.ToLocal(sessionContext);
            // The formatted text is split at its single space into [date, time]. For four-digit
            // years "yyy" prints the same digits as "yyyy".
            var temp = string.Format("{0:yyy-MM-dd HH:mm}", startDate).Split(' ');
            // A missing end becomes DateTime.MinValue. It skips conversion and is formatted as
            // "0001-01-01 00:00".
            var endDate = record.of[tableKey, calendar.EndDateFieldRef].FetchDateTime() ?? DateTime.MinValue;
            if (endDate != DateTime.MinValue)
            {
                endDate = endDate.ToLocal(sessionContext);
                endDate = ProcessEndDate(startDate, endDate);
            }
            var temp2 = string.Format("{0:yyyy-MM-dd HH:mm}", endDate).Split(' ');

            // The id comes from the main table's RecId column. tableName is set to the query's
            // table key, which is what the client later sends back to UpdateEvent.
            var jsObject = GetCalendarItemJson(tableKey, record.of[tableKey, "RecId"].FetchString(), temp[0], temp[1], temp2[0], temp2[1], GetEventColor(record, tableKey, calendar, colorCodesByField, sessionContext));          

            var body = calendar.Body;
            // Placeholders look like "$(n)", where n is an index into calendar.Expressions. For
            // example, "Owner: $(0)" gets the formatted result of expression 0.
            var regex = new Regex(@"\$\((\d+)\)", RegexOptions.Singleline);
            MatchCollection matchs = regex.Matches(calendar.Body);

            // Only the main-table resolver is registered, and it resolves fields of the main table
            // key.
            var allResolvers = new Dictionary<string, QueryFieldResolver> { { tableKey, new QueryFieldResolver(record, tableKey) } };


            foreach (Match match in matchs)
            {
                int index = 0; 
                object result = null;
                if (int.TryParse(match.Groups[1].Value, out index))
                {
                    // Each expression is evaluated against the current record. An index past the
                    // end of Expressions throws.
                    result = ExpressionEvalContext.GetValue(calendar.Expressions[index],
                                                            allResolvers[tableKey],
                                                            null,
                                                            sessionContext,
                                                            null,
                                                            null,
                                                          calendar.TableRef,
                                                          null,
                                                          null,
                                                          false,
                                                          null);
                }
                // Turns the raw value into display text: dates in the session zone, decimals at
                // field scale, other values stripped of html, head and body tags.
                var parsedResult = ParseResult(result, calendar, calendar.Expressions[index], sessionContext);
                // Replace swaps every occurrence of this placeholder text. A repeated "$(0)" is
                // therefore filled on its first match, and later matches find nothing left to
                // replace.
                body = body.Replace(match.ToString(), HttpUtility.HtmlEncode(parsedResult));
            }

            // Double quotes in the filled template become single quotes. Expression values were
            // already HTML-encoded, so this mainly affects the template's own text.
            jsObject["body"] = body.Replace("\"", "\'");

            // The header and title templates follow the same fill steps as the body. A null
            // template yields an empty string.
            var headerText = calendar.HeaderText;
            if (headerText != null)
            {
                MatchCollection matchsTitle = regex.Matches(calendar.HeaderText);
                foreach (Match match in matchsTitle)
                {
                    int index = 0;
                    object result = null;
                    if (int.TryParse(match.Groups[1].Value, out index))
                    {
                        result = ExpressionEvalContext.GetValue(calendar.Expressions[index],
                                                            allResolvers[tableKey],
                                                            null,
                                                            sessionContext,
                                                            null,
                                                            null,
                                                           calendar.TableRef,
                                                          null,
                                                          null,
                                                          false,
                                                          null);
                    }
                    var parsedResult = ParseResult(result, calendar, calendar.Expressions[index], sessionContext);

                    headerText = headerText.Replace(match.ToString(), HttpUtility.HtmlEncode(parsedResult));
                }

                jsObject["headerTitle"] = headerText.Replace("\"", "\'");
            }
            else
            {
                jsObject["headerTitle"] = string.Empty;
            }

            var titleText = calendar.TitleText;
            if (titleText != null)
            {
                MatchCollection matchsTitle = regex.Matches(calendar.TitleText);
                foreach (Match match in matchsTitle)
                {
                    int index = 0;
                    object result = null;
                    if (int.TryParse(match.Groups[1].Value, out index))
                    {
                        result = ExpressionEvalContext.GetValue(calendar.Expressions[index],
                                                            allResolvers[tableKey],
                                                            null,
                                                            sessionContext,
                                                            null,
                                                            null,
                                                            calendar.TableRef,
                                                          null,
                                                          null,
                                                          false,
                                                          null);
                    }
                    var parsedResult = ParseResult(result, calendar, calendar.Expressions[index], sessionContext);

                    titleText = titleText.Replace(match.ToString(), HttpUtility.HtmlEncode(parsedResult));
                }
 
                jsObject["subject"] = titleText.Replace("\"", "\'");
            }
            else
            {
                jsObject["subject"] = string.Empty;
            }


            return jsObject;
        }

        /// <summary>
        /// Builds the shape shared by every event. calendarId is fixed at 1 to match GetCalendar,
        /// and userId is always empty. Dates use "yyyy-MM-dd" and times are passed through as
        /// given.
        /// </summary>
        private static JSObject GetCalendarItemJson(string tableKey, string recId, string startDate, string startTime, string endDate, string endTime, string color)
        {
            var jsObject = new JSObject();
            jsObject["calendarId"] = 1;
            jsObject["tableName"] = tableKey;
            jsObject["id"] = recId;
            jsObject["userId"] = "";
            jsObject["ymd"] = startDate;
            jsObject["startTime"] = startTime;
            jsObject["eymd"] = endDate;
            jsObject["endTime"] = endTime;
            jsObject["color"] = color;
            return jsObject;
        }

        /// <summary>
        /// Formats an evaluated expression value for display. DateTime and decimal values get
        /// special handling, null becomes an empty string, and anything else goes through
        /// UnwrapHTML.
        /// </summary>
        private static string ParseResult(object result, ICalendarMetaData calendar, ExpressionMetaData expression, ISessionContext sessionContext)
        {
            if (result is DateTime)
            {
                // In server time zone mode, ToLocalTime uses the server's zone and ToString uses
                // the thread culture. A value whose Kind is Local is returned unchanged by
                // ToLocalTime.
                if (Global.UseServerTimeZone)
                {
                    var date = (DateTime)result;
                    date = date.ToLocalTime();
                    return date.ToString();
                }

                string timeZone = "UTC";
                DateTime date1 = (DateTime)result;

                // A value of Unspecified kind is treated as local time by ToUniversalTime.
                if (date1.Kind != DateTimeKind.Utc)
                {
                    date1 = date1.ToUniversalTime();
                }

                // Without a session time zone the value stays in UTC and carries the label "UTC".
                var timeZoneInfo = sessionContext.Timezone();
                if (null != timeZoneInfo)
                {
                    date1 = TimeZoneInfo.ConvertTimeFromUtc(date1, timeZoneInfo);
                    timeZone = timeZoneInfo.DisplayName;
                }

                // The date is formatted with the session language's culture and followed by the
                // time zone display name, for example "<date> UTC".
                return date1.ToString(new CultureInfo(new CurrentRequest(SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current).Request).SessionContext.LanguageId()).DateTimeFormat) + " " + timeZone;
            }
            else if (result is decimal)
            {
                // The format comes from GetDecimalPrecision. With "{0:F2}", 3.14159 prints as
                // "3.14".
                return String.Format(GetDecimalPrecision(calendar, expression, sessionContext), result);
            }
            else if (result != null)
            {
                // Only the wrapper tags are removed. Callers HTML-encode the result, so any
                // remaining markup is shown as text.
                return UnwrapHTML(result.ToString());
            }
            else
            {
                return string.Empty;         
            }
        }

        private static string UnwrapHTML(string value)
        {
            // The lazy ".*?" removes each opening tag with its attributes up to the first ">".
            // Closing tags are matched literally, and matching ignores case.
            Regex expression = new Regex(@"(<html.*?>)|(<body.*?>)|(<head.*?>)|(</body>)|(</head>)|(</html>)", RegexOptions.IgnoreCase);
            value = expression.Replace(value, string.Empty);
            return value;
        }

        /// <summary>
        /// Finds the largest Scale among the Decimal fields of the main table named by the
        /// expression. Refs to related tables are not main-table fields and are ignored. With no
        /// decimal field the result is "{0:F0}".
        /// </summary>
        private static string GetDecimalPrecision(ICalendarMetaData calendar, ExpressionMetaData metadata, ISessionContext sessionContext)
        {
            var tableMetaData = Meta.Readonly.Get<ITableMetaData>(calendar.TableRef, sessionContext);
            int maxScale = 0;

            foreach (string field in metadata.FieldRefs)
            {
                if (tableMetaData.Fields.ContainsKey(field))
                {
                    var fieldMetaData = tableMetaData.Fields[field];
                    if (fieldMetaData.DataType == DBDataType.Decimal)
                    {
                        if (fieldMetaData.Scale > maxScale)
                        {
                            maxScale = fieldMetaData.Scale;
                        }
                    }
                }
            }

            // Builds a composite format such as "{0:F3}" for maxScale 3.
            return @"{" + string.Format("0:F{0}", maxScale) + @"}";
        }

        /// <summary>
        /// Falls back to defaultColor when there is no main field, no color map for it, no value in
        /// the row, or no color for that value.
        /// </summary>
        private static string GetEventColor(Record record, string tableKey, ICalendarMetaData calendar, Dictionary<string, Dictionary<string, string>> colorCodesByField, ISessionContext sessionContext)
        {
            if (calendar.MainFieldRef == null || colorCodesByField == null)
            {
                return defaultColor;
            }

            var tableMetadata = Meta.Readonly.Get<ITableMetaData>(calendar.TableRef, sessionContext);

            if (colorCodesByField.ContainsKey(calendar.MainFieldRef) && tableMetadata.ValidatedFields.ContainsKey(calendar.MainFieldRef))
            {
                var field = tableMetadata.ValidatedFields[calendar.MainFieldRef].ValidatedIdFieldRef;
                // Reads the validated id field that PrepareQuery selects next to the main field.
                var value = record.of[tableKey, field].FetchString();

                if (!string.IsNullOrWhiteSpace(value) && colorCodesByField[calendar.MainFieldRef].ContainsKey(value))
                {
                    return colorCodesByField[calendar.MainFieldRef][value];
                }
            }

            return defaultColor;
        }

        /// <summary>
        /// Builds the settings object the client reads on startup. calendarName and tableRef come
        /// from metadata, while the display formats, hours, slot length and language are fixed
        /// defaults. tableRef is null when the named calendar is not found.
        /// </summary>
        public static JSObjectList GetSetting(HttpContext context)
        {
            var list = new JSObjectList();
            var obj = new JSObject();

            var sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var calendar = Meta.Readonly.Get<ICalendarMetaData>(context.Request[calendarNameParam], sessionContext);

            obj["userId"] = context.Request["userId"];
            obj["calendarName"] = context.Request[calendarNameParam];
            obj["tableRef"] = calendar != null ? calendar.TableRef : null;
            // GetColors and GetFavourites read the session from context.Items rather than building
            // one, so that item must already be set for the request.
            obj["colors"] = GetColors(context);
            obj["favourites"] = GetFavourites(context);

            /* Default Parameters */

            obj["hourFormat"] = "24";
            obj["dayFormat"] = "l M d Y";
            obj["weekFormat"] = "m/d(D)";
            obj["monthFormat"] = "m/d";
            obj["fromtoFormat"] = "m/d/Y";
            obj["activeStartTime"] = "00:00";
            obj["activeEndTime"] = "23:59";
            obj["createByDblclick"] = false;
            obj["hideInactiveRow"] = false;
            obj["singleDay"] = false;

            obj["language"] = "en_US";
            // intervalSlot is in the client's own unit. Start and end times span the whole day.
            obj["intervalSlot"] = 30;
            obj["startDay"] = "0";

            list.Add(obj);

            return list;
        }

        /// <summary>
        /// Always returns an empty list, so LoadRepeatEvent reports total 0.
        /// </summary>
        public static JSObjectList GetRepeatEvent(HttpContext context)
        {
            return new JSObjectList();
        }

        /// <summary>
        /// Wraps GetRepeatEvent's list in the BackJson envelope. Parse errors of the callback flag
        /// are not caught here.
        /// </summary>
        public static string LoadRepeatEvent(HttpContext context)
        {
            var callback = context.Request["callback"] != null ? bool.Parse(context.Request["callback"].ToString()) : false;
            var jsObject = new JSObject();
            var calendarList = GetRepeatEvent(context);

            jsObject["total"] = calendarList.Count;
            jsObject["data"] = calendarList;

            return BackJson(jsObject, callback);
        }

        /// <summary>
        /// Moves an event by writing the startDay and endDay request values, as received, into the
        /// calendar's start and end fields. The table comes from the tableName parameter with "#"
        /// appended, and the record from id. On success it answers with the new dates and a rebuilt
        /// popup body.
        /// </summary>
        public static string UpdateEvent(HttpContext context)
        {
            var sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            var calendar = Meta.Readonly.Get<ICalendarMetaData>(context.Request[calendarNameParam], sessionContext);
            var calendarTable = Meta.Readonly.Get<ITableMetaData>(context.Request["tableName"] + "#", sessionContext);
            var body = string.Empty;

            var startDate = context.Request["startDay"];
            var endDate = context.Request["endDay"];
            var callback = context.Request["callback"] != null && bool.Parse(context.Request["callback"]);
            // The raw request strings are handed to the transaction, so any conversion to dates
            // happens inside it.
            var updateValues = new Dictionary<string, object> { { calendar.StartDateFieldRef, startDate }, { calendar.EndDateFieldRef, endDate } };

            try
            {
                using (var objectTransaction = new ObjectTransaction(sessionContext))
                {
                    var response = new SaveAndActionResponse();
                    objectTransaction.AddUpdate(context.Request["tableName"] + "#", context.Request["id"], updateValues, response.errors);
                    objectTransaction.Execute(response.errors, new ExecuteAction(), response);
                    // Commit is reached only when the response is OK and has no errors. Otherwise
                    // the collected error text is thrown, and the catch below turns it into a
                    // success 'false' reply.
                    if (response.OK() && !response.errors.HasErrors())
                    {
                        objectTransaction.Commit();
                    }
                    else
                    {
                        throw new Exception(response.errors.GetMessageText());
                    }
                }
            }
            catch (Exception err)
            {
                return WrapCallback(string.Format("{{'results':[],'total':'0','success':'false','showMessage':'true', 'errorInfo': '{0}'}}", HttpUtility.JavaScriptStringEncode(err.Message)), callback);
            }

            // Runs only after a successful commit. The error path returned earlier.
            body = GetBody(context.Request["id"], calendar, calendarTable, startDate, endDate);
            var result = new JSObject();
            var list = new JSObjectList();
            var calendarObj = new JSObject();
            // The reply echoes the request values rather than re-reading the stored record.
            calendarObj["id"] = context.Request["id"];
            calendarObj["ymd"] = context.Request["startDay"];
            calendarObj["eymd"] = context.Request["endDay"];
            calendarObj["popupBody"] = body;
            list.Add(calendarObj);
            result["total"] = 1;
            result["data"] = list;
            return BackJson(result, callback);
        }

        /// <summary>
        /// Unlike LoadEvents, the callback flag is parsed inside the try, so a bad value becomes an
        /// error reply.
        /// </summary>
        public static string InitialLoad(HttpContext context)
        {
            var callback = false;
            try
            {
                callback = context.Request["callback"] != null ? bool.Parse(context.Request["callback"].ToString()) : false;
                var obj = new JSObject();
                // cs carries the settings, owned the single fixed calendar, and shared and re are
                // always empty lists.
                obj["cs"] = GetSetting(context);
                obj["owned"] = GetCalendar(context);
                obj["shared"] = new JSObjectList();
                obj["re"] = new JSObjectList();
                // Serialized with Json.NET directly, without the success and total envelope that
                // BackJson adds.
                return WrapCallback(JsonConvert.SerializeObject(obj), callback);
            }
            catch (Exception err)
            {
                return WrapCallback(string.Format("{{'results':[],'total':'0','success':'false','showMessage':'true', 'errorInfo': '{0}'}}", HttpUtility.JavaScriptStringEncode(err.Message)), callback);
            }
        }

        /// <summary>
        /// Returns the main field's validation values with their colors, as string arrays whose
        /// third element is the color. Blank colors are replaced in place with defaultColor. A
        /// missing name or calendar yields an empty list.
        /// </summary>
        private static IEnumerable<string[]> GetColors(HttpContext context)
        {
            var calendarName = context.Request[calendarNameParam];

            if (string.IsNullOrWhiteSpace(calendarName))
            {
                return new List<string[]>();
            }

            var sessionContext = (ISessionContext)context.Items[ContextConst.SessionContext];

            var calendar = Meta.Readonly.Get<ICalendarMetaData>(calendarName, sessionContext);

            if (calendar == null)
            {
                return new List<string[]>();
            }

            var colors = AppDesignCtrl.GetValidationListValueWithColors(sessionContext, calendar.TableRef, calendar.MainFieldRef);

            foreach (var color in colors)
            {
                // Each entry needs at least three elements, or indexing throws.
                if (string.IsNullOrWhiteSpace(color[2]))
                {
                    color[2] = defaultColor;
                }
            }

            return colors;
        }

        /// <summary>
        /// Returns the saved searches of the calendar's table for the current role. Only the brief
        /// metadata is loaded, because only TableRef is needed. A missing name or calendar yields
        /// an empty SearchList.
        /// </summary>
        private static SearchList GetFavourites(HttpContext context)
        {
            var calendarName = context.Request[calendarNameParam];

            if (string.IsNullOrWhiteSpace(calendarName))
            {
                return new SearchList();
            }

            var sessionContext = (ISessionContext)context.Items[ContextConst.SessionContext];
            var calendarBrief = Meta.Readonly.Get<ICalendarMetaDataBrief>(calendarName, sessionContext);

            if (calendarBrief == null)
            {
                return new SearchList();
            }

            return SearchController.GetSearchListForRole(calendarBrief.TableRef, sessionContext, sessionContext.CurrentRole());
        }

        /// <summary>
        /// Only data goes through Json.NET. The envelope is concatenated text with single-quoted
        /// keys, and total is inserted through its ToString, for example
        /// "{'success':'true','total':'3','results':[...]}".
        /// </summary>
        private static string BackJson(JSObject jsObject, bool callback)
        {
            var temp = Newtonsoft.Json.JsonConvert.SerializeObject(jsObject["data"]);

            return WrapCallback("{'success':'true','total':'" + jsObject["total"] + "','results':" + (temp != null ? temp : "null") + "}", (bool)callback);
        }

        /// <summary>
        /// When callback is true the prefix is the boolean's own text, "True", giving "True(" + str
        /// + ");". Otherwise str is returned as it is.
        /// </summary>
        private static string WrapCallback(string str, bool callback)
        {
            return callback ? callback.ToString() + "(" + str + ");" : str;
        }

        /// <summary>
        /// Serializes a list with JavaScriptSerializer.
        /// </summary>
        private static string JsonEncode(List<object> data)
        {
            var jsSerializer = new JavaScriptSerializer();
            var json = jsSerializer.Serialize(data);

            return json;
        }

        /// <summary>
        /// Used both as the id value of the "All" filter entries and, localized, as their label.
        /// </summary>
        private static string ALL_FILTER_TEXT = "All";

        /// <summary>
        /// Fallback event color used by GetEventColor and GetColors.
        /// </summary>
        private static string defaultColor = "#D6E7F5";

        /// <summary>
        /// Name of the request parameter that selects the calendar definition.
        /// </summary>
        private static string calendarNameParam = "calendarName";

        /// <summary>
        /// Always returns the status, category and type lists. When a calendar is named, FilterData
        /// also gets entries from each filter field's validation list; an unknown calendar leaves
        /// it empty. The result is the JSObject's string form, not wrapped by WrapCallback.
        /// </summary>
        public static string GetFilters(HttpContext context)
        {
            var sessionContext = (ISessionContext)context.Items[ContextConst.SessionContext];
            var calendarName = context.Request[calendarNameParam];

            var result = new JSObject();

            if (string.IsNullOrWhiteSpace(calendarName))
            {
                var statusList = GetStatusList(sessionContext);
                var categoryList = GetCategoryList(sessionContext);
                var typeList = GetTypeList(sessionContext);

                result["ChangeStatusList"] = statusList;
                result["ChangeCategoryList"] = categoryList;
                result["ChangeTypeList"] = typeList;
            }
            else
            {
                var filterData = new JSObjectList();
                var calendar = Meta.Readonly.Get<ICalendarMetaData>(calendarName, sessionContext);
                
                if(calendar != null)
                {
                    var table = Meta.Readonly.Get<ITableMetaData>(calendar.TableRef, sessionContext);
                    
                    foreach (var fieldRef in calendar.FilterFieldRefs)
                    {
                        // The ValidatedFields indexer runs before the null check, so each filter
                        // ref must be a key there.
                        var field = table.ValidatedFields[fieldRef];
                        if (field != null)
                        {
                            ProcessValidationList(Meta.Readonly.Get<IValidationListDefinition>(field.ValidatorRef, sessionContext), filterData, sessionContext);
                        }
                    }
                }

                var statusList = GetStatusList(sessionContext);
                var categoryList = GetCategoryList(sessionContext);
                var typeList = GetTypeList(sessionContext);

                result["ChangeStatusList"] = statusList;
                result["ChangeCategoryList"] = categoryList;
                result["ChangeTypeList"] = typeList;
                result["FilterData"] = filterData;

            }
            return result.ToString();
        }


        /// <summary>
        /// Maps validation-list record ids to color codes. This happens only when the list's table
        /// has the color column; otherwise the map is empty. Rows with a null color are filtered by
        /// the query, and blank colors are skipped. Ids come from the primary key, so Add sees each
        /// id once.
        /// </summary>
        private static Dictionary<string, string> GetValidationListColors(IValidationListDefinition validationList, ISessionContext sessionContext)
        {
            var colorCodesByField = new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(validationList.TableRef) && Meta.Readonly.Get<ITableMetaData>(validationList.TableRef, sessionContext).Fields.ContainsKey(AppDesignCtrl.colorColumn))
            {
                var query = new ObjectQuery(sessionContext);
                var objTable = query.AddTable(validationList.TableRef);
                var idField = query.AddField(objTable.TableKey, objTable.Table.PrimaryKeyFieldRef);
                var colorField = query.AddField(objTable.TableKey, AppDesignCtrl.colorColumn);

                query.AddWhere(r => r.of[colorField] != null);

                using (query.Connection = new Connection(sessionContext))
                {
                    foreach (var record in query)
                    {
                        var id = record.of[idField].FetchString();
                        var color = record.of[colorField].FetchString();

                        if (!string.IsNullOrWhiteSpace(color))
                        {
                            colorCodesByField.Add(id, color);
                        }
                    }
                }
            }

            return colorCodesByField;
        }

        /// <summary>
        /// Groups the validation list's ids by display text and appends one object per distinct
        /// text. For example, two rows shown as "High" with ids a and b become {DisplayFieldRef:
        /// "High", IdFieldName: ["a","b"]}. Lists without a table add nothing.
        /// </summary>
        private static void ProcessValidationList(IValidationListDefinition validationList, JSObjectList filterData, ISessionContext sessionContext)
        {
            if (!string.IsNullOrWhiteSpace(validationList.TableRef))
            {
                var query = new ObjectQuery(sessionContext);
                var objTable = query.AddTable(validationList.TableRef);
                var idField = query.AddField(objTable.TableKey, objTable.Table.PrimaryKeyFieldRef);
                var displayField = query.AddField(objTable.TableKey, validationList.DisplayValue.FieldRef);

                // Rows are read in sort-field order, so each id list follows that order.
                query.AddOrderBy(validationList.SortField.FieldRef);

                using (query.Connection = new Connection(sessionContext))
                {
                    var tempFilterData = new Dictionary<string, List<string>>();
                    foreach (var record in query)
                    {
                        var id = record.of[idField].FetchString();
                        var display = record.of[displayField].FetchString();

                        if (!tempFilterData.ContainsKey(display))
                        {
                            tempFilterData.Add(display, new List<string>());
                        }

                        tempFilterData[display].Add(id);
                    }

                    foreach (var item in tempFilterData.Keys)
                    {
                        var jsO = new JSObject();
                        jsO[validationList.DisplayValue.FieldRef] = item;
                        jsO[idField.Field.FieldName] = tempFilterData[item];

                        filterData.Add(jsO);
                    }
                }
            }
        }

        /// <summary>
        /// Starts with the "All" entry keyed by RecIdList and Status. Then it adds one entry per
        /// next status, sorted by status text, holding the ids of the workflow rows that lead to
        /// it.
        /// </summary>
        private static JSObjectList GetStatusList(ISessionContext sessionContext)
        {
            var allJsObject = GetAllFilterObject("RecIdList", "Status");

            var jsObjectList = new JSObjectList();

            jsObjectList.Add(allJsObject);

            foreach (var item in PopulateDictionaryOfStatuses(sessionContext).OrderBy(pair => pair.Key))        //get from ChangeStatusWorkflow and do some map
            {
                var jsObject = new JSObject();

                jsObject["Status"] = item.Key;
                jsObject["RecIdList"] = item.Value;

                jsObjectList.Add(jsObject);
            }

            return jsObjectList;
        }

        /// <summary>
        /// results would be sorted by sortOrder, then by recId
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <returns>dictionary where the key is the nextStatus, and the value is a list of recIds - fromStatus ChangeStatusWorkflows</returns>
        private static Dictionary<string, List<string>> PopulateDictionaryOfStatuses(ISessionContext sessionContext)
        {
            var query = new ObjectQuery(sessionContext);
            var objTable = query.AddTable("ChangeStatusWorkFlow#");
            var idField = query.AddField(objTable.TableKey, objTable.Table.PrimaryKeyFieldRef);
            var displayField = query.AddField(objTable.TableKey, "NextStatus");

            // Sorting by SortOrder and then id sets the order of ids within each list. Dictionary
            // keys are later reordered by GetStatusList.
            query.AddOrderBy("SortOrder");
            query.AddOrderBy(idField.Field.FieldName);

            var result = new Dictionary<string, List<string>>();
            using (query.Connection = new Connection(sessionContext))
            {
                foreach (var record in query)
                {
                    var id = record.of[idField].FetchString();
                    var display = record.of[displayField].FetchString();

                    List<string> ids;
                    // The first row for a status creates its list, and later rows append to it.
                    if (!result.TryGetValue(display, out ids))
                    {
                        ids = new List<string>();
                        result.Add(display, ids);
                    }

                    ids.Add(id);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns "All" followed by each category in SortOrder. The "All" entry is keyed by the
        /// primary key field ref, while rows use the id field's name.
        /// </summary>
        private static JSObjectList GetCategoryList(ISessionContext sessionContext)
        {
            var query = new ObjectQuery(sessionContext);
            var objTable = query.AddTable("FRS_CICategory#");
            var idField = query.AddField(objTable.TableKey, objTable.Table.PrimaryKeyFieldRef);
            var displayField = query.AddField(objTable.TableKey, "Category");

            query.AddOrderBy("SortOrder");

            var result = new JSObjectList();

            var allJsObject = GetAllFilterObject(objTable.Table.PrimaryKeyFieldRef, "Category");

            result.Add(allJsObject);

            using (query.Connection = new Connection(sessionContext))
            {
                foreach (var record in query)
                {
                    var jsObject = new JSObject();
                    jsObject[idField.Field.FieldName] = record.of[idField].FetchString();
                    jsObject["Category"] = record.of[displayField].FetchString();

                    result.Add(jsObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns "All" followed by each change type in SortOrder, with ids and labels keyed the
        /// same way as the "All" entry.
        /// </summary>
        private static JSObjectList GetTypeList(ISessionContext sessionContext)
        {
            var query = new ObjectQuery(sessionContext);
            var objTable = query.AddTable("ChangeTypeOfChange#");
            var idField = query.AddField(objTable.TableKey, objTable.Table.PrimaryKeyFieldRef);
            var displayField = query.AddField(objTable.TableKey, "TypeOfChange");

            query.AddOrderBy("SortOrder");

            var allJsObject = GetAllFilterObject(idField.Field.FieldName, "TypeOfChange");

            var result = new JSObjectList();

            result.Add(allJsObject);

            using (query.Connection = new Connection(sessionContext))
            {
                foreach (var record in query)
                {
                    var jsObject = new JSObject();
                    jsObject[idField.Field.FieldName] = record.of[idField].FetchString();
                    jsObject["TypeOfChange"] = record.of[displayField].FetchString();

                    result.Add(jsObject);
                }
            }

            return result;
        }

        /// <summary>
        /// The id stays the untranslated "All" text so it can be matched, and only the label is
        /// localized through S._S.
        /// </summary>
        private static JSObject GetAllFilterObject(string idFieldName, string fieldName)
        {
            var jsObject = new JSObject();

            jsObject[idFieldName] = ALL_FILTER_TEXT;
            jsObject[fieldName] = S._S(ALL_FILTER_TEXT);

            return jsObject;
        }

        /// <summary>
        /// Extension used by this class's queries. It orders ascending by the named field on the
        /// query's first table, so it cannot order by a field of a joined table.
        /// </summary>
        private static void AddOrderBy(this ObjectQuery query, string fieldName)
        {
            query.AddOrderBy(r => r.of[query.FirstTable.TableKey, fieldName], OrderByDirection.Ascending);
        }

    }
}
