/*
 * Exposes dashboard-part operations as script-callable web methods that mostly hand their
 * arguments and the current session context to DashboardPartController or the search and designer
 * controllers. Chart and pivot-grid methods wrap results in GenericResult and turn exceptions into
 * ErrorResult. Methods that write first stamp a change-log transaction id into the session
 * context, then HTML-encode user-supplied titles, strings or config before saving. The file also
 * holds a small serializable client-command list, an SLAController that flattens compliance-view
 * query results into a three-level tree-grid row list, and serializable XML and layout classes for
 * dashboard definitions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Xml;
using DataLayer;
using DataLayer.ChartControls.Definition;
using DataLayer.ChartControls.Definition.Enum;
using static DataLayer.ExpressionFunction;
using DataLayer.Expressions;
using DataLayer.Html;
using DataLayer.MetaObject;
using static DataLayer.Query;
using DataLayer.RecordKeys;
using DataLayer.Revisions.R1.Enums;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ComponentConfigs;
using MetaDataDefinition.Revisions.R1.ComponentConfigs.Enums;
using MetaDataDefinition.Revisions.R1.Enums;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Representation;
using MetaDataDefinition.Revisions.R1.Representation.ValueTypes;
using MetaDataDefinition.VLMappings.Enum;
using MetaDataDefinition.VLMappings.Interfaces;
using Newtonsoft.Json;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.Dashboard.BusinessDriver;
using SaaS.WebUI.Dashboard.Datasource.Tables;
using SaaS.WebUI.Dashboard.DrillDown;
using SaaS.WebUI.Dashboard.Serializers;
using SaaS.WebUI.MetaObject;
using ExtJs;
using SaaS.WebUI.Services;
using ServiceManager.Logging;



namespace SaaS.WebUI.Dashboard
{
    /// <summary>
    /// Summary description for DashboardPartService
    /// </summary>
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class DashboardPartService : AdminUiWebService
    {
        /// <summary>
        /// Parameterless constructor for the web-service host; all setup is left to the base class.
        /// </summary>
        public DashboardPartService() : base()
        {
        }
        /// <summary>
        /// Builds the service around an explicit HTTP context, which is passed straight to the base
        /// class.
        /// </summary>
        public DashboardPartService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        /// <summary>
        /// Runs in two guarded phases. It first checks that defineChart parses as XML and fails
        /// early with a logged error if it does not. It then fetches the chart data and returns it
        /// as the single Data entry, echoing the definition back in JSON.
        /// </summary>
        [WebMethod(Description = "Return Chart data formatted for flex")]
        public GenericResult GetFlexChartData(string Id, string ItemId, string DDId, Dictionary<string, Object> Filter, string defineChart, string SavedSearch)
        {
            try
            {
                // The parsed document is discarded; parsing only confirms that defineChart is
                // well-formed XML, and an empty or malformed string throws into the catch below.
                XmlDocument xmlPages = new XmlDocument();
                xmlPages.LoadXml(defineChart);
            }
            catch (Exception ex)
            {
                (new LogAccess()).LogError("APP-FLEX-0001", SubSystemID.UIHELPERS, LoggingContext.FromSessionContext(SessionContext), ex, "Unable to Fetcch Chart Data.", null);
                // Unlike the other catch blocks in this class, this one logs the error, and in
                // debug mode it returns a fixed message rather than the stack trace.
                return new ErrorResult()
                {
                    Code = ResultCodes.FAIL,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { "Unable to fetch chart data" } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
            try
            {
                List<JSObject> data = new List<JSObject>();
                // SavedSearch is passed by reference, so the controller can replace it; whatever
                // value it holds afterward is what gets returned to the client.
                if (defineChart != "")
                    data = DashboardPartController.GetChartData(Id, ItemId, DDId, Filter, SessionContext, defineChart, ref SavedSearch);
                List<string> clientActions = new List<string>();

                // A non-empty saved-search value becomes the only client action; otherwise
                // ClientActions is an empty list.
                if (!string.IsNullOrEmpty(SavedSearch))
                    clientActions.Add(SavedSearch);

                return new GenericResult()
                {
                    Code = ResultCodes.SUCCESS,
                    Data = new object[] { data },
                    ClientActions = clientActions,
                    JSON = defineChart
                };
            }
            catch (Exception ex)
            {
                // In debug mode Data carries the stack trace, otherwise an empty array, while
                // ErrorMessage always carries the exception message; the later methods repeat this
                // pattern.
                return new ErrorResult()
                {
                    Code = ResultCodes.FAIL,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Routes the lookup on the first character of FieldValue: for example "$Cur" is answered
        /// from the function list, while "Open" is searched as a field value with a cap of 500
        /// passed to the controller.
        /// </summary>
        [WebMethod(Description = "Return Chart data formatted for flex")]
        public List<Array> GetFieldsValuesList(string ObjectId, string Field, string FieldValue)
        {
            // Both the context object id and the primary record id stay empty strings, so neither
            // lookup is scoped to a context object or record.
            string contextBoId = string.Empty;
            string primaryRecordId = string.Empty;
            if (FieldValue.StartsWith("$"))
                return HEAT.ObjectMatching.Controllers.SearchController.GetFunctionsList(ObjectId, Field, contextBoId, EvalContext.Client, FieldValue);
            else
                return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsValuesList(ObjectId, Field, FieldValue, SessionContext, primaryRecordId, true, null, 500);
        }

        [WebMethod(Description = "Get Chart information basedon RecId", EnableSession = false)]
        public GenericResult getChartInfo(string RecId, string Type)
        {
            try
            {
                List<string> chartItem = DashboardPartController.LoadChart(RecId, SessionContext);
                // Only the first three entries of the loaded list are returned; a list shorter
                // than three throws ArgumentOutOfRangeException, which the catch turns into a FAIL
                // result.
                return new GenericResult()
                {
                    Code = ResultCodes.SUCCESS,
                    Data = new object[] { chartItem[0], chartItem[1], chartItem[2] }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult()
                {
                    Code = ResultCodes.FAIL,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(Description = "Saves new chart", EnableSession = false)]
        public GenericResult saveChart(string Title, string Config, string Data, string AssociatedObject)
        {
            try
            {
                // The transaction id is stamped before any write, so the save is grouped under one
                // id in the audit log.
                DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
                string RecId = string.Empty;

                // Only the title is HTML-encoded; Config and Data are saved as received, and the
                // new record id comes back as the single Data entry.
                Title = HtmlHelper.EncodeHtmlIfAny(Title);
                RecId = DashboardPartController.SaveChart(Title, Config, Data, AssociatedObject, SessionContext);
                return new GenericResult()
                {
                    Code = ResultCodes.SUCCESS,
                    Data = new object[] { RecId }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult()
                {
                    Code = ResultCodes.FAIL,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Saves new Pivot grid
        /// </summary>
        /// <param name="Title">Name of the widget.</param>
        /// <param name="Config">Widget configurations.</param>
        /// <param name="AssociatedObject">Associated object RecordId.</param>
        /// <returns>New RecId.</returns>
        [WebMethod(Description = "Saves new PivotGrid", EnableSession = false)]
        public GenericResult savePivotGridData(string Title, string Config, string AssociatedObject)
        {
            try
            {
                DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
                string RecId = string.Empty;

                Title = HtmlHelper.EncodeHtmlIfAny(Title);
                // Same flow as saveChart but without a Data payload; Config is not title-encoded
                // here, unlike in updatePivotGridData.
                RecId = DashboardPartController.savePivotGridData(Title, Config, AssociatedObject, SessionContext);
                return new GenericResult()
                {
                    Code = ResultCodes.SUCCESS,
                    Data = new object[] { RecId }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult()
                {
                    Code = ResultCodes.FAIL,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }
        /// <summary>
        /// 1. Gets pivot grid configuration as per the given RecId.
        /// 2. get Field, Related object list and fields tree
        /// </summary>
        /// <param name="recId">Pivot grid configuration Id.</param>
        /// <returns>Configuration data and related object data to need by pivot grid.</returns>
        [WebMethod(Description = "Get Existing PivotGrid config", EnableSession = false)]
        public object getGridConfig(string recId)
        {
            // Not wrapped in try/catch, so controller exceptions reach the web-service host
            // instead of becoming an ErrorResult; the same holds for the other plain pass-through
            // methods below.
            return DashboardPartController.GetGridConfigAndRelatedObjects(recId, SessionContext);
        }

        /// <summary>
        /// Get Fields, Related object list and fields tree
        /// </summary>
        /// <param name="objectId">Selected Object Id.</param>
        /// <returns>Return fields, related object list and fields tree</returns>
        [WebMethod]
        public object GetObjectFieldsAndRelatedObjects(string objectId)
        {
            // Returns an anonymous object that serializes to the client as three properties,
            // fieldList, relatedObjects and fieldsTreeData; the validation-list lookup is passed
            // to the field search as a method group.
            return new
            {
                fieldList = HEAT.ObjectMatching.Controllers.SearchController.GetFieldsList(objectId, string.Empty, HEAT.ValidationList.Controllers.SCValidationListController.GetFieldsFromValidationListByFullName, SessionContext),
                relatedObjects = HEAT.ObjectMatching.Controllers.SearchController.GetRelatedObjects(objectId, SessionContext),
                fieldsTreeData = DesignerController.GetFieldsTreeData(objectId, null, SessionContext)
            };
        }

        /// <summary>
        /// Saves the existing PivotGrid
        /// </summary>
        /// <param name="RecId">RecordId of the Dashboard.</param>
        /// <param name="Title">Name of the widget.</param>
        /// <param name="Config">Widget configurations.</param>
        /// <param name="AssociatedObject">Associated object RecordId.</param>
        /// <returns>Saved RecId.</returns>
        [WebMethod(Description = "Updates existing PivotGrid", EnableSession = false)]
        public GenericResult updatePivotGridData(string RecId, string Title, string Config, string AssociatedObject)
        {
            try
            {
                DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

                Title = HtmlHelper.EncodeHtmlIfAny(Title);

                // Config is JSON, so rather than encoding the whole string, only its title
                // properties are HTML-encoded, through EncodeConfigTitle.
                string EncodedConfig = EncodeConfigTitle(Config);
                DashboardPartController.updatePivotGridData(RecId, Title, EncodedConfig, AssociatedObject, SessionContext);
                return new GenericResult()
                {
                    Code = ResultCodes.SUCCESS,
                    Data = new object[] { RecId }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult()
                {
                    Code = ResultCodes.FAIL,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Strips one pair of outer square brackets when both are present, has the controller
        /// encode the "title" properties in the remaining text, then restores the brackets. For
        /// example "[{...},{...}]" is encoded as "{...},{...}" and returned wrapped again. A string
        /// that only starts or only ends with a bracket is passed to the controller whole.
        /// </summary>
        private static string EncodeConfigTitle(string configJson)
        {
            string config = configJson;
            bool isArray = config.StartsWith("[") && config.EndsWith("]");
            if (isArray)
                config = config.Substring(1, config.Length - 2);  // remove array symbols
            config = DashboardPartController.EncodeHtmlInJsonProperty(config, new[] { "title" });
            if (isArray)
                config = "[" + config + "]";  // add back array symbols
            return config;
        }

        /// <summary>
        /// Saves the existing chart
        /// </summary>
        /// <param name="RecId">RecordId of the Dashboard.</param>
        /// <param name="Title">Name of the widget.</param>
        /// <param name="Config">Widget configurations.</param>
        /// <param name="Data">Constant data like actions.</param>
        /// <param name="AssociatedObject">Associated object RecordId.</param>
        /// <returns>Saved RecId.</returns>
        [WebMethod(Description = "Updates existing chart", EnableSession = false)]
        public GenericResult updateChart(string RecId, string Title, string Config, string Data, string AssociatedObject)
        {
            try
            {
                // log TxId so that all changes within this web service (possibly multiple calls) will be grouped under the same TxId in audit log
                DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

                Title = HtmlHelper.EncodeHtmlIfAny(Title);

                // Config and Data go to the update unencoded; only the title was encoded above,
                // and the unchanged RecId is echoed back on success.
                DashboardPartController.UpdateChart(RecId, Title, Config, Data, AssociatedObject, SessionContext);
                return new GenericResult()
                {
                    Code = ResultCodes.SUCCESS,
                    Data = new object[] { RecId }
                };
            }
            catch (Exception ex)
            {
                return new ErrorResult()
                {
                    Code = ResultCodes.FAIL,
                    Data = Context != null && Context.IsDebuggingEnabled ? new object[] { ex.StackTrace } : new object[] { },
                    ErrorMessage = ex.Message
                };
            }
        }

        [WebMethod(Description = "Return list of charts for dashboard", EnableSession = false)]
        public List<DashboardPart> GetDashboardParts(string ReqType, string AssociatedObject)
        {
            // Filtering by ReqType and AssociatedObject is left entirely to the controller.
            return DashboardPartController.GetDashboardParts(ReqType, AssociatedObject, SessionContext);
        }

        [WebMethod(Description = "Return list of business objects for search and chart", EnableSession = false)]
        public List<string[]> GetBusinessObjectsforDBParts(string Type)
        {
            // Forwards Type to the controller's GetObjectList overload; GetBusinessObjects below
            // calls the overload without a type.
            return DashboardPartController.GetObjectList(Type, SessionContext);
        }

        [WebMethod(Description = "Return list of grids for businessobject", EnableSession = false)]
        public IEnumerable<string[]> GetObjectGrids(string BOName)
        {
            return DashboardPartController.GetObjectGrids(BOName, SessionContext);
        }

        [WebMethod(Description = "Saves Grid DashboardParts", EnableSession = false)]
        public string SaveGridDBPart(ObjGridPart GridPart, List<FieldTranslation> fieldTranslation)
        {
            // Order matters here: the transaction id is stamped first, then the UI values and
            // translations are encoded, and only then is the part saved. The method always returns
            // an empty string, and failures surface as exceptions.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            DashboardPartController.EncodeUiValues(GridPart);
            DashboardLocalizationController.EncodeTranslations(fieldTranslation);
            // The part type is fixed to the dashboardobjectgrid enum name.
            DashboardPartController.SaveGridDbPart(GridPart, fieldTranslation, DashboardPartType.dashboardobjectgrid.ToString(), SessionContext);
            return string.Empty;
        }

        [WebMethod(Description = "Gets data required for dashboard grid db part", EnableSession = false)]
        public GridDBPart GetGridDBPartData(string Id)
        {
            return DashboardPartController.GetGridDBPartData(Id, SessionContext);
        }


        [WebMethod(Description = "Gets Grid DashboardPart", EnableSession = false)]
        public ObjGridPart GetGridDBPart(string Id)
        {
            return DashboardPartController.GetGridDBPart(Id, SessionContext);
        }

        [WebMethod(Description = "Gets other DashboardParts with json only definition", EnableSession = false)]
        public OtherDBPart GetOtherDBPart(string Id)
        {
            return DashboardPartController.GetOtherDBPart(Id, SessionContext);
        }

        [WebMethod(Description = "Saves other DashboardParts with json only definition", EnableSession = false)]
        public string SaveOtherDBPart(OtherDBPart feed, List<FieldTranslation> fieldTranslation, List<SpecialpartsStrings> partsStrings)
        {
            // Encodes UI values, translations and part strings, then replaces feed.Config with the
            // controller's HTML-encoded copy before saving; the controller's result string is
            // returned as is.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            DashboardPartController.EncodeUiValues(feed);
            DashboardLocalizationController.EncodeTranslations(fieldTranslation);
            DashboardPartController.EncodePartStrings(partsStrings);
            feed.Config = DashboardPartController.EncodeHtmlInDashboardPartConfig(feed);
            return DashboardPartController.SaveOtherDBPart(feed, fieldTranslation, partsStrings, SessionContext);
        }

        [WebMethod(Description = "Deletes dashboardpart", EnableSession = false)]
        public string DeleteDashboardPart(string Id)
        {
            // The transaction id groups the deletion with any related changes in the audit log.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return DashboardPartController.DeleteDashboardPart(Id, SessionContext);
        }

        /// <summary>
        /// Resolves each expression embedded in a URL template on the server and substitutes its
        /// text. Each distinct expression is evaluated once, and a null result becomes the empty
        /// string. String Replace substitutes every occurrence, so a template containing the same
        /// expression twice evaluates it once and replaces both.
        /// </summary>
        [WebMethod(Description = "Get URL by given url template", EnableSession = false)]
        public string LoadURL(string URL)
        {
            var urlTobeLoaded = URL;
            Dictionary<String, String> replaceStrings = new Dictionary<String, String>();

            foreach (String expression in ExpressionUtils.ExtractExpressions(urlTobeLoaded))
                if (!replaceStrings.ContainsKey(expression))
                {
                    // Each expression is parsed as a string-typed value in the server evaluation
                    // context and then evaluated against the session.
                    var expressionData = SystemActionDef.ParseExpressionText(expression, "string", "Undefined#", null, false, SessionContext, false, null, EvalContext.Server);
                    var resultValue = expressionData.GetValueOrPrompt(null, null, SessionContext);
                    replaceStrings.Add(expression, resultValue == null ? string.Empty : resultValue.ToString());
                }

            // Substitution runs only after every expression has been evaluated, and extraction
            // used the original template, so substituted values are never scanned for expressions
            // themselves.
            foreach (var item in replaceStrings)
                urlTobeLoaded = urlTobeLoaded.Replace(item.Key, item.Value);

            return urlTobeLoaded;
        }

        [WebMethod(Description = "Return list of charts for dashboard", EnableSession = false)]
        public List<SearchData> GetSearches(string ObjectId)
        {
            // Pass-through to the controller's saved-search lookup for the given object.
            return DashboardPartController.GetSearches(ObjectId, SessionContext);
        }

        [WebMethod(Description = "Return list of business objects", EnableSession = false)]
        public List<string[]> GetBusinessObjects()
        {
            return DashboardPartController.GetObjectList(SessionContext);
        }

        [WebMethod(Description = "Return list of business objects for send email", EnableSession = false)]
        public List<string[]> GetBusinessObjectsForSendEmail()
        {
            // Uses the controller's separate object list for the send-email case.
            return DashboardPartController.GetObjectListForSendEmail(SessionContext);
        }
    }
    /// <summary>
    /// Serializable entry for one client command, holding display text, a description, the command
    /// and an arbitrary payload; DataMember opts each property into data-contract serialization.
    /// </summary>
    [DataContract]
    [Serializable]
    public class CommandListItem
    {
        [DataMember]
        public string text { get; set; }
        [DataMember]
        public string description { get; set; }
        [DataMember]
        public HEAT.SelfService.Models.Services.ClientCommand command { get; set; }
        [DataMember]
        public Object data { get; set; }

    }
    [Serializable]
    public class CommandList : List<CommandListItem>
    {
        /// <summary>
        /// Builds a CommandListItem from its four values and appends it to this list.
        /// </summary>
        public void AddCommand(String text, String description, HEAT.SelfService.Models.Services.ClientCommand command, Object data)
        {
            Add(new CommandListItem(){command = command, data = data, description = description, text = text});
        }
    }


    /// <summary>
    /// Builds tree-grid rows for target-compliance views; the three public methods differ only in
    /// the view, the entity table joined to it and the join columns.
    /// </summary>
    public class SLAController
    {
        public static List<string[]> GetSLAGridRows(ISessionContext context)
        {
            // For example, SLA rows join OrganizationalUnit#.Name to the view's OrganizationalUnit
            // column, while OLA rows join StandardUserTeam#.Team to the view's Team column.
            return GetTreeGridRows(context, "SLATargetComplianceView#", "OrganizationalUnit#", "OrganizationalUnit", "Name");
        }

        public static List<string[]> GetOlaGridRows(ISessionContext context)
        {
            return GetTreeGridRows(context, "OLATargetComplianceView#", "StandardUserTeam#", "Team", "Team");
        }

        public static List<string[]> GetUcGridRows(ISessionContext context)
        {
            return GetTreeGridRows(context, "UCTargetComplianceView#", "Vendor#", "Vendor", "Name");
        }

        /// <summary>
        /// Queries a compliance view left-joined to services and to one entity table, groups the
        /// records by service and then by entity, and flattens the groups into rows of six strings:
        /// name, target, actual, id, parent id and collapse flag. Each service yields a header row
        /// with an empty parent. Each entity yields a row whose parent is the service key, followed
        /// by its target rows, whose parent is the entity key.
        /// </summary>
        private static List<string[]> GetTreeGridRows(ISessionContext context, string viewTableRef, string entityTableRef, string viewJoinColumn, string entityJoinColumn)
        {
            DataLayer.ObjectQuery q = new DataLayer.ObjectQuery(context);
            DataLayer.ObjectTable viewTable = q.AddTable(viewTableRef);
            // The left outer joins keep view records even when no matching service or entity
            // record exists.
            DataLayer.ObjectTable serviceTable = q.AddJoin("serviceTable", "CI#Service", viewTable, MetaDataDefinition.QueryJoinKind.LeftOuter, r => r.of["serviceTable", "Name"] == r.of[viewTable, "Service"]);
            DataLayer.ObjectTable entityTable = q.AddJoin("entityTable", entityTableRef, viewTable, MetaDataDefinition.QueryJoinKind.LeftOuter, r => r.of["entityTable", entityJoinColumn] == r.of[viewTable, viewJoinColumn]);

            // Each value is later read through its ObjectField handle, so the order in which
            // fields are added does not shape the rows.
            DataLayer.ObjectField recIdField = q.AddField(viewTable.TableKey, "RecId");
            DataLayer.ObjectField nameField = q.AddField(viewTable.TableKey, "TargetName");
            DataLayer.ObjectField serviceField = q.AddField(serviceTable.TableKey, serviceTable.Table.PrimaryKeyFieldRef);
            DataLayer.ObjectField serviceNameField = q.AddField(serviceTable.TableKey, serviceTable.Table.DisplayFieldRef);
            DataLayer.ObjectField entityField = q.AddField(entityTable.TableKey, entityTable.Table.PrimaryKeyFieldRef);
            DataLayer.ObjectField entityNameField = q.AddField(entityTable.TableKey, entityTable.Table.DisplayFieldRef);
            DataLayer.ObjectField targetPercentageField = q.AddField(viewTable.TableKey, "Target");
            DataLayer.ObjectField actualPercentageField = q.AddField(viewTable.TableKey, "Actual");

            List<string[]> rows = new List<string[]>() { };
            // groups maps each service key to its entity keys and then to that entity's target
            // rows; displayNames holds names for service and entity keys in one shared dictionary.
            Dictionary<string, Dictionary<string, List<string[]>>> groups = new Dictionary<string, Dictionary<string, List<string[]>>>();
            Dictionary<string, string> displayNames = new Dictionary<string, string>();

            // All records are read and grouped inside the using block, and the connection is
            // disposed before any flattening starts.
            using (IConnection connection = new Connection(context))
            {
                q.Connection = connection;
                foreach (DataLayer.Record rec in q)
                {
                    string serviceName = rec.of[serviceNameField].GetString();
                    string service = rec.of[serviceField].GetString();
                    string entityName = rec.of[entityNameField].GetString();
                    string entity = rec.of[entityField].GetString();
                    string name = rec.of[nameField].GetString();
                    string recId = rec.of[recIdField].GetString();
                    // Parent stays empty here and is set to the entity key during flattening.
                    string parent = "";
                    string Target = rec.of[targetPercentageField].GetString();
                    string Actual = rec.of[actualPercentageField].GetString();
                    string collapse = "false";
                    // Service and entity buckets are created the first time a key appears, and
                    // later records reuse them.
                    if (false == groups.ContainsKey(service))
                    {
                        groups.Add(service, new Dictionary<string, List<string[]>>());
                    }

                    Dictionary<string, List<string[]>> serviceGroup = groups[service];
                    if (false == serviceGroup.ContainsKey(entity))
                    {
                        serviceGroup.Add(entity, new List<string[]>());
                    }

                    serviceGroup[entity].Add(new string[] { name, Target, Actual, recId, parent, collapse });

                    // Only the first display name seen for a key is kept; later records with other
                    // names for that key are ignored.
                    if (false == displayNames.ContainsKey(entity))
                    {
                        displayNames.Add(entity, entityName);
                    }

                    if (false == displayNames.ContainsKey(service))
                    {
                        displayNames.Add(service, serviceName);
                    }
                }
            }
            // Row order follows the dictionaries' key enumeration, with each service header
            // immediately followed by its entities and their targets.
            foreach (string serviceKey in groups.Keys)
            {
                Dictionary<string, List<string[]>> entityGroups = groups[serviceKey];
                string serviceDisplayName = displayNames[serviceKey];

                // The service header row has blank target and actual values, the service key as
                // its id, an empty parent and collapse set to "false".
                rows.Add(new string[] { serviceDisplayName, "", "", serviceKey + "", "", "false" });
                foreach (string entityKey in entityGroups.Keys)
                {
                    List<string[]> entityRows = entityGroups[entityKey];
                    string entityDisplayName = displayNames[entityKey];
                    rows.Add(new string[] { entityDisplayName, "", "", entityKey + "", serviceKey + "", "false" });
                    foreach (string[] entityRow in entityRows)
                    {
                        // This writes into the stored array itself; for example a target row
                        // {"Resolve", "95", "90", id, "", "false"} under entity E ends up with E
                        // as its parent.
                        entityRow[4] = entityKey;
                        rows.Add(entityRow);
                    }
                }
            }
            return rows;
        }
    }

}

namespace SaaS.WebUI.Dashboard.Definition
{
    /// <summary>
    /// XML-serializable drill-down level whose Id, Type, Transition and Title serialize as
    /// attributes and whose Series list serializes as an array element named Series.
    /// </summary>
    [Serializable]
    public class DrillDownItem
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Id;
        [System.Xml.Serialization.XmlAttribute]
        public string Type;
        [System.Xml.Serialization.XmlAttribute]
        public bool Transition;
        [System.Xml.Serialization.XmlAttribute]
        public string Title;
        /// <summary>
        /// Series is initialized empty, so it is never null right after construction.
        /// </summary>
        [System.Xml.Serialization.XmlArray(ElementName = "Series")]
        public List<SeriesItem> Series = new List<SeriesItem>();
    }

    //dashboard widget layout
    public class DashboardLayout
    {
    }


    /// <summary>
    /// Serializable dashboard definition that bundles the configuration, the layout and a
    /// dictionary of items keyed by string.
    /// </summary>
    [Serializable]
    public class ExtDashboard
    {
        public DashboardConfiguration Configuration;
        public ExtLayout Layout;
        public XmlSerializableDictionary<string, ExtItem> Items;
    }

    /// <summary>
    /// Layout base class carrying its Type string on top of JSObject.
    /// </summary>
    [Serializable]
    public class ExtLayout : JSObject
    {
        public string Type;

        /// <summary>
        /// Casting through object lets the compiler accept the downcast; at run time it throws
        /// InvalidCastException unless the instance really is an ExtColumnLayout.
        /// </summary>
        public ExtColumnLayout asColumnLayout {
            get { return (ExtColumnLayout)(object)this; }
        }
    }

    /// <summary>
    /// Column layout that adds lists of columns and plugins to the base layout.
    /// </summary>
    [Serializable]
    public class ExtColumnLayout : ExtLayout
    {
        public List<ExtLayoutColumn> columns;
        public List<ExtLayoutPlugin> plugins;

        /// <summary>
        /// Empty constructor, so columns and plugins stay null until they are assigned.
        /// </summary>
        public ExtColumnLayout()
        {
        }

        
    }

  
}
