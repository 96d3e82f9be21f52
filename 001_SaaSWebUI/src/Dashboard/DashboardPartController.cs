/*
 * Manages dashboard parts: it creates chart and pivot part records with change log entries, builds
 * the rows a chart series displays from its XML query definition, checks the length of translated
 * titles and button texts in a part's JSON config, and HTML-encodes user-facing strings in that
 * config. GetChartData drives the chart path. It reads the dashboard item, picks the normal or
 * drilldown series, and either runs each series query directly or, for fields with
 * recalculate-on-load rules, fetches raw rows and groups, aggregates and sorts them in memory. All
 * series write into one dictionary keyed by the formatted label, so rows that share a label merge.
 * The encoding helpers walk a parsed JSON dictionary along a path of property names and
 * reserialize only when a value changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Xml.Linq;

using ExtJs;

using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.Permissions.Controllers;

using JsonReadWrite;

using SaaS.Localization;
using SaaS.MetaObject;
using SaaS.ModuleManagement.V1.MetaData;

using DataLayer;
using DataLayer.Logging;
using DataLayer.Localization;
using DataLayer.Mapping;
using static DataLayer.Meta;
using DataLayer.MaterializedViews;
using DataLayer.Modularization;
using DataLayer.Html;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Builder;
using ServiceManager.HttpContextCore;
using SaaS.Shared;
using SaaS.Shared.Collections.Extensions;
using AppServer.ObjectMatch;
using AppServer.ObjectMatch.Entities;
using DataLayer.ChangeLogs;
using SaaS.StandardizedMetadata;
using DataLayer.Web;
using SaaS.Core.Authorization;
using DataLayer.SchemaMigration;
using HEAT.Localization;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.MenuManagement;
using System.Net;
using System.Web.UI.WebControls;

using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Charts;
using SaaS.WebUI.Kendo;
using SaaS.WebUI.MetaObject;
using SaaS.WebUI.Models;
using SaaS.WebUI.Modularization;
using SaaS.WebUI.Multitenancy.Controllers;
using SaaS.WebUI.Services;
using SaaS.WebUI.Servicedesk;
using AppServer.CacheNotifications;

using SaaS.Core.Forms.Notifications.Types;

using DataLayer.Compatibility.SMModel;

using DataLayer.Core.Core.Web;
using HEAT.Form.Repository;
using HEAT.Form.Repository.Routing;

namespace SaaS.WebUI.Dashboard
{
    public partial class DashboardPartController
    {
        /// <summary>
        /// Limits for the title and description of a part; ValidateTranslations applies them only
        /// to the en-US translation entries.
        /// </summary>
        const int partTitleMaxLength = 100;
        const int partDescriptionMaxLength = 100;

        /// <summary>
        /// Limits for command button text and tooltip, checked per button inside the tools list and
        /// in the left, right and palette lists of both command toolbars.
        /// </summary>
        const int commandButtonTextMaxLength = 64;
        const int commandButtonTooltipMaxLength = 300;

        /// <summary>
        /// Module passed to every create, edit and rights lookup in this class, so all dashboard
        /// part permission checks go through the same module.
        /// </summary>
        private const DataLayer.Security.Authorization.SystemModule DASHBOARDMODULE = DataLayer.Security.Authorization.SystemModule.DashboardPart;

        /// <summary>
        /// Runs only for sessions whose language pack is not the default; otherwise the XML is
        /// returned untouched. Each field's native text is swapped for its foreign text inside
        /// Title elements, in plain or CDATA form. Matching is exact string matching, so a title
        /// with extra whitespace or different escaping is left as it is. Replace changes every
        /// occurrence, and the fields are applied in list order, so a later field whose native
        /// value equals an earlier foreign value would translate it again.
        /// </summary>
        private static string LocalizeChartDataXML(string xmlDef, List<LocalizedField> localizedFields, ISessionContext session)
        {
            if (!session.IsDefaultLanguagePack())
            {
                foreach (var fld in localizedFields)
                {
                    if (xmlDef.Contains("<Title>" + fld.NativeValue + "</Title>"))
                    {
                        xmlDef = xmlDef.Replace("<Title>" + fld.NativeValue + "</Title>", "<Title>" + fld.ForeignValue + "</Title>");
                    }
                    else if (xmlDef.Contains("<Title><![CDATA[" + fld.NativeValue + "]]></Title>"))
                    {
                        xmlDef = xmlDef.Replace("<Title><![CDATA[" + fld.NativeValue + "]]></Title>", "<Title><![CDATA[" + fld.ForeignValue + "]]></Title>");
                    }
                }
            }

            return xmlDef;
        }

        /// <summary>
        /// Localizes calculation field in chart XML from query fields
        /// </summary>
        /// <param name="xmlDef">Chart part XML config</param>
        /// <param name="localizedFields">Localized fields</param>
        /// <param name="session">ISessionContext API</param>
        /// <returns></returns>
        private static string LocalizeChartXML(string xmlDef, List<LocalizedField> localizedFields, ISessionContext session)
        {
            // Works in two passes that first collect a map from each matched expression to its
            // replacement text and only then rewrite the XML. Collecting first means each distinct
            // expression is resolved once, however often it appears.
            string lookupString;

            // Matches _$Q(...) expressions whose argument holds no square brackets, with optional
            // single quotes; e.g. _$Q('Status') is matched and yields the lookup name Status.
            Regex rgx = new Regex("_\\$Q\\('?[^\\[\\]]*?'?\\)");
            MatchCollection matches = rgx.Matches(xmlDef);
            string dataField;

            Dictionary<string, string> matchValues = new Dictionary<string, string>();

            //Iterate through matches and find corresponding values to 
            //replace serverside _$Q(@x) expressions with, to pass into name attr
            foreach (Match m in matches)
            {
                // The map is keyed by the full matched text, so a repeated expression is resolved
                // only on its first occurrence.
                if (!matchValues.ContainsKey(m.ToString()))
                {
                    // Strips the _$Q( wrapper, every closing parenthesis and every single quote,
                    // leaving the bare name used for the translation lookup.
                    lookupString = m.ToString().Replace("_$Q(", "").Replace(")", "").Replace("'", "");
                    // Translated chart config entries are stored under property names prefixed
                    // with Config\, so the bare name must get the same prefix to be found.
                    var fld = localizedFields.Find(s => s.PropertyName == "Config\\" + lookupString);
                    if (fld != null && !String.IsNullOrEmpty(fld.ForeignValue))
                    {
                        dataField = fld.ForeignValue;
                        matchValues.Add(m.ToString(), dataField);
                    }
                    else
                    {
                        // With no usable translation the expression is replaced by the bare name
                        // itself, so the output never keeps the _$Q( wrapper for names this
                        // pattern matches.
                        matchValues.Add(m.ToString(), lookupString);
                    }
                }
            }

            //Look for SQL statements with fully qualified name that are contained with an _$Q(@x) expression 
            //Example Output: _$Q([Bradalin_Asset].[AssetTag])
            Regex SQLRgx = new Regex("_\\$Q\\(\\[.*?\\].*?\\)");
            // These bracketed matches never overlap the first pattern, which excludes square
            // brackets, so each expression is resolved by only one of the two passes.
            MatchCollection SQLMatches = SQLRgx.Matches(xmlDef);
            foreach (Match m in SQLMatches)
            {
                string result = m.ToString();
                // fieldName is the text between the first ']' and the final ')', and tableName is
                // the text between the opening '[' and that ']'. For _$Q([Tbl]Fld), of length 13
                // with ']' at index 8, fieldName is Substring(9, 3) = Fld and tableName is
                // Substring(5, 3) = Tbl.
                int position = result.IndexOf(']');
                string fieldName = result.Substring(position + 1, result.Length - position - 2);
                string tableName = result.Substring(5, result.Length - fieldName.Length - 7);
                // When the table is unknown the expression gets no entry and is left unchanged in
                // the XML.
                ITableMetaData tableData = Meta.Readonly.Get<ITableMetaData>(tableName, session);

                if (tableData != null)
                {
                    IFieldMetaData outFieldData; ;
                    tableData.Fields.TryGetValue(fieldName, out outFieldData);
                    // Translation lookup goes by the field's display name with the Config\ prefix,
                    // not by its column name.
                    var fld = localizedFields.Find(s => s.PropertyName == "Config\\" + outFieldData?.DisplayName);
                    if (!matchValues.ContainsKey(m.ToString()))
                    {
                        // The replacement falls back in order: translated display name, then plain
                        // display name, then the raw field text when the field is missing from the
                        // table metadata.
                        if (outFieldData != null)
                        {
                            if(fld != null && !String.IsNullOrEmpty(fld.ForeignValue))
                            {
                                matchValues.Add(m.ToString(), fld.ForeignValue);
                            } else
                            {
                                matchValues.Add(m.ToString(), outFieldData.DisplayName);
                            }
                        }
                        else
                        {
                            matchValues.Add(m.ToString(), fieldName);
                        }
                    }
                }
            }

            // Every key is a full _$Q(...) expression, so the replacements only touch those
            // expressions and not other text in the XML.
            foreach (KeyValuePair<string, string> k in matchValues)
            {
                xmlDef = xmlDef.Replace(k.Key, k.Value);
            }

            return xmlDef;
        }

        /// <summary>
        /// Single throws when the dashboard has no item with this Id or has more than one. A
        /// missing advRule element or SavedSearchId attribute yields null, which callers treat as
        /// "no saved search".
        /// </summary>
        private static SearchDefinition GetSearchDefinition(string dashboardXml, string itemId, ISessionContext sessionContext)
        {
            XElement iconConfig = XElement.Parse(dashboardXml).Element("Items").Elements("Item").Single(el => el.Attribute("Id").Value == itemId).Element("advRule");
            if (iconConfig == null)
            {
                return null;
            }

            XAttribute savedSearchId = iconConfig.Attribute("SavedSearchId");
            if (savedSearchId == null)
            {
                return null;
            }

            SearchDefinition search = SearchController.GetSearchDefinitionWithConditions(savedSearchId.Value, sessionContext);
            // Deserializing the stored query into SearchCondition objects and serializing it again
            // rewrites the query in the shape those objects produce, so callers receive a uniform
            // condition list.
            var serial = new ExtJs.JavaScriptSerializer();
            var conditions = serial.Deserialize<List<MetaDataDefinition.Revisions.R1.SearchCondition>>(search.Query);
            search.Query = serial.Serialize(conditions);

            return search;
        }

        /// <summary>
        /// Returns the new part's id. The id is generated before the checks so that CheckPartName
        /// can compare the title against other parts while excluding this id. Both permission
        /// checks run before any connection is opened, so a denied user leaves no row and no log
        /// entry.
        /// </summary>
        public static String SaveChart(String Title, String Config, String Data, String Association, ISessionContext session)
        {
            String id = ODB.NewGuid(session.ApplicationID());
            DateTime now = DateTime.UtcNow;
            String user = session.LoginID();
            string type = DashboardPartType.dashboardchartpanel.ToString(); 

            // A null owner makes CheckDashboardPartSecurity test the create right rather than the
            // edit right.
            CheckDashboardPartSecurity(session, null);
            // A separate check on the associated business object, which the user must be allowed
            // to create parts for, in addition to the general dashboard part right.
            MetaDataPermissionsController.ValidateBOPermissions<DashboardPart>(Association, SaaS.WebUI.Services.Op.Create, session);

            // Translations are loaded before the insert because the change log metadata built
            // below embeds them.
            var localizedValuesDic = DashboardLocalizationController.GetTranslationsByType("Bradalin_def_DashboardPart", session);
            using (Connection connection = new Connection(session))
            {
                CheckPartName(Title, id, connection);
                Insert ins = new Insert("Bradalin_def_DashboardPart")
                {
                    Connection = connection
                };

                // Creator and last modifier are the same login with the same UTC timestamp, since
                // this is a fresh row.
                ins.SetValue("RecId", id);
                ins.SetValue("Name", Title);
                ins.SetValue("Data", Data);
                ins.SetValue("Config", Config);
                ins.SetValue("ObjectId", Association);
                ins.SetValue("Type", type);
                ins.SetValue("CreatedBy", user);
                ins.SetValue("CreatedDateTime", now);
                ins.SetValue("LastModBy", user);
                ins.SetValue("LastModDateTime", now);
                ins.Execute();

                //write change log;
                var newDbPartMeta = MetadataStandardizer.NativeToStandard(SaaS.WebUI.MetadataServices.ChartpartMetadata.Get(connection, localizedValuesDic, id));
                // The log entry is built from the row read back through the same connection, so it
                // records the stored values. OpType "C" marks a creation, OldXml is null because
                // nothing existed before, and ObjectId combines the title and id, e.g. "Sales
                // (abc)".
                var cl = new ChangeLogState()
                {
                    ToLog = true,
                    OpType = "C",
                    ObjectId = Title + " (" + id + ")",
                    ObjectType = StandardizedMetadata.MetadataType.DashboardPart.ToString(),
                    OldXml = null,
                    NewXml = newDbPartMeta,
                    OnBusinessObject = StandardizedMetadata.MetadataExtensions.ReadBusinessObjectB4Pluralized(newDbPartMeta)
                };
                DataLayer.ChangeLogger.LogChangeLog(session, connection, new[] { cl });
            }

            return id;
        }

        /// <summary>
        /// Same flow as SaveChart, but it stores a pivot part with no Data column and logs it as
        /// special part metadata read through SpecialpartMetadata.
        /// </summary>
        public static String savePivotGridData(String Title, String Config, String Association, ISessionContext session)
        {
            String id = ODB.NewGuid(session.ApplicationID());
            DateTime now = DateTime.UtcNow;
            String user = session.LoginID();
            string type = DashboardPartType.dashboardpivotpart.ToString();

            CheckDashboardPartSecurity(session, null);
            MetaDataPermissionsController.ValidateBOPermissions<DashboardPart>(Association, SaaS.WebUI.Services.Op.Create, session);

            var localizedValuesDic = DashboardLocalizationController.GetTranslationsByType("Bradalin_def_DashboardPart", session);
            using (Connection connection = new Connection(session))
            {
                CheckPartName(Title, id, connection);
                Insert ins = new Insert("Bradalin_def_DashboardPart")
                {
                    Connection = connection
                };

                ins.SetValue("RecId", id);
                ins.SetValue("Name", Title);
                ins.SetValue("Config", Config);
                ins.SetValue("ObjectId", Association);
                ins.SetValue("Type", type);
                ins.SetValue("CreatedBy", user);
                ins.SetValue("CreatedDateTime", now);
                ins.SetValue("LastModBy", user);
                ins.SetValue("LastModDateTime", now);
                ins.Execute();

                //write change log;
                var newDbPartMeta = MetadataStandardizer.NativeToStandard(SaaS.WebUI.MetadataServices.SpecialpartMetadata.Get(connection, localizedValuesDic, id));
                var cl = new ChangeLogState()
                {
                    ToLog = true,
                    OpType = "C",
                    ObjectId = Title + " (" + id + ")",
                    ObjectType = StandardizedMetadata.MetadataType.SpecialPartMetaData.ToString(),
                    OldXml = null,
                    NewXml = newDbPartMeta,
                    OnBusinessObject = StandardizedMetadata.MetadataExtensions.ReadBusinessObjectB4Pluralized(newDbPartMeta)
                };
                DataLayer.ChangeLogger.LogChangeLog(session, connection, new[] { cl });
            }

            return id;
        }

        /// <summary>
        /// Expects a record whose dashboard part columns use the dp alias. The title is replaced by
        /// a translation only when the list has an entry for this RecId with PropertyName "Name"
        /// and a non-empty foreign value. Rights are computed against the part's creator, so the
        /// owner can get more rights than other users.
        /// </summary>
        internal static ChartDBPart GetChartDBParts(Record r, List<LocalizedField> fields, ISessionContext SessionContext)
        {
            string id = r.tf["dp.RecId"];            
            var title = r.tf["dp.Name"].GetString();
            if (fields != null && fields.Count > 0)
            {
                var fld = fields.Find(s => s.ObjectName == r.tf["dp.RecId"].GetString() && s.PropertyName == "Name");
                if (fld != null && !String.IsNullOrEmpty(fld.ForeignValue))
                {
                    title = fld.ForeignValue;
                }
            }
            ChartDBPart ChartDBPart = new ChartDBPart(id, title)
            {
                DashboardPartRights = SystemPermissionController.GetObjectSecurityRight(DASHBOARDMODULE, SessionContext, r.tf["dp.Createdby"].GetString()),
                Config = r.tf["dp.Config"].GetString()
            };
            
            return ChartDBPart;
        }

        /// <summary>
        /// Convenience overload that starts with no saved search; the search definition resolved by
        /// the full overload is thrown away, so each call resolves it again.
        /// </summary>
        public static List<JSObject> GetChartData(string id, string itemId, string ddId, Dictionary<String, Object> filter, ISessionContext context, string dashboardXml)
        {
            string savedSearch = null;
            return GetChartData(id, itemId, ddId, filter, context, dashboardXml, ref savedSearch);
        }

        /// <summary>
        /// Formats with the general format and invariant culture, so 1234.5m becomes "1234.5"
        /// whatever the session culture is. Chart label keys and values therefore compare and
        /// serialize the same for every user.
        /// </summary>
        public static string ConvertToString<T>(T value) where T : IFormattable
        {
            return value.ToString(string.Empty, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decides whether the database can run the series query as written. It collects the table
        /// from the From element (the last one wins) and every field named in a Name attribute or
        /// after the colon of a Function attribute, e.g. "sum:Cost" adds Cost. It returns false as
        /// soon as one of those fields has a calculated rule marked RecalculateOnLoad, because such
        /// values exist only after load and have to be aggregated in memory.
        /// </summary>
        private static bool IsSimpleQuery(XElement query, ISessionContext sessionContext)
        {
            string tableRef = string.Empty;
            var fields = new List<string>();

            query.Descendants("From")
                .ForEach(t =>
                {
                    tableRef = SearchConditionParser.ParseTableName(t.Attribute("Object").Value);
                });
            query.Descendants("Fields")
                .ForEach(e =>
                {
                    e.Elements("Field")
                     .ForEach(f =>
                     {
                         var funcAttr = f.Attribute("Function");
                         if(funcAttr != null)
                         {
                             // The Function attribute must have the form function:field; a value
                             // with no colon leaves no index 1.
                             var functionData = funcAttr.Value.Split(':');
                             if (!fields.Contains(functionData[1]))
                             {
                                 fields.Add(functionData[1]);
                             }
                         }

                         var nameAttr = f.Attribute("Name");
                         if (nameAttr != null && !fields.Contains(nameAttr.Value))
                         {
                             fields.Add(nameAttr.Value);
                         }
                     });
                });

            var meta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);

            foreach (var field in fields)
            {
                // Only fields that have a calculated rule can force the in-memory path; plain
                // columns always pass.
                if (meta.CalculatedRules.ContainsKey(field) && meta.CalculatedRules[field].RecalculateOnLoad)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads what the in-memory path needs before RemoveAggregateFunctions strips it from the
        /// query: the aggregate function and value field from a Function attribute (the last one
        /// wins), OrderBy fields, and date grouping entries. It then resolves the value field's
        /// data type from table metadata, e.g. Function="avg:Cost" gives AggregationFunc "avg" and
        /// Cost's type.
        /// </summary>
        private static ExtQueryData GetExtendedQueryData(ISessionContext sessionContext, XElement query)
        {
            string tableRef = string.Empty;
            string valueFieldName = string.Empty;

            query.Descendants("From")
                .ForEach(t =>
                {
                    tableRef = SearchConditionParser.ParseTableName(t.Attribute("Object").Value);
                });

            var queryData = new ExtQueryData()
            {
                OrderBy = new List<OrderByField>(),
                GroupByDateTime = new List<GroupByDateTime>()
            };

            query.Descendants("Fields")
                .ForEach(e =>
                {
                    e.Elements("Field")
                         .ForEach(f =>
                         {
                             var funcAttr = f.Attribute("Function");
                             if (funcAttr != null)
                             {
                                 var functionData = funcAttr.Value.Split(':');
                                 queryData.AggregationFunc = functionData[0];
                                 valueFieldName = functionData[1];
                             }
                         });
                });

            query.Descendants("OrderBy")
                .ForEach(e =>
                {
                    e.Elements("Field")
                         .ForEach(f =>
                         {
                             var nameAttr = f.Attribute("Name");
                             var aliasAttr = f.Attribute("As");
                             // Name and alias each fall back to the other, so both are always set;
                             // a later check compares Alias against "value" to tell ordering by
                             // total from ordering by label.
                             if (nameAttr != null || aliasAttr != null)
                             {
                                 OrderByField orderFld = new OrderByField()
                                 {
                                     Name = nameAttr?.Value ?? aliasAttr.Value,
                                     Alias = aliasAttr?.Value ?? nameAttr.Value
                                 };
                                 var directionAttr = f.Attribute("Direction");
                                 if (directionAttr != null)
                                 {
                                     orderFld.Direction = directionAttr.Value;
                                 }
                                 else
                                 {
                                     // Order fields with no Direction attribute sort ascending.
                                     orderFld.Direction = "ASC";
                                 }

                                 queryData.OrderBy.Add(orderFld);
                             }
                             else
                             {
                                 throw new Exceptions.UserInterfaceException(S._E("Incorrect chart format: order by has no name or alias"));
                             }
                         });
                });

            // Each GroupByDateTime element needs a Unit child with a Value attribute and a Field
            // child with a Name attribute; any missing part stops the load with a format error.
            query.Descendants("GroupByDateTime")
                .ForEach(e =>
                {
                    var unit = e.Element("Unit");
                    var fld = e.Element("Field");

                    if (unit != null && fld != null)
                    {
                        var unitAttr = unit.Attribute("Value");
                        var fldAttr = fld.Attribute("Name");

                        if (unitAttr != null && fldAttr != null)
                        {
                            GroupByDateTime orderFld = new GroupByDateTime()
                            {
                                Name = fldAttr.Value,
                                Unit = unitAttr.Value
                            };

                            queryData.GroupByDateTime.Add(orderFld);

                        }
                        else
                        {
                            throw new Exceptions.UserInterfaceException(S._E("Incorrect chart format: group by date has no unit and name"));
                        }
                    }
                    else
                    {
                        throw new Exceptions.UserInterfaceException(S._E("Incorrect chart format: group by date has no unit and name"));
                    }
                });

            var meta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);

            // A count with an empty field name has no column to type, so its values are treated as
            // Long counts; any other unknown value field is a format error.
            if (meta.Fields.ContainsKey(valueFieldName))
            {
                queryData.ValueFieldType = meta.Fields[valueFieldName].DataType;
            }
            else if (string.IsNullOrWhiteSpace(valueFieldName) && queryData.AggregationFunc.Equals("count", StringComparison.InvariantCultureIgnoreCase))
            {
                queryData.ValueFieldType = DBDataType.Long;
            }
            else
            {
                throw new Exceptions.UserInterfaceException(S._E("Incorrect chart format: value field '{0}' not found in table {1}", valueFieldName, meta.TableRef));
            }

            return queryData;
        }

        /// <summary>
        /// Changes the passed element in place and returns the same instance, so the series Query
        /// inside the parsed dashboard XML is rewritten too. That is why GetExtendedQueryData has
        /// to run first. Count fields are removed entirely. Other aggregate fields become plain
        /// fields aliased "Value", e.g. Function="sum:Cost" Type="Decimal" becomes Name="Cost"
        /// As="Value" Type="Decimal", so the database returns raw rows.
        /// </summary>
        private static XElement RemoveAggregateFunctions(XElement query)
        {
            query.Descendants("Fields")
                .ForEach(e =>
                {
                    e.Elements("Field")
                         .ForEach(f =>
                         {
                             var funcAttr = f.Attribute("Function");
                             if (funcAttr != null)
                             {
                                 var functionData = funcAttr.Value.Split(':');
                                 if (functionData[0].Equals("count", StringComparison.InvariantCultureIgnoreCase))
                                 {
                                     f.Remove();
                                 }
                                 else
                                 {
                                     var nameField = functionData[1];
                                     // The original Type attribute is read before RemoveAttributes
                                     // clears it and is then added back, so the field keeps its
                                     // declared type.
                                     var typeAttr = f.Attribute("Type").Value;
                                     f.RemoveAttributes();
                                     f.Add(new XAttribute("Name", nameField));
                                     f.Add(new XAttribute("As", "Value"));
                                     f.Add(new XAttribute("Type", typeAttr));
                                 }
                             }
                             else
                             {
                                 // Dropping IgnoreField makes non-aggregate fields come back from
                                 // the query, since the in-memory grouping needs their values as
                                 // labels.
                                 var ignoreFldAttr = f.Attribute("IgnoreField");
                                 if (ignoreFldAttr != null)
                                 {
                                     ignoreFldAttr.Remove();
                                 }
                             }
                         });
                });

            // Only direct children are removed. Without ordering and grouping the database returns
            // every raw row, and the code sorts and groups them itself.
            query.Elements("OrderBy").Remove();

            query.Elements("GroupBy").Remove();

            query.Elements("GroupByDateTime").Remove();

            return query;
        }

        /// <summary>
        /// Turns a label value into the string key used for grouping. Null becomes an empty string
        /// and non-date values are formatted with invariant culture. Dates with no grouping are
        /// formatted as invariant short dates (MM/dd/yyyy). Grouped dates are first moved from UTC
        /// into the session time zone and then cut down to the start of their unit, so all rows in
        /// one period share one key.
        /// </summary>
        private static string CustomFormat(object objValue, GroupByDateTime groupByDateTime, ISessionContext sessionContext)
        {
            bool isDate = objValue is DateTime;
            if (objValue == null)
            {
                return string.Empty;
            }
            else if (isDate)
            {
                DateTime dtValue = (DateTime)objValue;
                if (groupByDateTime == null)
                {
                    return dtValue.ToString("d", CultureInfo.InvariantCulture);
                }
                else
                {
                    var timezone = sessionContext.Timezone();
                    if (timezone != null)
                    {
                        dtValue = TimeZoneInfo.ConvertTimeFromUtc(dtValue, timezone);

                    }
                    switch (groupByDateTime.Unit)
                    {
                        case "year":
                            return dtValue.ToString("01/01/yyyy", CultureInfo.InvariantCulture);
                        case "quarter":
                            // Maps a month to the first month of its quarter: month 8 gives ((8 -
                            // 1) / 3 * 3) + 1 = 7. The month number goes into the format string
                            // without zero padding, unlike the "month" case.
                            int quarterStart = ((dtValue.Month - 1) / 3 * 3) + 1;
                            return dtValue.ToString(string.Format("{0}/01/yyyy", quarterStart), CultureInfo.InvariantCulture);
                        case "month":
                            return dtValue.ToString("MM/01/yyyy", CultureInfo.InvariantCulture);
                        case "week":
                            // Steps back one day at a time to the previous Monday, so weeks are
                            // keyed by their Monday; a Monday keeps its own date.
                            while (dtValue.DayOfWeek != DayOfWeek.Monday)
                            {
                                dtValue = dtValue.AddDays(-1);
                            }
                            return dtValue.ToString("d", CultureInfo.InvariantCulture);
                        // Units other than year, quarter, month and week group by calendar day.
                        default:
                            return dtValue.ToString("d", CultureInfo.InvariantCulture);
                    }
                }
            }
            else if (objValue is IFormattable)
            {
                return ConvertToString((IFormattable)objValue);
            }
            else
            {
                return objValue.ToString();
            }
        }

        /// <summary>
        /// Count returns how many values the group holds, as does an empty list for any function.
        /// Sum adds the values and avg divides that sum by the count, e.g. 2, 3 and 7 give 12 for
        /// sum and 4 for avg. Each item must be a boxed decimal, because unboxing needs the exact
        /// type; the caller guarantees this by storing 0.0M for nulls and 1.0M for counted rows.
        /// </summary>
        private static decimal CalculateAggregate(List<object> list, string function, DBDataType type)
        {
            int listCount = list.Count;
            decimal aggregate = 0;
            if (function.Equals("count", StringComparison.InvariantCultureIgnoreCase) || listCount == 0)
            {
                return listCount;
            }
            

            foreach (object o in list)
            {
                if (type == DBDataType.DateTime)
                {
                    aggregate += (decimal)o;
                }
                else if (type == DBDataType.Decimal || type == DBDataType.Int || type == DBDataType.Long || type == DBDataType.Currency)
                {
                    aggregate += (decimal)o;
                }
                else
                {
                    throw new Exceptions.UserInterfaceException(S._E("Incorrect chart format: aggregate field has incorrect data type"));
                }
            }

            if (function.Equals("sum", StringComparison.InvariantCultureIgnoreCase))
            {
                return aggregate;
            }
            else if (function.Equals("avg", StringComparison.InvariantCultureIgnoreCase))
            {
                return aggregate / listCount;
            }
            else
            {
                throw new Exceptions.UserInterfaceException(S._E("Incorrect chart format: aggredate function {0} incorrect", function));
            }
        }

        /// <summary>
        /// Returns one JSObject per distinct label, holding values keyed "seriesId_field". A
        /// non-empty savedSearch from the caller is used as is; otherwise it is built from the
        /// item's advRule and written back through ref, so callers can reuse it. The filter
        /// dictionary is modified: any previous SavedSearch entry is replaced.
        /// </summary>
        public static List<JSObject> GetChartData(string id, string itemId, string drilldownId, Dictionary<String, Object> filter, ISessionContext sessionContext, string dashboardXml, ref string savedSearch)
        {
            // Single throws when the item Id is missing or appears more than once in the dashboard
            // XML.
            XElement iconConfig = XElement.Parse(dashboardXml).Element("Items").Elements("Item").Single(el => el.Attribute("Id").Value == itemId);
            XElement advRule = iconConfig.Element("advRule");
            XAttribute savedSearchId = null;
            if (advRule != null)
            {
                savedSearchId = advRule.Attribute("SavedSearchId");
            }

            // The old entry has to go first, both so a stale search from an earlier call is not
            // applied and so the Add calls below do not fail on a duplicate key.
            if (filter.ContainsKey("SavedSearch"))
            {
                filter.Remove("SavedSearch");
            }

            if (!string.IsNullOrEmpty(savedSearch))
            {
                filter.Add("SavedSearch", savedSearch);
            }
            else if (savedSearchId != null)
            {
                var search = GetSearchDefinition(dashboardXml, itemId, sessionContext);
                if (search != null)
                {
                    var serial = new System.Web.Script.Serialization.JavaScriptSerializer();
                    savedSearch = serial.Serialize(search);
                    filter.Add("SavedSearch", savedSearch);
                }
            }

            // Key under which each row carries its horizontal axis label, built from the axis
            // series id and label field; Series="s1" with LabelField="Status" gives "s1_Status".
            XElement HAxis = iconConfig.Element("View").Element("HAxis");
            string Hasix = HAxis.Attribute("Series").Value + "_" + HAxis.Attribute("LabelField").Value;
            IEnumerable<XElement> series = iconConfig.Elements("Series").Elements("Item");
            // If this is a drilldown simply create a record
            if (!string.IsNullOrEmpty(drilldownId))
            {
                // In a drilldown the axis is replaced only when the drilldown item exists, but the
                // series list is always replaced; an unknown drilldown id leaves no series and so
                // returns an empty list.
                var ddData = iconConfig.Descendants("DrillDown").Elements("Item").Where(el => el.Attribute("Id").Value == drilldownId);
                var dd = ddData.FirstOrDefault();
                if (dd != null)
                {
                    HAxis = dd.Element("View").Element("HAxis");
                    Hasix = HAxis.Attribute("Series").Value + "_" + HAxis.Attribute("LabelField").Value;
                }
                series = iconConfig.Descendants("DrillDown").Elements("Item").Where(el => el.Attribute("Id").Value == drilldownId).Elements("Series").Elements("Item");
            }

            string valuefield = string.Empty;
            string Labelfield = string.Empty;
            string LabelfieldNaming = string.Empty;
            // Shared across all series, so series whose label values match write into the same row
            // object.
            Dictionary<string, JSObject> dic = new Dictionary<string, JSObject>();
            foreach (var s in series)
            {
                string id1 = s.Attribute("Id").Value;
                string valuefieldname = s.Attribute("ValueField").Value;
                XElement query = s.Element("Query");

                // The direct path lets the database aggregate. The other path is taken when a
                // queried field is recalculated on load, and it aggregates in memory.
                if (IsSimpleQuery(query, sessionContext))
                {
                    XmlQuery xmlQuery = new XmlQuery(sessionContext, query, filter);
                    ObjectQuery objQuery = xmlQuery.GetQuery();
                    if (xmlQuery.Errors.Count > 0)
                    {
                        // Query build errors are reported with the series id in front so the
                        // failing series can be identified.
                        throw new Exception(string.Format(S._S("Series '{0}'"), id1) + string.Join("\n", xmlQuery.Errors.ToArray()));
                    }
                    objQuery.ReturnComplexTypes = true;
                    var queryFields = s.Element("Query").Element("Fields");
                    // A third field in the query acts as a second label that splits the values
                    // into columns. The last field's Name becomes that label, and because the
                    // variable lives outside the loop, once set it stays in force for every later
                    // series.
                    if (queryFields != null && queryFields.Elements("Field").Count() > 2)
                    {
                        LabelfieldNaming = queryFields.Elements("Field").Last().Attributes("Name").ToList()[0].Value.ToString();
                    }
                    // The series LabelField must be a field alias in the query; its value becomes
                    // the row key.
                    QueryField chdField = xmlQuery.FieldAliasMap[s.Attribute("LabelField").Value];
                    using (IConnection conn = objQuery.Connection = new Connection(sessionContext))
                    {
                        foreach (var rec in objQuery.BuildDashboardQuery())
                        {
                            // Dates become invariant short dates and other formattable values use
                            // invariant formatting, so the same value gives the same key on every
                            // request.
                            var valueData = rec.of[chdField].GetValue();
                            string chValue;
                            if (valueData is DateTime)
                            {
                                DateTime dtValue = (DateTime)valueData;
                                chValue = dtValue.ToString("d", CultureInfo.InvariantCulture);
                            }
                            else if (valueData is IFormattable)
                            {
                                chValue = ConvertToString((IFormattable)valueData);
                            }
                            else
                            {
                                chValue = rec.of[chdField].GetString();
                            }

                            if (string.IsNullOrEmpty(chValue))
                            {
                                // An empty label becomes a single space so it still makes a usable
                                // dictionary key; the in-memory path uses the same space for empty
                                // labels, so both paths merge into the same row.
                                chValue = " ";
                            }

                            bool keyExists = false;
                            JSObject jchd = null;
                            if (dic.TryGetValue(chValue, out jchd))
                            {
                                keyExists = true;
                            }
                            else
                            {
                                jchd = new JSObject();
                                dic.Add(chValue, jchd);
                            }
                            // With no second label, every query field is copied into the row as
                            // "seriesId_alias". When the label row already existed, the "value"
                            // field is added to the stored amount through AddFields instead of
                            // overwriting it, once per record. For example, two records labelled
                            // Open with values 3 and 4 leave s1_Value as "7".
                            if (LabelfieldNaming == String.Empty)
                            {
                                foreach (var o in query.Element("Fields").Elements("Field"))
                                {
                                    string Fieldaliasname = (string)o.Attribute("As") ?? (string)o.Attribute("Name");
                                    if (keyExists && string.Equals(Fieldaliasname, "value", StringComparison.OrdinalIgnoreCase))
                                    {
                                        jchd[id1 + "_" + Fieldaliasname] = AddFields(jchd[id1 + "_" + Fieldaliasname], rec.of[xmlQuery.FieldAliasMap[Fieldaliasname]]);
                                        keyExists = false;
                                    }
                                    else
                                    {
                                        jchd[id1 + "_" + Fieldaliasname] = rec.of[xmlQuery.FieldAliasMap[Fieldaliasname]].GetValue();
                                    }
                                }
                            }
                            else
                            {
                                // With a second label, the value goes to a key named after that
                                // label's text, e.g. label Open with a second label of High writes
                                // s1_High. Repeated label pairs are summed.
                                var keyvalue = rec.of[xmlQuery.FieldAliasMap[LabelfieldNaming]].GetValue();
                                string strvalue;
                                if (keyvalue is DateTime)
                                {
                                    DateTime dtValue = (DateTime)keyvalue;
                                    strvalue = dtValue.ToString("d", CultureInfo.InvariantCulture);

                                }
                                else if (keyvalue is IFormattable)
                                {
                                    strvalue = ConvertToString((IFormattable)keyvalue);
                                }
                                else
                                {
                                    strvalue = rec.of[xmlQuery.FieldAliasMap[LabelfieldNaming]].GetString();
                                }
                                if (jchd.ContainsKey(id1 + "_" + strvalue))
                                {

                                    jchd[id1 + "_" + strvalue] = AddFields(jchd[id1 + "_" + strvalue], rec.of[xmlQuery.FieldAliasMap[valuefieldname]]);
                                }
                                else
                                {
                                    jchd[id1 + "_" + strvalue] = rec.of[xmlQuery.FieldAliasMap[valuefieldname]].GetValue();

                                }
							}
                        }
                    }
                }
                else
                {
                    // The in-memory path collects raw (value, label, second label) records, orders
                    // them, groups them by formatted label, aggregates each group, and finally
                    // orders the labels by total when the query sorts by value.
                    var calculatedResults = new List<CalculatedResult>();
                    var result = new Dictionary<string, Dictionary<string, List<object>>>();
                    var finalResult = new Dictionary<string, Dictionary<string, decimal>>();
                    var aggregates = new Dictionary<string, decimal>();

                    // Has to run before RemoveAggregateFunctions, which deletes the Function,
                    // OrderBy and GroupByDateTime data read here.
                    var queryDataExt = GetExtendedQueryData(sessionContext, query);
                    var queryRaw = RemoveAggregateFunctions(query);

                    XmlQuery xmlQuery = new XmlQuery(sessionContext, queryRaw, filter);
                    ObjectQuery objQuery = xmlQuery.GetQuery();
                    if (xmlQuery.Errors.Count > 0)
                    {
                        throw new Exception(string.Format(S._S("Series '{0}'"), id1) + string.Join("\n", xmlQuery.Errors.ToArray()));
                    }
                    objQuery.ReturnComplexTypes = true;

                    var fields = queryRaw.Element("Fields");

                    // "Value" is the alias RemoveAggregateFunctions gives the aggregated field.
                    // For count that field has been removed, and each record counts as 1.
                    valuefield = "Value";
                    Labelfield = s.Attribute("LabelField").Value;
                    // Counted after count fields were removed, so a count query with one label
                    // field and one split field has only two fields left and does not get a second
                    // label here.
                    if (fields != null && fields.Elements("Field").Count() > 2)
                    {
                        LabelfieldNaming = fields.Elements("Field").Last().Attribute("Name").Value;
                    }

                    
                    // Date grouping applies only when a GroupByDateTime entry names this series'
                    // label field; if several do, the last one wins. The same entry also formats
                    // the second label below.
                    GroupByDateTime groupByDateTimeFld = null;
                    foreach (var ordFld in queryDataExt.GroupByDateTime)
                    {
                        if (Labelfield == ordFld.Name)
                        {
                            groupByDateTimeFld = ordFld;
                        }
                    }

                    using (IConnection conn = objQuery.Connection = new Connection(sessionContext))
                    {
                        foreach (IRecord rec in objQuery.BuildDashboardQuery())
                        {
                            // Count rows contribute 1 each. For other functions a null value
                            // contributes 0, so every stored value is a decimal that
                            // CalculateAggregate can unbox.
                            object valData = 1.0M;
                            if (!queryDataExt.AggregationFunc.Equals("count", StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (rec.of[xmlQuery.FieldAliasMap[valuefield]].IsNull())
                                {
                                    valData = 0.0M;
                                }
                                else
                                {
                                    valData = rec.of[xmlQuery.FieldAliasMap[valuefield]].GetValue();
                                }
                            }

                            var labelFldData = rec.of[xmlQuery.FieldAliasMap[Labelfield]].GetValue();

                            object labelFldNameData = null;
                            if (!string.IsNullOrWhiteSpace(LabelfieldNaming))
                            {
                                labelFldNameData = rec.of[xmlQuery.FieldAliasMap[LabelfieldNaming]].GetValue();
                            }

                            calculatedResults.Add(new CalculatedResult { Value = valData, Key1 = labelFldData, Key2 = labelFldNameData });
                        }

                        // The first OrderBy entry sorts raw label values unless it sorts by
                        // "value", which is applied to the totals further down. A second entry
                        // sorts by the second label. Sorting raw values before formatting keeps
                        // dates in time order instead of string order.
                        IOrderedEnumerable<CalculatedResult> orderedCalcResult = null;
                        if (queryDataExt.OrderBy.Count > 0 && !queryDataExt.OrderBy[0].Alias.Equals("value", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (queryDataExt.OrderBy[0].Direction == "DESC") { orderedCalcResult = calculatedResults.OrderByDescending(k => k.Key1); }
                            else { orderedCalcResult = calculatedResults.OrderBy(k => k.Key1); }
                        }
                        // With exactly two OrderBy entries the second one becomes a ThenBy after
                        // the first, or the only ordering when the first entry sorts by value.
                        if (queryDataExt.OrderBy.Count == 2)
                        {
                            if (orderedCalcResult != null)
                            {
                                if (queryDataExt.OrderBy[1].Direction == "DESC") { orderedCalcResult = orderedCalcResult.ThenByDescending(k => k.Key2); }
                                else { orderedCalcResult = orderedCalcResult.ThenBy(k => k.Key2); }
                            }
                            else
                            {
                                if (queryDataExt.OrderBy[1].Direction == "DESC") { orderedCalcResult = calculatedResults.OrderByDescending(k => k.Key2); }
                                else { orderedCalcResult = calculatedResults.OrderBy(k => k.Key2); }
                            }
                        }
                        if (orderedCalcResult != null)
                        {
                            calculatedResults = orderedCalcResult.ToList();
                        }

                        // Groups by formatted label and then by formatted second label, or under
                        // "Value" when there is none; the result keys are added in the sorted
                        // record order.
                        foreach (var tempResult in calculatedResults)
                        {
                            string keyString = CustomFormat(tempResult.Key1, groupByDateTimeFld, sessionContext);
                            string keyString2 = valuefield;
                            if (!string.IsNullOrWhiteSpace(LabelfieldNaming))
                            {
                                keyString2 = CustomFormat(tempResult.Key2, groupByDateTimeFld, sessionContext);
                            }

                            if (!result.ContainsKey(keyString))
                            {
                                result.Add(keyString, new Dictionary<string, List<object>>());
                            }

                            if (!result[keyString].ContainsKey(keyString2))
                            {
                                result[keyString].Add(keyString2, new List<object>());
                            }

                            result[keyString][keyString2].Add(tempResult.Value);
                        }

                        // For each label, finalResult holds the aggregate for each second label
                        // and aggregates holds their sum as a total; e.g. Open with High 2 and Low
                        // 5 gets a total of 7, which is what ordering by value compares.
                        foreach (var key in result.Keys)
                        {
                            finalResult.Add(key, new Dictionary<string, decimal>());
                            aggregates.Add(key, 0M);
                            foreach (var key2 in result[key].Keys)
                            {
                                finalResult[key].Add(key2, CalculateAggregate(result[key][key2], queryDataExt.AggregationFunc, queryDataExt.ValueFieldType));
                                aggregates[key] += finalResult[key][key2];
                            }
                        }

                        IOrderedEnumerable<KeyValuePair<string, decimal>> orderedResult = null;
                        if (queryDataExt.OrderBy.Count > 0 && queryDataExt.OrderBy[0].Alias.Equals("value", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (queryDataExt.OrderBy[0].Direction.Equals("desc", StringComparison.InvariantCultureIgnoreCase))
                            {
                                orderedResult = aggregates.OrderByDescending(o => o.Value);
                            }
                            else
                            {
                                orderedResult = aggregates.OrderBy(o => o.Value);
                            }
                        }
                        else
                        {
                            // A constant key leaves the labels in their current order, because
                            // LINQ OrderBy is a stable sort.
                            orderedResult = aggregates.OrderBy(o => 1);
                        }

                        foreach (var key in orderedResult)
                        {
                            string hvalue = key.Key;
                            // The row key uses a space for an empty label, but finalResult is
                            // still read with the original empty key it was stored under.
                            string key1 = string.IsNullOrEmpty(hvalue) ? " " : hvalue;
                            JSObject jchd;
                            if (!dic.TryGetValue(key1, out jchd))
                            {
                                jchd = new JSObject();
                                dic.Add(key1, jchd);
                            }
                            foreach (string key2 in finalResult[hvalue].Keys)
                            {
                                // Aggregates are stored as invariant strings, e.g. 7.5m becomes
                                // "7.5".
                                jchd[id1 + "_" + key2] = ConvertToString(finalResult[hvalue][key2]);
                            }
                        }
                    }
                    
                }
            }

            // Completes every row for every series of the chosen set. When a row lacks a series'
            // value key, the row gets that series' label key and, when no second label is in use,
            // a zero value. Every row then gets the axis label key, so the client finds the label
            // in each row.
            foreach (KeyValuePair<string, JSObject> pair in dic)
            {
                foreach (var row in series)
                {
                    string tempseriesid = (string)row.Attribute("Id");
                    var tempseriesname = (string)row.Attribute("LabelField");
                    var tempvalueField = (string)row.Attribute("ValueField");
                    if (!pair.Value.ContainsKey(tempseriesid + "_" + tempvalueField))
                    {
                        if (LabelfieldNaming == string.Empty) { pair.Value[tempseriesid + "_" + tempvalueField] = 0; }
                        pair.Value[tempseriesid + "_" + tempseriesname] = pair.Key;
                    }
                }
                pair.Value[Hasix] = pair.Key;
            }
            return dic.Values.ToList<JSObject>();
        }

        /// <summary>
        /// Adds the stored amount, which may be a raw value or a string produced by an earlier
        /// call, to the record's value; both are converted to decimal with invariant culture, so
        /// "7" plus 2 gives "9". A null stored amount counts as 0.
        /// </summary>
        private static string AddFields(object a, ObjectDataValue b)
        {
            return ConvertToString(Convert.ToDecimal(a, CultureInfo.InvariantCulture) + Convert.ToDecimal(b.GetValue(), CultureInfo.InvariantCulture));

        }

        /// <summary>
        /// Collects every empty-field error instead of stopping at the first, and returns them as
        /// one message after the part name; null means the part is valid. Each of the four
        /// properties must be non-null, since Trim is called on each.
        /// </summary>
        private static ExceptionMessage ValidateGridDBPartData(ObjGridPart gridPart)
        {
            var internalMessage = new StringBuilder();
            var localizedMessage = new StringBuilder();
            if (string.Empty == gridPart.Name.Trim())
            {
                var message = S._E("Name is null.");
                internalMessage.Append(message.InternalMessage);
                localizedMessage.Append(message.LocalizedMessage);
            }
            if (string.Empty == gridPart.GridDef.Trim())
            {
                var message = S._E("GridDef is null.");
                internalMessage.Append(message.InternalMessage);
                localizedMessage.Append(message.LocalizedMessage);
            }
            if (string.Empty == gridPart.SearchId.Trim())
            {
                var message = S._E("SearchId is null.");
                internalMessage.Append(message.InternalMessage);
                localizedMessage.Append(message.LocalizedMessage);
            }
            if (string.Empty == gridPart.ObjectId.Trim())
            {
                var message = S._E("ObjectId is null.");
                internalMessage.Append(message.InternalMessage);
                localizedMessage.Append(message.LocalizedMessage);
            }
            if (internalMessage.Length > 0)
            {
                var message = S._E("GridPart validation error {0}: ", gridPart.Name);
                return new ExceptionMessage
                {
                    InternalMessage = message.InternalMessage + internalMessage.ToString(),
                    LocalizedMessage = message.LocalizedMessage + localizedMessage.ToString()
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a request keyword to its part type name, comparing without regard to case; an
        /// unknown keyword gives an empty string.
        /// </summary>
        static string GetType(string ReqType)
        {
            string Type = "";
            switch (ReqType.ToUpper())
            {
                case "CHART": Type = DashboardPartType.dashboardchartpanel.ToString(); break;
                case "SEARCH": Type = DashboardPartType.dashboardobjectgrid.ToString(); break;
                case "FEED": Type = DashboardPartType.dashboardrsspanel.ToString(); break;
                case "COMMAND": Type = DashboardPartType.dashboardcommandlist.ToString(); break;
                case "TREE": Type = DashboardPartType.dashboardtreepart.ToString(); break;
                case "PIVOT": Type = DashboardPartType.dashboardpivotpart.ToString(); break;
                case "TILE": Type = DashboardPartType.dashboardtile.ToString(); break;
            }

            return Type;
        }

        public static IEnumerable<string[]> GetObjectGrids(string TableRef, ISessionContext ctx)
        {
            var grids = BusinessObjectCtrl.GetObjectGrids(TableRef, false, string.Empty, false, ctx);
            return grids;
        }

        /// <summary>
        /// Expects a record joining the part (dp), its saved search (sd) and the object grid (obj).
        /// The title is localized as for chart parts. Search conditions and sort fields are passed
        /// on as JSON. Opening in the parent object is allowed only when the table has a parent
        /// link column or is a distributed view, and then defaults to true if the stored flag is
        /// null.
        /// </summary>
        internal static GridDBPart GetGridDBPart(Record r, List<LocalizedField> fields, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            var title = r.tf["dp.Name"].GetString();
            if (fields != null && fields.Count > 0)
            {
                var fld = fields.Find(s => s.ObjectName == r.tf["dp.RecId"].GetString() && s.PropertyName == "Name");
                if (fld != null && !String.IsNullOrEmpty(fld.ForeignValue))
                {
                    title = fld.ForeignValue;
                }
            }

            List<DBGridData> dbs = new List<DBGridData>();
            string objectid = r.tf["sd.ObjectId"].GetString();
            // Uses the caller's connection when one is given, so loading the search metadata can
            // share an open connection.
            ISearchMetaData searchmetadata = Meta.Readonly.Get<ISearchMetaData>(r.tf["sd.Id"].GetString(), sessionContext, outerConnection);
            string searchcondittions = JsonReadWrite.JsonObject.ListToJson(searchmetadata.SearchConditions);
            string sortfields = JsonReadWrite.JsonObject.ListToJson(searchmetadata.SearchSortFields);
            bool hasParentLink = false;
            var table = Meta.Readonly.Get<ITableMetaData>(objectid, sessionContext);
            if (table != null)
            {
                hasParentLink = table.Fields.ContainsKey("ParentLink_RecID") || table.ObjectType == ObjectType.DistributedView;
            }
            bool openInParentObject = hasParentLink && r.tf["obj.OpenInParentObject"].FetchBool().GetValueOrDefault(true);
            var dbpartData = new DBGridData(objectid, (string)r.tf["obj.GridDef"], searchcondittions, sortfields, openInParentObject, (string)r.tf["dp.Config"]);

            // Materialized views also get a menu configuration built for their table.
            if (table != null && table.ObjectType == ObjectType.MaterializedView)
            {
                dbpartData.IsMaterializedView = true;
                dbpartData.NewMenuConfig = PrepareMultiTenantTemplateMenu(sessionContext, table.TableRef);
            }
            dbs.Add(dbpartData);
            
            GridDBPart gridDBPartInfo = new GridDBPart(r.tf["dp.RecId"], title, dbs)
            {
                DashboardPartRights = SystemPermissionController.GetObjectSecurityRight(DASHBOARDMODULE, sessionContext, r.tf["dp.Createdby"].GetString())
            };
            
            return gridDBPartInfo;
        }

        /// <summary>
        /// Recurses into nested action groups so that every item at any depth carries the tenant
        /// and table.
        /// </summary>
        private static void SupplyActionsWithAdditionalData(Action.ActionGroup group, string tenantId, string tableRef)
        {
            foreach (var itemLoop in group.Items)
            {
                itemLoop.TenantUrl = tenantId;
                itemLoop.ObjectId = tableRef;
                if (itemLoop is Action.ActionGroup)
                {
                    SupplyActionsWithAdditionalData(itemLoop as Action.ActionGroup, tenantId, tableRef);
                }
            }
        }

        /// <summary>
        /// Unlike chart and grid parts, the title is not replaced here; every translation belonging
        /// to this part is attached as LocalStrings for the caller to apply.
        /// </summary>
        internal static OtherDBPart GetOtherDBParts(Record r, List<LocalizedField> fields, ISessionContext context)
        {
            var metadata = new OtherDBPart(r.tf["dp.RecId"], r.tf["dp.Name"], r.tf["dp.Config"], null);
            if (fields != null && fields.Count > 0)
            {
                metadata.LocalStrings = fields.FindAll(s => s.ObjectName == r.tf["dp.RecId"].GetString());
            }

            metadata.DashboardPartRights = SystemPermissionController.GetObjectSecurityRight(DASHBOARDMODULE, context, r.tf["dp.Createdby"].GetString());
            return metadata;
        }

        /// <summary>
        /// Returns without checking when the config is null or has no extConfig dictionary.
        /// Otherwise it checks the title, description, tools buttons, and the top and bottom
        /// command toolbars. Each check carries a path such as
        /// "extConfig/CommandsTop/left[2]/text", which ends up in the error message.
        /// </summary>
        private static void ValidateDBPart(string configStr)
        {
            if (configStr == null)
            {
                return;
            }

            var config = JsonObject.JsonToDictionary(configStr);

            if (!config.ContainsKey("extConfig"))
            {
                return;
            }

            var extConfig = config["extConfig"] as IDictionary<string, object>;
            if (extConfig == null)
            {
                return;
            }

            ValidateTranslations(extConfig, "title", partTitleMaxLength, "extConfig");
            ValidateTranslations(extConfig, "description", partDescriptionMaxLength, "extConfig");
            ValidateCommandButtonList(extConfig, "tools", "extConfig");
            ValidateCommandToolbar(extConfig, "CommandsTop", "extConfig");
            ValidateCommandToolbar(extConfig, "CommandsBottom", "extConfig");
        }

        private static void ValidateCommandToolbar(IDictionary<string, object> source, string filedName, string path)
        {
            if (source == null)
            {
                return;
            }

            if (source.ContainsKey(filedName))
            {
                ValidateCommandToolbar(source[filedName] as IDictionary<string, object>, string.Format("{0}/{1}", path, filedName));
            }
        }

        /// <summary>
        /// A toolbar has up to three button lists; lists that are missing or not lists are skipped.
        /// </summary>
        private static void ValidateCommandToolbar(IDictionary<string, object> toolbar, string path)
        {
            ValidateCommandButtonList(toolbar, "left", path);
            ValidateCommandButtonList(toolbar, "right", path);
            ValidateCommandButtonList(toolbar, "palette", path);
        }

        private static void ValidateCommandButtonList(IDictionary<string, object> source, string fieldName, string path)
        {
            if (source == null)
            {
                return;
            }

            if (source.ContainsKey(fieldName))
            {
                ValidateCommandButtonList(source[fieldName] as IEnumerable<object>, string.Format("{0}/{1}", path, fieldName));
            }
        }

        /// <summary>
        /// The index counts every item, including ones that are not dictionaries and get skipped,
        /// so the path index matches the item's position in the JSON array.
        /// </summary>
        private static void ValidateCommandButtonList(IEnumerable<object> list, string path)
        {
            if (list == null)
            {
                return;
            }

            int i = 0;
            foreach (var item in list)
            {
                ValidateCommandButton(item as IDictionary<string, object>, string.Format("{0}[{1}]", path, i));
                i++;
            }
        }

        private static void ValidateCommandButton(IDictionary<string, object> button, string path)
        {
            ValidateTranslations(button, "text", commandButtonTextMaxLength, path);
            ValidateTranslations(button, "tooltip", commandButtonTooltipMaxLength, path);
        }

        /// <summary>
        /// Translations are expected as a list of entries with Culture and Value; a missing field
        /// or a value that is not a list is skipped.
        /// </summary>
        private static void ValidateTranslations(IDictionary<string, object> source, string fieldName, int maxLenght, string path)
        {
            if (source == null)
            {
                return;
            }

            if (source.ContainsKey(fieldName))
            {
                ValidateTranslations(source[fieldName] as IEnumerable<object>, maxLenght, string.Format("{0}/{1}", path, fieldName));
            }
        }

        /// <summary>
        /// Only en-US entries are measured; other cultures and malformed entries are skipped. An
        /// en-US title of 101 characters fails against the limit of 100, with an
        /// ApplicationException naming extConfig/title.
        /// </summary>
        private static void ValidateTranslations(IEnumerable<object> translations, int maxLenght, string path)
        {
            if (translations == null)
            {
                return;
            }

            foreach (var item in translations)
            {
                var itemDict = item as Dictionary<string, object>;
                if (itemDict == null || !itemDict.ContainsKey("Culture") || ((itemDict["Culture"] as string) != "en-US") || !itemDict.ContainsKey("Value"))
                {
                    continue;
                }

                var text = itemDict["Value"] as string;
                if (text != null && text.Length > maxLenght)
                {
                    throw new ApplicationException(string.Format("Part Configuration Saving Error - {0}'s length more than {1}", path, maxLenght));
                }
            }
        }

        /// <summary>
        /// Turns each part string into a two-element array of field name and local text, keeping
        /// the list order.
        /// </summary>
        private static string[][] GetOtherpartsString(List<SpecialpartsStrings> partsStrings)
        {
            string[][] finalStrings = new string[partsStrings.Count][];
            for (int i = 0; i < partsStrings.Count; i++)
            {
                finalStrings[i] = new string[] { partsStrings[i].FieldName, partsStrings[i].LocalText };
            }
            return finalStrings;
        }

        /// <summary>
        /// A null or empty owner means a new part, which needs the create right; otherwise the user
        /// needs the edit right computed against the owner.
        /// </summary>
        private static void CheckDashboardPartSecurity(ISessionContext session, string owner)
        {
            if (string.IsNullOrEmpty(owner))
            {
                if (!SystemPermissionController.CanCreateObject(DASHBOARDMODULE, session))
                {
                    throw new UserInterfaceException(S._E("You don't have necessary rights to create dashboard part"));
                }
            }
            else
            {
                if (!SystemPermissionController.GetObjectSecurityRight(DASHBOARDMODULE, session, owner).Edit)
                {
                    throw new UserInterfaceException(S._E("You don't have necessary rights to edit this dashboard part"));
                }
            }
        }

        /// <summary>
        /// Returns the saved searches for the object that the current login sees, sorted by name;
        /// the result is an empty list, not null, when there are none.
        /// </summary>
        public static List<SearchData> GetSearches(string AssociatedObject, ISessionContext session)
        {
            List<SearchData> returnList = new List<SearchData>();

            List<SearchDefinition> searchesList = SearchController.GetSavedSearchesList(AssociatedObject, session.LoginID(), session);
            if (searchesList == null || searchesList.Count == 0)
            {
                return returnList;
            }
            returnList.AddRange(searchesList
                .Select(search => new SearchData(search.Name, search.Query, search.ObjectId, search.Id.ToString())).OrderBy(search => search.Name));

            return returnList;
        }

        /// <summary>
        /// The first entry is an empty pair, serving as the blank choice. An object is listed only
        /// when the user can view it and the module filter does not disable it; each entry pairs
        /// the object name with its display text.
        /// </summary>
        public static List<string[]> GetObjectList(ISessionContext session)
        {

            var objects = MetadataUtils.GetAllTableDisplayNames(session);

            var result = new List<string[]>();
            result.Add(new[] { "", "" });

            foreach (var o in objects)
            {
                var rightObject = DataLayer.Security.Authorization.HasObjectRight(session, o.Name, SecurityRight.CanView);
                if (rightObject)
                {
                    rightObject = !ModuleMetaDataFilter.Instance.IsDisabledObject(o.Name, session);
                }
                if (rightObject)
                {
                    result.Add(new[] { o.Name, GetDisplayAsFieldName(o.Name, o.DisplayName) });
                }
            }

            return result;
        }

        private static string GetDisplayAsFieldName(string name, string displayName)
        {
            // Drops the last character of the name before building the display text, e.g. "Abcs"
            // becomes "Abc"; the name must not be empty.
            return MetadataUtils.PrepareFieldDisplayAs(name.Substring(0, name.Length - 1), displayName);
        }

        /// <summary>
        /// Same filtering as GetObjectList, plus the object must appear in a quick action or
        /// business rule that sends email.
        /// </summary>
        public static List<string[]> GetObjectListForSendEmail(ISessionContext session)
        {

            var objects = MetadataUtils.GetAllTableDisplayNames(session);

            var result = new List<string[]>();
            result.Add(new[] { "", "" });

            var tableToQuickAction = GetSendEmailQuickActions(session);

            foreach (var o in objects)
            {
                var rightObject = DataLayer.Security.Authorization.HasObjectRight(session, o.Name, SecurityRight.CanView);
                if (rightObject)
                {
                    rightObject = !ModuleMetaDataFilter.Instance.IsDisabledObject(o.Name, session);
                }

                if (rightObject && tableToQuickAction.Contains(o.Name))
                {
                    result.Add(new[] { o.Name, GetDisplayAsFieldName(o.Name, o.DisplayName) });
                }
            }

            return result;
        }

        /// <summary>
        /// Gathers table names from quick action definitions and from business rules, each matched
        /// by its own pattern; both feed one set, so a table found in both appears once.
        /// </summary>
        private static HashSet<string> GetSendEmailQuickActions(ISessionContext nContext)
        {
            var tableNames = new HashSet<string>();
            GetSendEmailQuickActions("Bradalin_def_quick_actions", "%:\"SendEmail\"%", tableNames, nContext);
            GetSendEmailQuickActions("Bradalin_def_businessrules", "%\"ActionType\":\"SendEmail\"%", tableNames, nContext);
            return tableNames;
        }

        /// <summary>
        /// Encodes the user-entered description, name and translations of a grid part in place
        /// before they are used further.
        /// </summary>
        internal static void EncodeUiValues(ObjGridPart gridPart)
        {
            gridPart.Description = HtmlHelper.EncodeHtmlIfAny(gridPart.Description);
            DashboardLocalizationController.EncodeTranslations(gridPart.FieldTranslation);
            gridPart.Name = HtmlHelper.EncodeHtmlIfAny(gridPart.Name);
        }

        internal static void EncodeUiValues(OtherDBPart part)
        {
            part.Description = HtmlHelper.EncodeHtmlIfAny(part.Description);
            DashboardLocalizationController.EncodeTranslations(part.FieldTranslation);
            part.Title = HtmlHelper.EncodeHtmlIfAny(part.Title);
        }

        /// <summary>
        /// A null list is accepted and left as is.
        /// </summary>
        internal static void EncodePartStrings(List<SpecialpartsStrings> partStrings)
        {
            if (partStrings != null)
            {
                foreach (var str in partStrings)
                {
                    str.LocalText = HtmlHelper.EncodeHtmlIfAny(str.LocalText);
                }
            }
        }

        /// <summary>
        /// Encodes html in json property.
        /// </summary>
        /// <param name="json">Json.</param>
        /// <param name="propNameParts">Property name parts. Each json property
        /// that should be encoded is a value of a property in json dictionary that
        /// has name that begins with (and not equals) the provided property name parts.</param>
        internal static string EncodeHtmlInJsonProperty(string json, params string[] propNameParts)
        {
            return EncodeHtmlInJsonProperty(json, false, propNameParts);
        }

        /// <summary>
        /// Encodes html in json property.
        /// </summary>
        /// <param name="json">Json.</param>
        /// <param name="usePartiallyNamedJsonProperty">If set to <c>true</c> property encoding
        /// would be traversing in any dictionary that is within the tree
        /// starting from the the json node which property key(s) begin with
        /// the provided property name parts. If set to <c>false</c> property
        /// key would have to equal the exact last provided property name part.</param>
        /// <param name="propNameParts">Property name parts. Each json property
        /// that should be encoded is a value of a property in json dictionary that
        /// has name that begins with (and not necessary equals) the provided property name parts.</param>
        internal static string EncodeHtmlInJsonProperty(string json, bool usePartiallyNamedJsonProperty, params string[] propNameParts)
        {
            // Input that cannot be parsed as JSON is returned unchanged.
            try
            {
                var jsonDict = JsonObject.JsonToDictionary(json);
                // Serializes again only when something was encoded, so unchanged JSON keeps its
                // original text and formatting.
                if (!EncodeHtmlInJsonPropertyInternal(jsonDict, propNameParts, 0, usePartiallyNamedJsonProperty))
                {
                    return json;
                }

                return JsonObject.DictionaryToJson(jsonDict);
            }
            catch (Exception) // Not a valid json return origin
            {
                return json;
            }
        }

        /// <summary>
        ///  The method encodes the specified in the paramenetrs properties recursevely
        /// </summary>
        /// <param name="rootDict">Root node</param>
        /// <param name="propNameParts">List of node properties to encode</param>
        /// <param name="namePartIndex">Current property list index</param>
        /// <param name="usePartiallyNamedJsonProperty">
        /// When true the method will check the properties start with the specified name
        /// When false the node to encode must be exact matched
        /// </param>
        /// <returns>Encoded node</returns>
        private static bool EncodeHtmlInJsonPropertyInternal(
            Dictionary<string, object> rootDict,
            string[] propNameParts,
            int namePartIndex,
            bool usePartiallyNamedJsonProperty = false)
        {
            // Exit conditions
            if (namePartIndex >= propNameParts.Length)
            {
                return false;
            }

            var propName = propNameParts[namePartIndex];
            object obj;
            if (!rootDict.TryGetValue(propName, out obj))
            {
                // Exit condition: property does not exist or does not start with the node name 
                // if the useMatch flag is true and we are at the end of the provided property
                // path.
                if (!usePartiallyNamedJsonProperty)
                {
                    return false;
                }

                // In partial mode, keys that start with the wanted name are each tried in its
                // place; e.g. "option" covers "option1" and "option2". Each try works on a cloned
                // path, so one substitution does not leak into the next.
                var subPropNames = rootDict.Keys.Where(k => k.StartsWith(propName, StringComparison.Ordinal)).ToList();
                // Starts with a false entry so that the result is false when no key matches.
                List<bool> flagResults = new List<bool>() { false, };

                foreach (var subPropName in subPropNames)
                {
                    var subPath = (string[])propNameParts.Clone();
                    subPath[namePartIndex] = subPropName;
                    flagResults.Add(EncodeHtmlInJsonPropertyInternal(
                        rootDict,
                        subPath,
                        namePartIndex,
                        usePartiallyNamedJsonProperty));
                }

                return flagResults.Any(b => b);
            }

            // Exit condition: reached last node to encode, it does not contain anything that has to be encoded.
            if (namePartIndex == propNameParts.Length - 1)
            {
                // At the last path part only a non-empty string is encoded; other value types are
                // left alone.
                var strValue = obj as string;
                if (string.IsNullOrEmpty(strValue))
                {
                    return false;
                }

                var encodedStrValue = HtmlHelper.EncodeHtmlIfAny(strValue);
                // When encoding changes nothing the value is not written and the call reports
                // false, which lets the caller skip serializing again.
                if (string.Equals(encodedStrValue, strValue, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Written under the last path name, which in partial mode is the substituted real
                // key, so the value stays under its original property.
                rootDict[propNameParts[propNameParts.Length - 1]] = encodedStrValue;
                return true;
            }

            // Process node
            var modified = false;
            // A dictionary is descended into directly. A list has each of its dictionaries
            // descended into, and a non-dictionary item makes the whole call return false at once.
            // Any other value type ends the walk with false.
            var dict = obj as Dictionary<string, object>;
            if (dict != null)
            {
                modified = EncodeHtmlInJsonPropertyInternal(
                    dict,
                    propNameParts,
                    namePartIndex + 1,
                    usePartiallyNamedJsonProperty);
            }
            else
            {
                // This is a list of dictionaries, we have to check each list dictionary that
                // has wasn't encoded.
                var dictList = obj as List<object>;
                if (dictList != null)
                {
                    foreach (var item in dictList)
                    {
                        dict = item as Dictionary<string, object>;
                        if (dict == null)
                        {
                            // Exit condition: items in list are not dictionaries
                            return false;
                        }

                        var encoded = EncodeHtmlInJsonPropertyInternal(
                            dict,
                            propNameParts,
                            namePartIndex + 1,
                            usePartiallyNamedJsonProperty);

                        // The recursive call runs before this OR, so every list item is visited
                        // even after one has been modified.
                        modified = modified || encoded;
                    }
                }
            }

            return modified;
        }

        /// <summary>
        /// Encodes the title and the default culture Value of the title, the description and the
        /// tools texts. Command lists and special grids also get their toolbar button texts,
        /// tooltips and user options encoded, and tree parts get the listed properties encoded at
        /// every tree node. Each call parses and serializes the config again.
        /// </summary>
        internal static string EncodeHtmlInDashboardPartConfig(OtherDBPart part)
        {
            if (part == null)
            {
                throw new ArgumentNullException("feed");
            }

            var config = part.Config;
            if (string.IsNullOrEmpty(config))
            {
                return config;
            }

            // Covers a title stored as a plain string; the next call covers a title stored as a
            // list of culture entries.
            config = EncodeHtmlInJsonProperty(config, "extConfig", "title");

            // This is for dashboardlocalization XML metadata, where the we may encode only the default culture property 'Value'
            config = EncodeHtmlInJsonProperty(config, "extConfig", "title", "Value");
            config = EncodeHtmlInJsonProperty(config, "extConfig", "description", "Value");
            config = EncodeHtmlInJsonProperty(config, "extConfig", "tools", "text", "Value");
            if (part.DBPartType.Equals(DashboardPartType.dashboardcommandlist.ToString(), StringComparison.OrdinalIgnoreCase)
                || part.DBPartType.Equals(DashboardPartType.dashboardspecialgrid.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                config = EncodeHtmlInJsonProperty(config, "extConfig", "CommandsTop", "left", "text", "Value");
                config = EncodeHtmlInJsonProperty(config, "extConfig", "CommandsTop", "left", "tooltip", "Value");
                config = EncodeHtmlInJsonProperty(config, "extConfig", "CommandsBottom", "left", "text", "Value");
                config = EncodeHtmlInJsonProperty(config, "extConfig", "CommandsBottom", "left", "tooltip", "Value");

                config = EncodeHtmlInJsonProperty(config, "extConfig", "CommandsTop", "right", "text", "Value");
                config = EncodeHtmlInJsonProperty(config, "extConfig", "CommandsTop", "right", "tooltip", "Value");
                config = EncodeHtmlInJsonProperty(config, "extConfig", "CommandsBottom", "right", "text", "Value");
                config = EncodeHtmlInJsonProperty(config, "extConfig", "CommandsBottom", "right", "tooltip", "Value");

                // Partial matching is used here, so every userOptions key that starts with
                // "option" is encoded.
                config = EncodeHtmlInJsonProperty(config, true, "extConfig", "userOptions", "option", "label", "Value");
                config = EncodeHtmlInJsonProperty(config, true, "extConfig", "userOptions", "option", "value");
                config = EncodeHtmlInJsonProperty(config, true, "extConfig", "userOptions", "option", "optionValues", "display", "Value");
                config = EncodeHtmlInJsonProperty(config, true, "extConfig", "userOptions", "option", "optionValues", "value");
            }
            else if (part.DBPartType.Equals(DashboardPartType.dashboardtreepart.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Each path is applied to every node of the tree, starting at treeConfig and
                // following children.
                var propPaths = new[]
                {
                    new[] { "DisplayName" },
                    new[] { "text" },
                    new[] { "filterQuery", "SearchConditions", "FieldValue" },
                    new[] { "filterQuery", "SearchConditions", "FieldValueDisplay" },
                };

                config = EncodeHtmlInTreeJsonProperty(config, propPaths);
            }

            return config;
        }

        /// <summary>
        /// Returns the original JSON when there is no treeConfig dictionary or nothing was encoded.
        /// </summary>
        private static string EncodeHtmlInTreeJsonProperty(string json, IEnumerable<string[]> propNameParts)
        {
            var jsonDict = JsonObject.JsonToDictionary(json);
            object treeConfig;
            if (!jsonDict.TryGetValue("treeConfig", out treeConfig))
            {
                return json;
            }

            // Exit condition: can't encode any properties in the Dashboard part config json
            var idDict = treeConfig as Dictionary<string, object>;
            if (idDict == null || !EncodeHtmlInTreeJsonPropertyInternal(idDict, propNameParts))
            {
                return json;
            }

            return JsonObject.DictionaryToJson(jsonDict);
        }

        /// <summary>
        /// Encodes every path on this node and then recurses into each child dictionary, skipping
        /// items that are not dictionaries. Putting the call before the OR means each path and each
        /// child is processed even after an earlier one reported a change.
        /// </summary>
        private static bool EncodeHtmlInTreeJsonPropertyInternal(Dictionary<string, object> dict, IEnumerable<string[]> propNameParts)
        {
            var modified = false;
            foreach (var propPath in propNameParts)
            {
                modified = EncodeHtmlInJsonPropertyInternal(dict, propPath, 0, false) || modified;
            }

            object children;
            if (!dict.TryGetValue("children", out children))
            {
                return modified;
            }

            var childList = children as List<object>;
            if (childList != null)
            {
                foreach (var item in childList)
                {
                    var child = item as Dictionary<string, object>;
                    if (child == null)
                    {
                        continue;
                    }

                    modified = EncodeHtmlInTreeJsonPropertyInternal(child, propNameParts) || modified;
                }
            }

            return modified;
        }

        /// <summary>
        /// One raw record in the in-memory path: the numeric value, the raw label and the raw
        /// second label, which is null when no second label is used.
        /// </summary>
        class CalculatedResult
        {
            public object Value { get; set; }
            public object Key1 { get; set; }
            public object Key2 { get; set; }
        }

        /// <summary>
        /// One ORDER BY entry of a chart query; Alias "value" means sorting the label totals rather
        /// than the labels.
        /// </summary>
        class OrderByField
        {
            public string Name { get; set; }
            public string Alias { get; set; }
            public string Direction { get; set; }
        }

        /// <summary>
        /// Date grouping for one field; Unit is compared with year, quarter, month and week, and
        /// any other unit groups by day.
        /// </summary>
        class GroupByDateTime
        {
            public string Name { get; set; }
            public string Unit { get; set; }
        }

        /// <summary>
        /// Aggregation settings read from a query before its aggregates are removed: the function,
        /// the orderings, the date groupings and the value field's data type.
        /// </summary>
        class ExtQueryData
        {
            public string AggregationFunc { get; set; }
            public List<OrderByField> OrderBy { get; set; }
            public List<GroupByDateTime> GroupByDateTime { get; set; }
            public DBDataType ValueFieldType { get; set; }
        }
    }
}
