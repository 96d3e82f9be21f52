/*
 * Exposes form, grid, validation-list and link-search operations to script clients as an ASP.NET
 * ASMX web service. It turns metadata read through Meta.Readonly.Get, and records fetched through
 * queries, into client-ready result objects. Most web methods first call base.SessionAssert, then
 * either delegate to a controller with the inherited SessionContext or build an ObjectQuery or
 * GridParams themselves. Grid-based lookups share one pattern: an OnBeforeQuery callback turns a
 * metadata expression into a SQL WHERE clause, resolving master-side fields against client-sent
 * DataModel values and grid-side fields against the query's first table. Several methods wrap
 * their work in performance logging, taking a start stamp before SessionAssert and writing the
 * entry only when logging is enabled for the application.
 */
namespace SaaS.WebUI.Services
{
   using HEAT.Audit;
   using HEAT.Cache;
   using HEAT.Catalog;
   using HEAT.CatalogObject;
   using HEAT.DataReferenceSecurity;
   using HEAT.ValidationList.Models;
   using SaaS.WebUI.Context;
   using System;
   using DataLayer;
   using dotless.Core.Parser.Tree;
   using Newtonsoft.Json;
   using Newtonsoft.Json.Linq;
   using HEAT.ObjectMatching.Controllers;
   using HEAT.ServiceHelpers.Security;
   using HEAT.ServiceCatalog.Controllers;
   using System.Web.Script.Serialization;
   using AppServer.Common;
   using Extensions;
   using MetaDataDefinition;
   using HEAT.Tasks.AppCode.Logging;
   using HEAT.Tasks.Models;
   using Logging;
   using SaaS.LM;
   using SaaS.WebUI.Action;
   using SaaS.WebUI.Handlers;
   using SaaS.WebUI.Escalation.src.controllers;
   using SaaS.WebUI.Excel;
   using SaaS.WebUI.MetadataServices;
   using SaaS.WebUI.MyItems.Shared.Controllers;
   using SaaS.WebUI.QuickActions;
   using SaaS.WebUI.Services.Repository;
   using SaaS.WebUI.Models;
   using System.Collections;
   using System.Collections.Generic;
   using System.Data;
   using System.IO;
   using System.Linq;
   using System.Text;
   using System.Text.RegularExpressions;
   using System.Threading;
   using System.Web;
   using System.Web.Services;
   using System.Web.Script.Services;
   using HttpCookie = DataLayer.HttpCookie;
   using Central.Logging;
   using Central = ServiceManager.Logging.Central;
   using MetaDataDefinition.Revisions.R1.ReadOnly;
   using SaaS.WebUI.src;
   using Newtonsoft.Json.Linq;
   using System.Xml.Linq;
   using MetaDataDefinition.Revisions.R1;
   using ServiceManager.Service.Common;
   using CentralConfig.Contract;
   using DataLayer.Localization;
   using DataLayer.Module;
   using Authorization = global::DataLayer.Security.Authorization;
   using RowConditionQuery = global::DataLayer.Security.RowConditionQuery;
   using DataAccess = global::DataLayer.DataAccess;

   [ScriptService]
   [GenerateScriptType(typeof(MetaDataDefinition.Revisions.R1.Currency))]
   public partial class FormService : AppWebService
   {
      /// <summary>
      /// Parameterless constructor for the ASMX host, which creates the service itself; all setup
      /// is left to the base AppWebService.
      /// </summary>
      public FormService()
      {
      }

      /// <summary>
      /// Overload taking an ASP.NET Core HttpContext, which is handed to the AppWebService base
      /// constructor.
      /// </summary>
      public FormService(Microsoft.AspNetCore.Http.HttpContext httpContext)
          : base(httpContext)
      { }

      /// <summary>
      /// Reports how attachments are saved for the current application. Both the configuration
      /// object and its SaveType may be missing, and either case yields an empty string rather than
      /// null, so clients can compare the result without a null check. The call is counted as a
      /// FormSession event before the lookup runs.
      /// </summary>
      [WebMethod]
      public string GetAttachmentSaveType()
      {
         base.SessionAssert();
         AddEventCount(SessionContext.ApplicationID(), DataLayer.Logging.Counters.Form.FormSession, "GetAttachmentSaveType");
         return ConfigServiceAPIExtensions.GetAttachmentsConfiguration(SessionContext.ApplicationID())?.SaveType?? "";
      }

      /// <summary>
      /// Returns only the form definition, with no record data. An unknown form name raises an
      /// exception whose text names the form. Field refs used by the table's toolbar expressions
      /// are flattened and de-duplicated so FormDef can account for them; when
      /// GetToolbarExpressions returns null, the null-conditional leaves toolbarExprFields null. No
      /// ObjectQuery is passed, unlike GetFormDefinitionAndData.
      /// </summary>
      [WebMethod]
      public FormDef GetFormDef(string formName)
      {
         base.SessionAssert();
         IFormMetaData formMeta = Meta.Readonly.Get<IFormMetaData>(formName, SessionContext);
         if (formMeta == null)
            throw new ArgumentNullException(string.Format("Form '{0}' was not found.", formName));

         List<ExpressionMetaData> toolbarExpressions = ActionController.GetToolbarExpressions(formMeta.TableRef, SessionContext);
         IEnumerable<string> toolbarExprFields = toolbarExpressions?.SelectMany(e => e.FieldRefs).Distinct();
         return new FormDef(SessionContext, formName, formMeta, toolbarExprFields, null);
      }

      /// <summary>
      /// Computes record counts for several child tabs in one request. Each element of tabParams
      /// must be a Dictionary&lt;string, object&gt; holding a 'tab' index and an 'options'
      /// dictionary whose 'params' entry describes the grid. Counts below zero are reported as 0,
      /// and the dictionary is returned as a list of key/value pairs. Example: tabs 0 and 2 whose
      /// grids count 5 and -1 produce [(0, 5), (2, 0)]. Two entries with the same tab index make
      /// Dictionary.Add throw ArgumentException.
      /// </summary>
      [WebMethod]
      public object GetChildTabsCount(List<object> tabParams)
      {
         var tabCounters = new Dictionary<int, int>();
         foreach (Dictionary<string, object> tabDict in tabParams)
         {
            int tabIndex = Convert.ToInt32(tabDict["tab"]);
            // If 'options' is not a dictionary, the as-cast yields null and indexing it throws. If
            // 'params' is not a dictionary, gridParamsDictionary is null: GridParams is built from
            // null and the filter block below is skipped.
            var gridParamsDictionary = (tabDict["options"] as Dictionary<string, object>)["params"] as Dictionary<string, object>;
            GridParams gridParams = new GridParams(gridParamsDictionary);

            if (gridParamsDictionary != null)
            {

               // A validation-list filter is applied only when the 'validationList' entry is
               // present and its string form is non-empty. The JSON is read as a
               // FieldValidationTable whose Condition may reference fields of the master record.
               if (gridParamsDictionary.TryGetValue("validationList", out object objFilterObj) && objFilterObj != null && objFilterObj.ToString().Length > 0)
               {
                  var filterObj = JsonReadWrite.JsonObject.JsonToObject<FieldValidationTable>(objFilterObj.ToString());
                  var jss = new JavaScriptSerializer();
                  DataModel masterFormValues = null;
                  // masterFormValues stays null when the client sends no master values, and
                  // ObjectFieldResolver is then built with null.
                  if (gridParamsDictionary.TryGetValue("masterFormValues", out object formVal) && formVal != null)
                  {
                     masterFormValues = jss.Deserialize<DataModel>(formVal.ToString());
                  }

                  // Required once a validation list is sent: a missing 'masterObjectId' key throws
                  // KeyNotFoundException.
                  var masterObjectId = gridParamsDictionary["masterObjectId"].ToString();
                  // Deferred filter stored in OnBeforeQuery: it receives the query being built and
                  // the grid's table, and the condition is translated to SQL at that moment.
                  // Fields of the master record resolve through ObjectFieldResolver from the
                  // posted values. Fields of the grid's table resolve through QueryFieldResolver
                  // against gridTable.TableKey. A null Condition adds no WHERE clause.
                  Action<ObjectQuery, ObjectTable> onBeforeQuery = (q, gridTable) =>
                  {
                     if (filterObj.Condition != null)
                     {
                        var objFieldResolver = new ObjectFieldResolver(masterFormValues, masterObjectId);
                        q.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(filterObj.Condition, objFieldResolver, new QueryFieldResolver(null, gridTable.TableKey), SessionContext), false);
                     }
                  };
                  gridParams.OnBeforeQuery = onBeforeQuery;
               }
            }

            // GetCount runs the grid query with any filter installed above; the next line maps
            // negative results to 0.
            int count = new GridData2(gridParams, SessionContext).GetCount();
            tabCounters.Add(tabIndex, count >= 0 ? count : 0);
         }
         return tabCounters.ToList();
      }

      /// <summary>
      /// Count for a single child panel, called from server-side code rather than as a web method.
      /// It returns -1, meaning no count, when the panel hides its counter, has no grid, or the
      /// relationship does not target many records. Otherwise it counts the panel grid's rows that
      /// depend on the master record through the panel's relationship tag and Rel2Name. Unlike
      /// GetChildTabsCount, a negative result from GetCount is passed through unchanged.
      /// </summary>
      public int GetChildTabCount(DataModel dataModel, string masterTableRef, string masterObjectId, ChildPanelData childData, IFormViewChildPanelMetaData childPanel)
      {
         if (!childPanel.ShowTabCount || string.IsNullOrEmpty(childPanel.GridName) || !childData.relationshipTargetsMany)
            return -1;

         var filterProps = new System.Collections.Specialized.NameValueCollection() { { "gridDefName", childPanel.GridName }, };
         // DependentInfo scopes the grid to records related to masterObjectId in masterTableRef.
         // AddFields is empty and BuiltInFilter null, so only the grid definition's own fields and
         // filters apply.
         GridParams gridParams = new GridParams() { AddFields = new List<string>(), BuiltInFilter = null, DependentInfo = new DependentInfo()
         { MasterObjectTableRef = masterTableRef, MasterObjectId = masterObjectId, RelationshipTag = childPanel.RelationshipTag, DependentRel2Name = childPanel.Rel2Name }, GridDefName = childPanel.GridName};
         FieldValidationTable gridFilter = null;
         // The panel's filter condition is wrapped in a FieldValidationTable keyed on the child
         // table's primary key for both store and display field, the same shape
         // InitModalSelectFilter builds. The condition passes through TransposeExpressionMetaData
         // before being stored.
         if (childPanel.GridFilterCondition != null)
         {
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(childPanel.TableRef, SessionContext);
            gridFilter = new FieldValidationTable() {
               StoreFieldRef = FieldRefOrigin.ToOtherRecord(tableMeta.PrimaryKeyFieldRef),
               DisplayFieldRef = FieldRefOrigin.ToOtherRecord(tableMeta.PrimaryKeyFieldRef),
               SortFieldRef = null,
               Enforced = false,
               SortDirection = OrderByDirection.ASC,
               ValidatedIdFieldRef = null,
               ValidationTableRef = tableMeta.TableRef,
               Condition = MetadataUtils.TransposeExpressionMetaData(childPanel.GridFilterCondition)
            };
         }

         if (gridFilter != null)
         {
            // Same deferred pattern as GetChildTabsCount, but master-side fields resolve against
            // the dataModel given by the caller rather than values posted by a client.
            Action<ObjectQuery, ObjectTable> onBeforeQuery = (q, gridTable) =>
            {
               if (gridFilter.Condition != null)
               {
                  var objFieldResolver = new ObjectFieldResolver(dataModel, masterObjectId);
                  q.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(gridFilter.Condition, objFieldResolver, new QueryFieldResolver(null, gridTable.TableKey), SessionContext), false);
               }
            };
            gridParams.OnBeforeQuery = onBeforeQuery;
         }

         return new GridData2(gridParams, SessionContext).GetCount();
      }


      /// <summary>
      /// Builds the hover tooltip for a link field: it follows linkFieldRef on tableRef to the
      /// linked table and loads the linked record. linkFieldRef must name a field of tableRef that
      /// carries Link metadata, because the lookup result is dereferenced without a check. Record
      /// data is fetched only when the chosen form allows viewing; otherwise Data stays unset and
      /// only the definition is returned.
      /// </summary>
      [WebMethod]
      public FormServiceResult GetLinkTooltipFormDefAndData(string tableRef, string linkFieldRef, string linkedRecId)
      {
         base.SessionAssert();

         IFieldMetaData linkFieldMeta;
         ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
         tableMeta.Fields.TryGetValue(linkFieldRef, out linkFieldMeta);
         ITableMetaData linkTable = Meta.Readonly.Get<ITableMetaData>(linkFieldMeta.Link.LinkTableRef, SessionContext);
         // The tooltip form is found by naming convention: a linked table with designer name
         // Employee gives 'Employee.Brief'. When that form does not exist, the first form found
         // for the linked table's TableRef is used instead.
         String briefFormName = linkTable.DesignerName + ".Brief";

         IFormMetaData tooltipForm = Meta.Readonly.Get<IFormMetaData>(briefFormName, SessionContext);
         if (tooltipForm == null)
         {
            tooltipForm = MetadataUtils.FindByTableRef<IFormMetaData>(linkTable.TableRef, SessionContext);
         }

         // The same query instance goes to FormDef and then to FindAllById, so the record is
         // fetched with the query FormDef was given.
         var query = new ObjectQuery(SessionContext, false);
         var result = new FormServiceResult(linkedRecId, new FormDef(SessionContext, tooltipForm, query));
         if (result.Def.FormAllowView)
            result.Data = ODB.FindAllById(linkedRecId, query);

         // PostReadOnlyProcessing runs whether or not data was loaded, in the same place as in
         // GetFormDefinitionAndData.
         result.PostReadOnlyProcessing();
         return result;
      }

      [WebMethod]
      public FormServiceResult GetFormDefAndData(string formName, string objectId)
      {
         base.SessionAssert();

         return GetFormDefinitionAndData(formName, objectId, null, SessionContext);
      }

      /// <summary>
      /// Batch form loader: each key is a form name and each value is the object id to load into
      /// it. Results come back in the dictionary's enumeration order, and an exception for any one
      /// form aborts the whole batch.
      /// </summary>
      [WebMethod]
      public IEnumerable<FormServiceResult> GetBusinessObjectFormDefsAndData(Dictionary<string, string> lstFormInfo)
      {
         base.SessionAssert();

         var formInfoVar = new List<FormServiceResult>();

         foreach (var item in lstFormInfo)
            formInfoVar.Add(GetFormDefinitionAndData(item.Key, item.Value, null, SessionContext));

         return formInfoVar;
      }

      /// <summary>
      /// Core loader shared by GetFormDefAndData, GetBusinessObjectFormDefsAndData and
      /// GetFormDataWithExpressionFields. It resolves the form, merges toolbar expression fields,
      /// builds the FormDef around one ObjectQuery and fetches the record only if the form allows
      /// viewing. It then fills localized fields and writes a view audit entry. Being static, it
      /// works from the passed sessionContext only and does not assert the session itself; each web
      /// method shown calling it runs SessionAssert first.
      /// </summary>
      internal static FormServiceResult GetFormDefinitionAndData(string formName, string objectId, IEnumerable<string> toolbarExprFields,  ISessionContextEx sessionContext)
      {
         IFormMetaData formMeta = Meta.Readonly.Get<IFormMetaData>(formName, sessionContext);
         if (formMeta == null)
            throw new Exceptions.UserInterfaceException(S._E("Form '{0}' was not found.", new object[] { formName }));

         AddEventCount(sessionContext.ApplicationID(), DataLayer.Logging.Counters.Form.Form, formName);

         ValidationListDataController.PreFetchValidationListsMetadata(formMeta, sessionContext);

         List<ExpressionMetaData> toolbarExpressions = ActionController.GetToolbarExpressions(formMeta.TableRef, sessionContext);
         if (toolbarExpressions != null && toolbarExpressions.Count > 0)
         {
            IEnumerable<string> fields = toolbarExpressions.SelectMany(e => e.FieldRefs).Distinct();
            // Client-supplied fields are merged with the table's toolbar expression fields, and
            // Union also drops duplicates. Example: client ['A','B'] and toolbar ['B','C'] give A,
            // B, C. With no toolbar expressions, the client list passes through unchanged and may
            // be null.
            toolbarExprFields = toolbarExprFields == null ? fields : toolbarExprFields.Union(fields);
         }

         ObjectQuery query = new ObjectQuery(sessionContext, false);

         //Set wether values for complex types should be pulled back
         query.InitializeContractLinkFieldCompositeTypeMapping(formMeta.TableRef, objectId);
         // The query reaches FormDef after its composite-type mapping is initialized for this
         // table and object. FindAllById later executes the same query.
         var result = new FormServiceResult(objectId, new FormDef(sessionContext, formName, formMeta, toolbarExprFields, query));


         if (result.Def.FormAllowView)
         {
            // Row-level security: when the table has a row condition, an extra expression field is
            // added to the query and checked on each fetched record. FormAllowUpdate is AND-ed
            // with 'value equals 1', so once any record denies write access the form stays
            // read-only. A null value compares unequal to 1 and also denies. Without a row
            // condition, onEachRecord stays null and FormAllowUpdate keeps the value FormDef set.
            Action<Record> onEachRecord = null;
            var rowCondition = Authorization.GetBusinessObjectRowCondition(sessionContext, query.FirstTable.Table, Authorization.SynonymHandling.AllowSynonyms);
            if (rowCondition != null)
            {
               var writeAccessField = RowConditionQuery.AddWriteAccessField(rowCondition, query, query.FirstTable, sessionContext);
               onEachRecord = (r) =>
               {
                  result.Def.FormAllowUpdate = result.Def.FormAllowUpdate && r.of[writeAccessField].FetchInt() == 1;
               };
            }         
            // Values are translated only when the session is not on the default language pack.
            var translate = !sessionContext.IsDefaultLanguagePack();

            query.ReturnComplexTypes = true;
            query.InitializeNeuronWorkflowFields(query.FirstTable);

            // Field refs bound by radio-button controls are collected once each (Distinct) and
            // passed to FindAllById alongside the record id.
            DataModel dataModel = ODB.FindAllById(objectId, query, onEachRecord, translate,
                                                  result.Def.FormMeta.Controls.Values
                                                         .Where(control => control.Category == FormControlCategory.RadioButton)
                                                         .Select(control => ((FormRadioButtonControlMetaData)control).FieldRef)
                                                         .Distinct()
                                                         .ToList());

            ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(formMeta.TableRef, sessionContext);
            // Field values are converted in place through the ref parameter before being stored on
            // the result, so the stored model is the converted one.
            FieldDataConversions.TryConvertFormFieldValues(formMeta, tableMeta, sessionContext, ref dataModel);
            result.Data = dataModel;
         }

         result.PostReadOnlyProcessing();
         // Localized field names are attached after PostReadOnlyProcessing. GetLocalizedFields
         // returns null unless inline translation is possible.
         result.Def.LocalizedFields = GetLocalizedFields(result.Def.TableMeta.TableRef, sessionContext);

         // The view audit record is written whenever the form asks for it, including when
         // FormAllowView was false and no data was read.
         if (formMeta.AuditObjectViews)
         {
            GlobalAuditLog.InsertGlobalAuditLogRecord(sessionContext, global::DataLayer.GALEventType.View,
                                                      result.Def.TableMeta.TableRef, objectId, null, global::DataLayer.GALSubObjectClass.Form, formMeta.Name);
         }

         return result;
      }

      /// <summary>
      /// Returns form data, with ClearMeta called on the definition before it is sent. The
      /// performance check captures logStart before SessionAssert, so the logged span covers
      /// assertion, loading and ClearMeta. GetFormDefAndData repeats SessionAssert internally. The
      /// log entry is written only when performance logging is enabled for the application, and it
      /// records form name, object id and the client's host address.
      /// </summary>
      [WebMethod]
      public FormServiceResult GetFormData(string formName, string objectId)
      {
         var watch = Central.Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out var logStart);

         base.SessionAssert();
         FormServiceResult formDefAndData = GetFormDefAndData(formName, objectId);
         formDefAndData.Def.ClearMeta();

         if (watch)
         {
            string parameters = string.Format("formName = {0}, objectId = {1}", formName, objectId);
            var session = SaaS.WebUI.Context.ContextConverter.Convert(SessionContext);
            Central.Logger.Instance.LogPerformance(session, HttpContext.Current.Request.UserHostAddress, logStart, "Frmsvc.GetFormData", "", parameters);
         }

         return formDefAndData;
      }

      /// <summary>
      /// Variant of GetFormData that passes client-requested toolbar expression fields into
      /// GetFormDefinitionAndData, where they are merged with the table's own toolbar fields. The
      /// log line lists the fields in brackets, for example '[A,B]'.
      /// </summary>
      [WebMethod]
      public FormServiceResult GetFormDataWithExpressionFields(string formName, string objectId, string[] toolbarExprFields)
      {
         var watch = Central.Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out var logStart);

         base.SessionAssert();
         FormServiceResult formDefAndData = GetFormDefinitionAndData(formName, objectId, toolbarExprFields, SessionContext);
         formDefAndData.Def.ClearMeta();

         if (watch)
         {
            string tableRef = string.Format("formName = {0}, objectId = {1}, toolbarExprFields = {2}", formName, objectId, "[" + string.Join(",", toolbarExprFields) + "]");
            var session = SaaS.WebUI.Context.ContextConverter.Convert(SessionContext);

            Central.Logger.Instance.LogPerformance(session, HttpContext.Current.Request.UserHostAddress, logStart, "Frmsvc.GetFormDataWithExprFields", "", tableRef);
         }

         return formDefAndData;
      }

      /// <summary>
      /// Returns the table's localizable field names only when inline translation is usable. The
      /// table must have at least one localizable field, the system must list at least two
      /// languages, and some language other than Global.Localization.DefaultLanguage must be
      /// enabled for the request's self-service role. Every other case returns null, never an empty
      /// list. Example: cultures en and fr with fr enabled yields the names; a single culture
      /// yields null.
      /// </summary>
      private static List<string> GetLocalizedFields(string tableRef, ISessionContext sessionContext)
      {
         List<string> fieldNames = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext).Fields
                                       .Where(fp => fp.Value.IsLocalizable)
                                       .Select(fp => fp.Key).ToList();

         var context = ContextConverter.Convert(System.Web.HttpContext.Current);
         var isSecondLangEnabled = false;
         if (fieldNames.Count > 0)
         {
            // we check if langauge cultures : we actually require 2 to have inline translations available
            var cultureList = LocalizationController.GetLanguagesList(sessionContext);
            if (cultureList.Count > 1)
            {
               foreach (var culture in cultureList)
               {
                  // The first element of each culture entry is the value compared with the default
                  // language and checked for being enabled.
                  var language = culture[0];
                  if (language != Global.Localization.DefaultLanguage
                      && LocalizationController.IsCultureEnabled(language, sessionContext.ApplicationID(), new CurrentRequest(context.Request).SelfServiceRole))
                  {
                     isSecondLangEnabled = true;
                     break;
                  }
               }
            }

            if (isSecondLangEnabled)
               return fieldNames;
         }

         return null;
      }

      /// <summary>
      /// Thin wrapper: all default-value logic lives in DataLayer.FormData.GetFormDefaultData.
      /// </summary>
      [WebMethod]
      public FormServiceResult GetFormDefaultData(string formName, string objectType, string objectId, DependentInfo dependentInfo, DataModel masterData, string layoutName, string viewName, Dictionary<string, string> overridings)
      {
         base.SessionAssert();
         return DataLayer.FormData.GetFormDefaultData(formName, objectType, objectId, dependentInfo, masterData, layoutName, viewName, overridings, SessionContext);
      }

      /// <summary>
      /// Two-stage defaults for a new object. FormData.GetObjectDefaultData supplies the result
      /// object. Its Data is then replaced by ObjectSave.GetDefaultValues, computed for every field
      /// that has a default-value rule on the object type except RecId. Example: rules for Status,
      /// Owner and RecId produce the field list [Status, Owner].
      /// </summary>
      [WebMethod]
      public FormServiceResult GetObjectDefaultData(string objectType, string objectId, DependentInfo dependentInfo, DataModel masterData)
      {
         base.SessionAssert();

         //Calculate synchronous default values

         FormServiceResult formServiceResult = DataLayer.FormData.GetObjectDefaultData(objectType, objectId, dependentInfo, masterData, SessionContext);

         //Calculate internal saved queries default values
         List<string> internalSavedQueryDefaultFields = Meta.Readonly.Get<IRuleMetaData>(objectType, SessionContext)
                                                                    .DefaultValues
                                                                    .Select(defaultValueRule => defaultValueRule.FieldName)
                                                                    .Where(defaultFieldName => defaultFieldName != "RecId").ToList();

         formServiceResult.Data = ObjectSave.GetDefaultValues(SessionContext, objectType, objectId, internalSavedQueryDefaultFields, dependentInfo, masterData, null);
         return formServiceResult;
      }


      /// <summary>
      /// Loads selected fields of one record without form metadata: the FormDef is empty, and each
      /// requested field is added to the query through AddFieldIfHasViewAccess on the first table.
      /// Row-level write access is checked as in GetFormDefinitionAndData, with the null case
      /// handled explicitly through HasValue. Localized field names are attached from the object
      /// type.
      /// </summary>
      [WebMethod]
      public FormServiceResult GetObjectDataForID(string objectType, string objectId, DependentInfo dependentInfo, DataModel masterData, List<string> fields)
      {
         base.SessionAssert();

         var result = new FormServiceResult(objectId, new FormDef());
         var query = new ObjectQuery(SessionContext, false);
         query.AddTable(objectType);

         ExpressionField writeAccessField = null;
         Action<Record> onEachRecord = null;
         var rowCondition = Authorization.GetBusinessObjectRowCondition(SessionContext, query.FirstTable.Table, Authorization.SynonymHandling.AllowSynonyms);
         if (rowCondition != null)
         {
            writeAccessField = RowConditionQuery.AddWriteAccessField(rowCondition, query, query.FirstTable, SessionContext);
            onEachRecord = (r) =>
            {
               var value = r.of[writeAccessField].FetchInt();
               result.Def.FormAllowUpdate = result.Def.FormAllowUpdate && value.HasValue && value.Value == 1;
            };
         }

         var translate = !SessionContext.IsDefaultLanguagePack();

         foreach (var field in fields)
         {
            query.AddFieldIfHasViewAccess(query.FirstTable.TableKey, field);
         }

         result.Data = ODB.FindAllById(objectId, query, onEachRecord, translate);
         result.Def.LocalizedFields = GetLocalizedFields(objectType, SessionContext);
         return result;
      }

      /// <summary>
      /// Wraps the table metadata from the two-argument GetTableMeta overload in a
      /// BriefTableMetaData for the client.
      /// </summary>
      [WebMethod]
      public BriefTableMetaData GetTableMeta(string tableRef)
      {
         base.SessionAssert();
         ITableMetaData tableMeta = GetTableMeta(tableRef, SessionContext);
         return new BriefTableMetaData(SessionContext, tableMeta);
      }

      /// <summary>
      /// Produces one BriefTableMetaData per requested ref, in input order.
      /// </summary>
      [WebMethod]
      public BriefTableMetaData[] GetTablesMeta(string[] tableRefs)
      {
         base.SessionAssert();
         return tableRefs.Select(tableRef => new BriefTableMetaData(SessionContext, GetTableMeta(tableRef, SessionContext))).ToArray();
      }

      /// <summary>
      /// Builds full BriefTableMetaData for each ref, then copies only DisplayName, TableRef and
      /// TypeSelectorFieldRef into lighter FlexBriefTableMetaData objects, keeping input order.
      /// </summary>
      [WebMethod]
      public FlexBriefTableMetaData[] GetTablesParamsMeta(string[] tableRefs)
      {
         base.SessionAssert();
         BriefTableMetaData[] tableDefintions =  tableRefs.Select(tableRef => new BriefTableMetaData(SessionContext, GetTableMeta(tableRef, SessionContext))).ToArray();

         List < FlexBriefTableMetaData > flexDefinitions = new List<FlexBriefTableMetaData>();
         foreach (BriefTableMetaData tableDefintion in tableDefintions)
         {
            FlexBriefTableMetaData flexLoop = new FlexBriefTableMetaData();
            flexLoop.DisplayName = tableDefintion.DisplayName;
            flexLoop.TableRef = tableDefintion.TableRef;
            flexLoop.TypeSelectorFieldRef = tableDefintion.TypeSelectorFieldRef;
            flexDefinitions.Add(flexLoop);
         }
         return flexDefinitions.ToArray();
      }

      /// <summary>
      /// Resolves and loads a dependent object's form through FormData, then runs
      /// PostReadOnlyProcessing. The event counter is tagged with the form's display name; the
      /// null-conditional chain passes null when the result has no definition or metadata.
      /// </summary>
      [WebMethod]
      public FormServiceResult GetDependentFormDefAndData(DependentInfo dependentInfo, string childTableRef, Dictionary<string, string> formMap, string[] toolbarExprFields)
      {
         base.SessionAssert();
         var result = DataLayer.FormData.GetDependentFormDefAndData(dependentInfo, childTableRef, formMap, toolbarExprFields, SessionContext);
         result.PostReadOnlyProcessing();
         AddEventCount(SessionContext.ApplicationID(), DataLayer.Logging.Counters.Form.FormDependent, result?.Def?.FormMeta?.DisplayName);
         return result;
      }

      [WebMethod]
      public string GetDependentFormObjectId(DependentInfo dependentInfo, string childTableRef, Dictionary<string, string> formMap)
      {
         base.SessionAssert();
         return DataLayer.FormData.GetDependentFormObjectId(dependentInfo, childTableRef, formMap, SessionContext);
      }

      /// <summary>
      /// Data-only dependent form load with performance logging. Unlike GetDependentFormDefAndData,
      /// it does not call PostReadOnlyProcessing on the result. The logged parameter string names
      /// only the current form and child table, followed by '...'.
      /// </summary>
      [WebMethod]
      public FormServiceResult GetDependentFormData(DependentInfo dependentInfo, string currentFormName, string childTableRef, Dictionary<string, string> formMap, string[] toolbarExprFields)
      {
         var watch = Central.Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out var logStart);

         base.SessionAssert();

         var result = DataLayer.FormData.GetDependentFormData(dependentInfo, currentFormName, childTableRef, formMap, toolbarExprFields, SessionContext);

         if (watch)
         {
            string tableRef = string.Format("currentFormName = {0}, childTableRef = {1}, ...", currentFormName, childTableRef);
            var session = SaaS.WebUI.Context.ContextConverter.Convert(SessionContext);

            Central.Logger.Instance.LogPerformance(session, HttpContext.Current.Request.UserHostAddress, logStart, "FrmSvc.GetDependentFormData", "", tableRef);
         }
         AddEventCount(SessionContext.ApplicationID(), DataLayer.Logging.Counters.Form.FormDependent, result?.Def?.FormMeta?.DisplayName);
         return result;
      }

      /// <summary>
      /// Loads validation-list data for a form's validated fields in one call. Master values are
      /// first reduced to pure values, and the object being edited must exist in that model,
      /// otherwise the call fails with a permission message. Three optional JSON strings are parsed
      /// into dictionaries: link validation lists, named validators and per-field overrides. The
      /// controller fills the base result, and each override then replaces or adds that field's
      /// rows using GetPromptValidationListData.
      /// </summary>
      [WebMethod]
      public Dictionary<string, ValidationListClientDataContainer> GetFormValidationListData(HEAT.Form.FormServiceController.FormValidationList formValidationList)
      {
         var watch = Central.Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out var logStart);

         base.SessionAssert();

         formValidationList.MasterFormValues.SetValuesToPureValues(this.SessionContext);

         if (!formValidationList.MasterFormValues.Objects.ContainsKey(formValidationList.objectId))
         {
            throw new Exceptions.UserInterfaceException(S._E("You do not have permission to view this item"));
         }

         Dictionary<string, FieldValidationTable> linkValidationListsFields = new Dictionary<string, FieldValidationTable>();
         if (!string.IsNullOrEmpty(formValidationList.LinkValidationLists))
         {
            // A null or empty string leaves the dictionary empty; otherwise the JSON object is
            // streamed into it through JsonSink.
            JsonReadWrite.TextReaderJsonSource.WriteTo(new StringReader(formValidationList.LinkValidationLists), JsonReadWrite.JsonObject.JsonSink(linkValidationListsFields));
         }

         var namedValidatorDefsJson = new Dictionary<string, ValidatedFieldQueryData>();
         if (!string.IsNullOrEmpty(formValidationList.NamedValidators))
         {
            JsonReadWrite.TextReaderJsonSource.WriteTo(new StringReader(formValidationList.NamedValidators), JsonReadWrite.JsonObject.JsonSink(namedValidatorDefsJson));
         }

         var validatorOverride = new Dictionary<string, HEAT.Form.FormServiceController.ValidatorOverride>();
         if (!string.IsNullOrEmpty(formValidationList.ValidatorsOverride))
         {
            JsonReadWrite.TextReaderJsonSource.WriteTo(new StringReader(formValidationList.ValidatorsOverride), JsonReadWrite.JsonObject.JsonSink(validatorOverride));
         }

         // Re-typed so each named validator reaches the controller as IValidatedFieldMetaData;
         // keys are unchanged.
         var namedValidatorDefs = namedValidatorDefsJson.Select(kvp => new KeyValuePair<string, IValidatedFieldMetaData>(kvp.Key, kvp.Value)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

         Dictionary<string, ValidationListClientDataContainer> result;
         // The performance entry is written here, before the controller call, so the measured span
         // ends before the validation lists are fetched.
         if (watch)
         {
            string parameters = string.Format("formValidationList: LinkValidationLists = {0}, NamedValidators = {1}, objectId = {2}, MasterFormValues = {3}"
               , formValidationList.LinkValidationLists, formValidationList.NamedValidators, formValidationList.objectId, formValidationList.MasterFormValues);
            var session = SaaS.WebUI.Context.ContextConverter.Convert(SessionContext);
            Central.Logger.Instance.LogPerformance(session, HttpContext.Current.Request.UserHostAddress, logStart, "FrmSvc.GetFormValidationListData", "", parameters);
         }
         result = ValidationListDataController.GetFormValidationListData(
            formValidationList.objectId,
            formValidationList.MasterFormValues,
            linkValidationListsFields,
            namedValidatorDefs,
            SessionContext);

         // The event count uses the number of returned fields, or 1 when the controller returned
         // null.
         AddEventCount(SessionContext.ApplicationID(), DataLayer.Logging.Counters.Form.FormValidationList, formValidationList.MasterFormValues.Objects[formValidationList.objectId].TableRef, result== null? 1: result.Count);

         // Overrides run after the controller. For each overridden field, prompt data is fetched
         // with that field's validator name and search pattern. Each returned row is cast to
         // object[], and AutoSelectSingleValue and More are false. An existing entry keeps its
         // other settings and only gets new Data; a missing entry is added.
         foreach (string field in validatorOverride.Keys)
         {
            List<Array> validateData = GetPromptValidationListData(new HEAT.Form.FormServiceController.PromptValidationList
            {
               FieldRef = field,
               ValidatorName = validatorOverride[field].ValidationListName,
               DataModel = formValidationList.MasterFormValues,
               ObjectId = formValidationList.objectId,
               TableRef = formValidationList.MasterFormValues.Objects[formValidationList.objectId].TableRef,
            }, validatorOverride[field].SearchPattern);
            if (validateData != null)
            {
               var validationListData = new ValidationListClientDataContainer
               {
                  AutoSelectSingleValue = false,
                  More = false,
                  Data = new List<object[]>()
               };
               foreach (Array leValidData in validateData)
               {
                  validationListData.Data.Add((object[])leValidData);
               }
               if (result.ContainsKey(field))
               {
                  result[field].Data = validationListData.Data;
               }
               else
               {
                  result.Add(field, validationListData);
               }
            }
         }

         return result;
      }

      /// <summary>
      /// Prompt data with one retry. If the client sent no model objects but an ObjectId is known,
      /// the model is built from the database first and rebuildModel records that. When the
      /// controller throws DataModelException on a client-supplied model, the model is rebuilt
      /// starting from the client's model and the call is retried once. If the model was already
      /// rebuilt, the exception propagates. At most two controller calls are made.
      /// </summary>
      [WebMethod]
      public List<Array> GetPromptValidationListData(HEAT.Form.FormServiceController.PromptValidationList promptValidationList, string fieldValue)
      {
         base.SessionAssert();
         bool rebuildModel = false;
         if (promptValidationList.DataModel == null || !promptValidationList.DataModel.Objects.Any())
         {
            if (!string.IsNullOrEmpty(promptValidationList.ObjectId))
            {
               rebuildModel = true;
               promptValidationList.DataModel = ValidationListDataController.BuildDataModel(SessionContext, promptValidationList.TableRef, promptValidationList.ObjectId, null);
            }
         }

         try
         {
            return ValidationListDataController.GetPromptValidationListData(SessionContext, promptValidationList.DataModel, promptValidationList.ObjectId, promptValidationList.TableRef,
               promptValidationList.FieldRef, promptValidationList.ValidatorName, fieldValue);
         }
         catch (DataModelException ex)
         {
            // A second rebuild is not attempted when the model already came from BuildDataModel.
            if (!rebuildModel)
            {
               promptValidationList.DataModel = ValidationListDataController.BuildDataModel(SessionContext, promptValidationList.TableRef, promptValidationList.ObjectId,
                  promptValidationList.DataModel);
               return ValidationListDataController.GetPromptValidationListData(SessionContext, promptValidationList.DataModel, promptValidationList.ObjectId, promptValidationList.TableRef,
               promptValidationList.FieldRef, promptValidationList.ValidatorName, fieldValue);
            }

            throw ex;
         }
      }

      /// <summary>
      /// Same build-and-retry flow as GetPromptValidationListData, for stored prompts narrowed by
      /// startWith and diffFieldName.
      /// </summary>
      [WebMethod]
      public List<Array> GetStoredPromptValidationListData(HEAT.Form.FormServiceController.PromptValidationList promptValidationList, string startWith, string diffFieldName)
      {
         base.SessionAssert();
         bool rebuildModel = false;
         if (promptValidationList.DataModel == null || !promptValidationList.DataModel.Objects.Any())
         {
            if (!string.IsNullOrEmpty(promptValidationList.ObjectId))
            {
               rebuildModel = true;
               promptValidationList.DataModel = ValidationListDataController.BuildDataModel(SessionContext, promptValidationList.TableRef, promptValidationList.ObjectId, null);
            }
         }
         try
         {
            return ValidationListDataController.GetStoredPromptValidationListData(SessionContext, promptValidationList.DataModel, promptValidationList.ObjectId, promptValidationList.TableRef,
               promptValidationList.FieldRef, promptValidationList.ValidatorName, startWith, diffFieldName);
         }
         catch (DataModelException ex)
         {
            if (!rebuildModel)
            {
               promptValidationList.DataModel = ValidationListDataController.BuildDataModel(SessionContext, promptValidationList.TableRef, promptValidationList.ObjectId,
                  promptValidationList.DataModel);
               return ValidationListDataController.GetStoredPromptValidationListData(SessionContext, promptValidationList.DataModel, promptValidationList.ObjectId, promptValidationList.TableRef,
               promptValidationList.FieldRef, promptValidationList.ValidatorName, startWith, diffFieldName);
            }

            throw ex;
         }
      }

      /// <summary>
      /// Table prompt variant without the rebuild or retry: the client's DataModel is passed as
      /// sent, and the table comes from objectName rather than promptValidationList.TableRef.
      /// </summary>
      [WebMethod]
      public List<Array> GetStoredPromptTabletData(HEAT.Form.FormServiceController.PromptValidationList promptValidationList, string objectName, string displayField, string diffFieldName, List<SearchCondition> searchConditions = null, string startWith = null)
      {
         base.SessionAssert();
         return ValidationListDataController.GetStoredPromptTableData(SessionContext, promptValidationList.DataModel, promptValidationList.ObjectId,
            objectName, displayField, diffFieldName, searchConditions, startWith);
      }

      /// <summary>
      /// Resolves one validation-list row by its record id for a validated field of the master
      /// table.
      /// </summary>
      [WebMethod]
      public object[] GetValidationListRecordById(string validationRecId, string masterObjectId, string masterTableRef,
          string fieldRef, DataModel masterFormValues)
      {
         base.SessionAssert();
         return GetValidationListRecordById(validationRecId, masterObjectId, masterTableRef, fieldRef, masterFormValues, SessionContext);
      }

      /// <summary>
      /// fieldRef must be a key of the table's ValidatedFields, otherwise the indexer throws. The
      /// field's validation metadata is converted to a FieldValidationTable, which the controller
      /// receives along with the master form values.
      /// </summary>
      private static object[] GetValidationListRecordById(string validationRecId, string masterObjectId, string tableRef, string fieldRef,
          DataModel masterFormValues, ISessionContext sessionContext)
      {
         var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
         var vt = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(tableMeta.ValidatedFields[fieldRef], sessionContext);

         return ValidationListDataController.GetValidationListRecordById(validationRecId, masterObjectId, tableMeta, fieldRef, vt, masterFormValues, sessionContext);
      }

      /// <summary>
      /// Layout for editing an object in a modal. The object type must be non-empty, known and
      /// concrete, and must name a ModalForm. Each failure throws its own message, and a missing
      /// modal form raises ModalFormAbsent, a separate exception type, so callers can tell that
      /// case apart. On success the modal form's definition is returned with the object's display
      /// name.
      /// </summary>
      [WebMethod]
      public HEAT.Form.FormServiceController.ObjectLayoutDef GetObjectLayoutDef(string objectType)
      {
         base.SessionAssert();
         if (string.IsNullOrEmpty(objectType))
            throw new Exceptions.UserInterfaceException(S._E("Unable to load layout: undefined object type."));

         var objMeta = Meta.Readonly.Get<ITableMetaData>(objectType, SessionContext);
         if (objMeta == null)
            throw new Exceptions.UserInterfaceException(S._E("Unable to load layout: unknown object type {0}.", new object[] { objectType }));

         if (objMeta.ObjectType == ObjectType.Abstract)
            throw new Exceptions.UserInterfaceException(S._E("Unable to load layout for an abstract type {0}.", new object[] { objectType }));

         if (string.IsNullOrEmpty(objMeta.ModalForm))
            throw new HEAT.Form.FormServiceController.ModalFormAbsent(S._S("Unable to load layout: modal form not found for object type '{0}'.", new object[] { objectType }));

         var formMeta = Meta.Readonly.Get<IFormMetaData>(objMeta.ModalForm, SessionContext);
         return new HEAT.Form.FormServiceController.ObjectLayoutDef
         {
            FormDef = new FormDef(SessionContext, formMeta.Name, formMeta),
            ObjectDisplayName = objMeta.DisplayName
         };
      }

      /// <summary>
      /// Loads a layout by form id rather than by object type. The form must exist. The table
      /// metadata is optional; if it is missing, the raw objectType string is used as display name.
      /// Validation-list metadata is prefetched before FormDef is built, as in
      /// GetFormDefinitionAndData.
      /// </summary>
      [WebMethod(Description = "Return form definition by form id")]
      public HEAT.Form.FormServiceController.ObjectLayoutDef GetObjectLayoutDefById(string formId, string objectType)
      {
         var watch = Central.Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out var logStart);

         base.SessionAssert();

         IFormMetaData formMeta = Meta.Readonly.Get<IFormMetaData>(formId, SessionContext);

         if (formMeta == null)
         {
            throw new Exception(string.Format(S._S("FormService.GetObjectLayoutDef: layout does not contain a form for object type '{0}'"), objectType));
         }

         ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(objectType, SessionContext);

         ValidationListDataController.PreFetchValidationListsMetadata(formMeta, SessionContext);

         var objectLayoutDef = new HEAT.Form.FormServiceController.ObjectLayoutDef
         {
            FormDef = new FormDef(SessionContext, formId, formMeta),
            ObjectDisplayName = tableMetaData != null ? tableMetaData.DisplayName : objectType,
         };
         if (watch)
         {
            string tableRef = string.Format("formId = {0}, objectType = {1}", formId, objectType);
            var session = SaaS.WebUI.Context.ContextConverter.Convert(SessionContext);

            Central.Logger.Instance.LogPerformance(session, HttpContext.Current.Request.UserHostAddress, logStart, "Frmsvc.GetObjectLayoutDefById", "", tableRef);
         }

         return objectLayoutDef;
      }

      /// <summary>
      /// Detects a cycle in a tree whose nodes point to parents by id. From each node it walks
      /// parent links, keeping the current path, and reports a cycle as soon as a parent is already
      /// on the path. A walk ends at a node with an empty parentId or at a parent id missing from
      /// the tree. Example: A.parentId=B and B.parentId=A give path [A], then [A,B] with parent A
      /// on it, so true. A.parentId=B with B.parentId='' stops at B: false.
      /// </summary>
      private bool LinkFieldTreeHasCycles(Dictionary<string, HEAT.Form.FormServiceController.TreeLinkFieldNode> tree)
      {
         List<string> cyclicIds = new List<string>();
         foreach (KeyValuePair<string, HEAT.Form.FormServiceController.TreeLinkFieldNode> node in tree)
         {
            // cyclicIds collects every node visited by earlier walks; a node whose parent was
            // already visited is not walked again.
            if (!cyclicIds.Exists(id => id == node.Value.parentId))
            {
               List<string> path = new List<string> ();
               HEAT.Form.FormServiceController.TreeLinkFieldNode currentNode = node.Value;
               string nodeId = node.Key;

               while (currentNode != null && !string.IsNullOrEmpty(currentNode.parentId))
               {
                  path.Add(nodeId);
                  cyclicIds.Add(nodeId);
                  if (path.Exists(id => id == currentNode.parentId))
                  {
                     return true;
                  }
                  else
                  {
                     nodeId = currentNode.parentId;
                  }
                  if (!tree.TryGetValue(nodeId, out currentNode)) break;
               }
            }
         }

         return false;
      }

      /// <summary>
      /// Search-and-link dialog with a named grid. An empty gridName, or a grid over an abstract
      /// table, falls back to GetLinkFieldSelectData. For catalog objects, the result is flagged
      /// IsGscObject and GscPagingQuery.Connect is started on a new thread with SessionContext as
      /// its argument. The response returns without waiting for that thread.
      /// </summary>
      [WebMethod(Description = "Search-and-link dialog")]
      public LinkFieldSelectData GetLinkFieldSelectDataWithGridName(LinkFieldSelectParams p, string gridName)
      {
         if (string.IsNullOrEmpty(gridName))
            return GetLinkFieldSelectData(p);

         var grid = Meta.Readonly.Get<GridMetaData>(gridName, SessionContext);
         if (Meta.Readonly.Get<TableMetaData>(grid.TableRef, SessionContext).ObjectType == ObjectType.Abstract)
            return GetLinkFieldSelectData(p);

         base.SessionAssert();
         var selectData = new LinkFieldController(SessionContext).GetLinkFieldSelectData(p, gridName);
         if (DataLayer.Catalog.CatalogObject.IsCatalogObject(p.tableRef))
         {
            selectData.IsGscObject = true;
            Thread t = new Thread(GscPagingQuery.Connect);
            t.Start(SessionContext);
         }

         return selectData;
      }

      /// <summary>
      /// Same as the method above but without a grid name; the catalog check and thread start are
      /// identical.
      /// </summary>
      [WebMethod(Description = "Search-and-link dialog")]      
      public LinkFieldSelectData GetLinkFieldSelectData(LinkFieldSelectParams p)
      {
         base.SessionAssert();
         var selectData = new LinkFieldController(SessionContext).GetLinkFieldSelectData(p);

         if (DataLayer.Catalog.CatalogObject.IsCatalogObject(p.tableRef))
         {
            selectData.IsGscObject = true;
            Thread t = new Thread(GscPagingQuery.Connect);
            t.Start(SessionContext);
         }

         return selectData;
      }

      /// <summary>
      /// Passes null and -1 to the four-argument overload, with the session as the last argument.
      /// </summary>
      [WebMethod(Description = "Simplified Search-and-link dialog")]
      public HEAT.Form.FormServiceController.ObjectSelectData GetObjectSelectData(HEAT.Form.FormServiceController.ObjectSelectParams p)
      {
         base.SessionAssert();
         return GetObjectSelectData(p, null, -1, SessionContext);
      }

      /// <summary>
      /// Link-select dialog driven by a validation list. The definition is read on a short-lived
      /// connection that is disposed before the grid query, and an unknown id throws. The list's
      /// store and display field refs, query conditions and table ref drive the grid. The same
      /// field pair is set on the result so the client knows which column is the value and which
      /// the display text.
      /// </summary>
      [WebMethod(Description = "Simplified Search-and-link dialog")]
      public LinkFieldSelectData GetValidationListSelectData(LinkFieldSelectParams p, string validationListId)
      {
         base.SessionAssert();

         SCValidationListDef validationListDef;
         using (IConnection connection = new Connection(SessionContext))
         {
            validationListDef = HEAT.ValidationList.Controllers.SCValidationListController.GetValidationListDefinition(null, validationListId, null, null, connection, SessionContext);
         }
         if (validationListDef == null)
         {
            throw new Exception(S._S("There is no validation list with id {0}", new object[] { validationListId }));
         }

         HEAT.Form.FormServiceController.ValidationDisplayValueFields vlDisplayValueFields = new HEAT.Form.FormServiceController.ValidationDisplayValueFields
         {
            value = validationListDef.StoreValue.FieldRef,
            displayValue = validationListDef.DisplayValue.FieldRef
         };
         List<SearchCondition> condition = validationListDef.Query;
         string linkTableRef = validationListDef.TableRef;

         HEAT.Form.FormServiceController.ValidationListSelectData result = GetValidationListSelectData(
            p, null, -1, linkTableRef, vlDisplayValueFields, SessionContext, condition);
         result.validationDisplayValueFields = vlDisplayValueFields;

         return result;
      }

      /// <summary>
      /// Builds the filter for a modal select grid. The FieldValidationTable uses the other table's
      /// primary key as both store and display field, so the selected value is a record id. The
      /// OnBeforeQuery hook it installs replaces any hook already on gridParams. It resolves
      /// master-side fields from masterObjectValues and masterObjectId, and grid-side fields from
      /// the query's first table. Condition is read from result when the hook runs, not when it is
      /// created.
      /// </summary>
      private static FieldValidationTable InitModalSelectFilter(GridParams gridParams, ITableMetaData otherTableMetadata, ITableMetaData thisTableMetadata, IExpressionMetaData filterExpression, string validatedIdFieldRef, DataModel masterObjectValues, string masterObjectId, ISessionContext context)
      {
         var result = new FieldValidationTable()
         {
            StoreFieldRef = FieldRefOrigin.ToOtherRecord(otherTableMetadata.PrimaryKeyFieldRef),
            DisplayFieldRef = FieldRefOrigin.ToOtherRecord(otherTableMetadata.PrimaryKeyFieldRef),
            SortFieldRef = null,
            Enforced = false,
            SortDirection = OrderByDirection.ASC,
            ValidatedIdFieldRef = validatedIdFieldRef,
            ValidationTableRef = otherTableMetadata.TableRef,
            Condition = filterExpression
         };

         Action<ObjectQuery, ObjectTable> onBeforeQuery = (q, gridTable) =>
         {
            q.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(result.Condition, new ObjectFieldResolver(masterObjectValues, masterObjectId), new QueryFieldResolver(null, q.FirstTable.TableKey), context), false);
         };

         gridParams.OnBeforeQuery = onBeforeQuery;

         return result;
      }

      /// <summary>
      /// Search dialog data for a table, with no extra query hook.
      /// </summary>
      [WebMethod(Description = "Return object definition + data for search")]
      public HEAT.Form.FormServiceController.SearchObjectData GetObjectSearchData(string tableLinkName)
      {
         base.SessionAssert();
         return GetObjectSearchDataImpl(SessionContext, tableLinkName, null);
      }

      /// <summary>
      /// Performance-logged wrapper around GetChildTabLinkSelectDataImpl that lets the client pick
      /// the grid; the next method makes the same call without gridDefName.
      /// </summary>
      [WebMethod]
      public HEAT.Form.FormServiceController.SearchObjectData GetChildTabLinkSelectDataWithGridName(string linkTableRef, string masterObjectId, DataModel masterFormData,
                                    MetaDataDefinition.Revisions.R1.ExpressionMetaData linkFilterExpression, string excludeRelTag, List<string> excludeIds, string gridDefName)
      {
         var watch = Central.Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out var logStart);

         base.SessionAssert();
         HEAT.Form.FormServiceController.SearchObjectData searchObjectData = GetChildTabLinkSelectDataImpl(SessionContext, linkTableRef,
            masterObjectId, masterFormData, linkFilterExpression, excludeRelTag, excludeIds, gridDefName);

         if (watch)
         {
            string tableRef = string.Format("linkTableRef = {0}, masterObjectId = {1}, ...", linkTableRef, masterObjectId);
            var session = SaaS.WebUI.Context.ContextConverter.Convert(SessionContext);

            Central.Logger.Instance.LogPerformance(session, HttpContext.Current.Request.UserHostAddress, logStart, "FrmSvc.GetChildTabLinkSelectDataWithGridName", "", tableRef);
         }

         return searchObjectData;
      }

      [WebMethod]
      public HEAT.Form.FormServiceController.SearchObjectData GetChildTabLinkSelectData(string linkTableRef, string masterObjectId, DataModel masterFormData,
                                    MetaDataDefinition.Revisions.R1.ExpressionMetaData linkFilterExpression, string excludeRelTag, List<string> excludeIds)
      {
         var watch = Central.Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out var logStart);

         base.SessionAssert();
         HEAT.Form.FormServiceController.SearchObjectData searchObjectData = GetChildTabLinkSelectDataImpl(SessionContext, linkTableRef,
            masterObjectId, masterFormData, linkFilterExpression, excludeRelTag, excludeIds);

         if (watch)
         {
            string tableRef = string.Format("linkTableRef = {0}, masterObjectId = {1}, ...", linkTableRef, masterObjectId);
            var session = SaaS.WebUI.Context.ContextConverter.Convert(SessionContext);

            Central.Logger.Instance.LogPerformance(session, HttpContext.Current.Request.UserHostAddress, logStart, "FrmSvc.GetChildTabLinkSelectData", "", tableRef);
         }

         return searchObjectData;
      }

      /// <summary>
      /// Grid for choosing link records of a rel2 relationship. Parent and child tables must both
      /// exist. The rel2 name is normalized through MakeRel2 before indexing parentTable.Rel2. When
      /// the relationship's link table has a constraints table, that table must also exist and
      /// JoinRel2LinkConstraints runs as the grid's OnBeforeQuery; otherwise no hook is set.
      /// </summary>
      [WebMethod]
      public HEAT.Form.FormServiceController.SearchObjectData GetGridDataForSelectLinkData(string linkDataTableRef, string parentTableRef, string childTableRef, string rel2Name)
      {
         base.SessionAssert();
         var parentTable = Meta.Readonly.Get<ITableMetaData>(parentTableRef, SessionContext);
         if(parentTable == null)
            throw new Exception(string.Format(S._S("Buisiness object is not found: {0}"), parentTableRef));
         var childTable = Meta.Readonly.Get<ITableMetaData>(childTableRef, SessionContext);
         if (childTable == null)
            throw new Exception(string.Format(S._S("Buisiness object is not found: {0}"), childTableRef));

         var rel2 = parentTable.Rel2[RelatedTableSpecifier.MakeRel2(parentTable, rel2Name).Rel2Name];
         ITableMetaData constraintTable = null;
         Action<ObjectQuery, ObjectTable> onBeforeQuery = null;

         if (rel2.LinkTable.LinkConstraintsTableRef != null)
         {
            constraintTable = Meta.Readonly.Get<ITableMetaData>(rel2.LinkTable.LinkConstraintsTableRef, SessionContext);
            if(constraintTable == null)
               throw new Exception(string.Format(S._S("Buisiness object is not found: {0}"), rel2.LinkTable.LinkConstraintsTableRef));
            onBeforeQuery = (query, t) => JoinRel2LinkConstraints(query, t, parentTable, rel2, constraintTable);
         }

         return GetObjectSearchDataImpl(SessionContext, linkDataTableRef, onBeforeQuery);
      }

      /// <summary>
      /// Common header for search dialogs: type, display name, group flag, rights, related search
      /// objects and the fields tree. Rights are read with one GetObjectRights call for all four
      /// flags and then tested bit by bit. Example: a result of View|Edit gives View and Edit true,
      /// and Add and Delete false. An unknown table throws.
      /// </summary>
      internal static HEAT.Form.FormServiceController.SearchObjectData InitSearchObjectData(ISessionContext sessionContext, string tableLinkName)
      {
         var objectSelectData = new HEAT.Form.FormServiceController.SearchObjectData();

         ITableMetaData linkDataTableMeta = Meta.Readonly.Get<ITableMetaData>(tableLinkName, sessionContext);
         if (linkDataTableMeta == null)
         {
            throw new Exception(string.Format(S._S("Table '{0}' was not found."), tableLinkName));
         }
         objectSelectData.IsGroupObject = linkDataTableMeta.IsGroupBase();
         objectSelectData.objectType = tableLinkName;
         objectSelectData.objectName = linkDataTableMeta.DisplayName;
         SecurityRight rights = Authorization.GetObjectRights(sessionContext, tableLinkName, SecurityRight.View | SecurityRight.Add | SecurityRight.Edit | SecurityRight.Delete);
         objectSelectData.objectRights = new RightsForLinkTable
         {
            Add = (rights & SecurityRight.Add) != 0,
            Delete = (rights & SecurityRight.Delete) != 0,
            Edit = (rights & SecurityRight.Edit) != 0,
            View = (rights & SecurityRight.View) != 0
         };
         objectSelectData.SearchObjects = HEAT.ObjectMatching.Controllers.SearchController.GetRelatedObjects(tableLinkName, sessionContext);
         objectSelectData.FieldsTreeData = new { data = DesignerController.GetFieldsTreeData(tableLinkName, string.Empty, sessionContext) };

         return objectSelectData;
      }

      /// <summary>
      /// Adds the first page of the table's first grid when useGridData is true. The page size
      /// comes from the grid's DefaultPageSize or, if that is null, the global default, and its
      /// Popup value is used. A table without a grid throws.
      /// </summary>
      public static HEAT.Form.FormServiceController.SearchObjectData GetObjectSearchDataImpl(ISessionContext sessionContext, string tableLinkName, Action<ObjectQuery, ObjectTable> onBeforeGridQuery, bool useGridData = true)
      {
         var objectSelectData = InitSearchObjectData(sessionContext, tableLinkName);

         if (useGridData)
         {
            var grid = MetadataUtils.FindByTableRef<IGridMetaData>(tableLinkName, sessionContext);
            if (grid == null)
               throw new Exception(string.Format(S._S("List is not found for table '{0}'."), tableLinkName));
            var ps = grid.DefaultPageSize ?? MetadataUtils.GetDefaultGridPageSize(sessionContext);
            var gridParams = new GridParams()
            {
               GridDefName = grid.Name,
               StartRow = 0,
               PageSize = ps.Popup,
               OnBeforeQuery = onBeforeGridQuery
            };
            objectSelectData.gridData = GridData2.GetRows(gridParams, sessionContext);
         }

         return objectSelectData;
      }

      /// <summary>
      /// Builds the dialog for linking existing records to a master record from a child tab. It
      /// picks the grid and applies the default saved search. It ORs the master-to-link
      /// relationship condition into the link filter, and excludes records already related through
      /// excludeRelTag plus any ids in excludeIds. One table ref gets extra role filtering when the
      /// master is the current user's table. Order matters: gridParams may be replaced by the
      /// saved-search version, so the filter and exclusions are attached only after that
      /// replacement.
      /// </summary>
      private static HEAT.Form.FormServiceController.SearchObjectData GetChildTabLinkSelectDataImpl(ISessionContext sessionContext, string linkTableRef, string masterObjectId, DataModel masterFormData, IExpressionMetaData linkFilterExpression, string excludeRelTag, IEnumerable<string> excludeIds, string gridDefName = null)
      {
         var objectSelectData = InitSearchObjectData(sessionContext, linkTableRef);

         IGridMetaData grid;

         if (!string.IsNullOrEmpty(gridDefName))
         {
            grid = Meta.Readonly.Get<IGridMetaData>(gridDefName, sessionContext);
         }
         else
         {
            grid = MetadataUtils.FindByTableRef<IGridMetaData>(linkTableRef, sessionContext);
            if (grid == null)
               throw new Exception(string.Format(S._S("List is not found for table '{0}'."), linkTableRef));
         }


         // Same page-size fallback as GetObjectSearchDataImpl: the grid's default, else the global
         // default, using its Popup size.
         var ps = grid.DefaultPageSize ?? MetadataUtils.GetDefaultGridPageSize(sessionContext);
         var gridParams = new GridParams()
         {
            GridDefName = grid.Name,
            StartRow = 0,
            PageSize = ps.Popup
         };

         var linkTable = Meta.Readonly.Get<ITableMetaData>(linkTableRef, sessionContext);
         if (linkTable == null)
            throw new Exception(S._S("Business object definition is not found: {0}", new object[] { linkTableRef }));

         // The master's table ref comes from the posted model. It is null when no model was sent
         // or masterObjectId is not in it, and then no relationship filter or dependent exclusion
         // is applied.
         var masterTableRef = GetTableRefFromModel(masterObjectId, masterFormData);
         var filterExpression = linkFilterExpression;
         ITableMetaData masterFormMeta = null;
         if (masterTableRef != null)
         {
            masterFormMeta = Meta.Readonly.Get<ITableMetaData>(masterTableRef, sessionContext);
         }

         var defaultSearch = HEAT.ObjectMatching.Controllers.SearchController.GetDefaultSearchDefinition(linkTableRef, sessionContext);
         // Only a valid default search is advertised to the client by name and id.
         if (defaultSearch != null && defaultSearch.IsValid)
         {
            objectSelectData.DefaultSearchName = defaultSearch.Name;
            objectSelectData.DefaultSearchId = defaultSearch.Id.ToString();
         }

         var favSearches = HEAT.ObjectMatching.Controllers.SearchController.GetFavoritesList(linkTableRef, sessionContext.LoginID(), sessionContext, defaultSearch);
         objectSelectData.FavoriteSearches = favSearches;
         // Any default search with an id replaces gridParams with one built from that search,
         // keeping the grid name and popup size; this happens even when the search was not valid
         // above. With no default search the null-conditional yields null and the first GridParams
         // is kept.
         if (!string.IsNullOrEmpty(defaultSearch?.Id.ToString()))
         {
            gridParams = new GridParams(defaultSearch?.Id.ToString(), sessionContext, ps.Popup)
            {
               GridDefName = grid.Name,
               StartRow = 0
            };
         }

         if (!string.IsNullOrEmpty(masterTableRef))
         {
            IRelationshipMetaData dependentRelationship = TableExtension.FindRelationship(masterFormMeta, sessionContext, linkTable, excludeRelTag);
            if (dependentRelationship != null)
            {
               // The caller's filter and the relationship condition are combined with OR. Example:
               // filter F and relationship condition R give F OR R; with no caller filter, R is
               // used alone.
               filterExpression = filterExpression == null ? dependentRelationship.Condition : global::DataLayer.Expressions.ExpressionUtils.Combine(filterExpression, dependentRelationship.Condition, MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Or);
            }
         }

         if (filterExpression != null)
         {
            // Attached to the final gridParams instance, after any saved-search replacement, so
            // the hook is not lost.
            objectSelectData.linkFilterCondition = InitModalSelectFilter(gridParams, linkTable, masterFormMeta, filterExpression, null, masterFormData, masterObjectId, sessionContext);
         }

         var gridData = new GridData2(gridParams, sessionContext);

         // Role picker case: when the master record belongs to the current user's table, rows are
         // limited to roles the session may grant, minus the role ids cached under the
         // application's '_Hiderole_' key. If no roles remain, an empty paging response is
         // returned immediately, skipping the exclusions and catalog handling below.
         if (linkTableRef == "Bradalin_def_role#")
         {
            bool condition = false;
            if (masterTableRef != null)
            {
               condition = masterTableRef == new IdentityStore(sessionContext).CurrentUserTableRef;
            }

            if (condition)
            {
               string[] hiddenRolesListLinked = new string[0];
               string cKey = new HeatCacheKey(HeatCacheItemType.RSMInfo, sessionContext.ApplicationID().ToString(), "_Hiderole_").ToString();
               if (HeatCacheController.Cache.Contains(cKey))
                  HeatCacheController.Cache.TryGetValue<string[]>(cKey, out hiddenRolesListLinked);

               var roles = Authorization.GetGrantAllowRoles(sessionContext);
               if (hiddenRolesListLinked.Length > 0)
                  roles = roles.Where(r => !hiddenRolesListLinked.Contains(r)).ToArray();

               if (roles.Length > 0)
               {
                  gridData.OnQueryCreated += new GridData2.QueryCreatedHandler(q =>
                  {
                     // Added through OnQueryCreated, so the IN filter on RoleID goes onto the
                     // query GridData2 creates.
                     q.AddWhere(r => SQLFunctions.In(r.of[q.FirstTable, "RoleID"], roles));
                  });
               }
               else
               {
                  objectSelectData.gridData = gridData.GetEmptyPagingQueryResponse();
                  return objectSelectData;
               }
            }
         }
         // The exclusions below are set on the same gridParams instance given to GridData2, before
         // GetRows runs.
         if (!string.IsNullOrEmpty(masterTableRef))
         {
            gridParams.ExcludeDependentObjects = new DependentInfo
            {
               MasterObjectId = masterObjectId,
               MasterObjectTableRef = masterTableRef,
               RelationshipTag = excludeRelTag
            };
         }

         if (excludeIds != null && excludeIds.Count() > 0)
         {
            gridParams.ExcludeObjectIds = excludeIds.ToList();
         }

         objectSelectData.gridData = gridData.GetRows();
         if (DataLayer.Catalog.CatalogObject.IsCatalogObject(linkTableRef))
         {
            objectSelectData.IsGscObject = true;
            Thread t = new Thread(GscPagingQuery.Connect);
            t.Start(sessionContext);
         }
         return objectSelectData;
      }

      /// <summary>
      /// Looks up the table ref of one record in a posted model; returns null when the model is
      /// null or lacks the id.
      /// </summary>
      private static string GetTableRefFromModel(string recId, DataModel dataModel)
      {
         if (dataModel != null)
         {
            DataObject obj;
            if (dataModel.Objects.TryGetValue(recId, out obj))
               return obj.TableRef;
         }
         return null;
      }

      /// <summary>
      /// Grid search for a validated field. sFieldValidationTable is JSON in one of two shapes:
      /// with a 'ValidatorRef' key it is read as ValidatedFieldMetaData and converted, otherwise it
      /// is read directly as a FieldValidationTable. A non-empty searchValue becomes one search
      /// condition on the display field with operator '-&gt;'. A validation table without a grid
      /// throws.
      /// </summary>
      [WebMethod]
      public HEAT.Form.FormServiceController.ValidationGridResultData GetValidationGridSearchData(string targetField, string sFieldValidationTable, string searchValue, DataModel masterFormValues, string masterObjectId)
      {
         base.SessionAssert();

         FieldValidationTable fieldValidationTable;
         if (((Dictionary<string, object>)JsonReadWrite.JsonObject.JsonToDictionary(sFieldValidationTable)).ContainsKey("ValidatorRef"))
         {
            ValidatedFieldMetaData vfield = JsonReadWrite.JsonObject.JsonToObject<ValidatedFieldMetaData>(sFieldValidationTable);
            fieldValidationTable = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(vfield, SessionContext);
         }
         else
         {
            fieldValidationTable = JsonReadWrite.JsonObject.JsonToObject<FieldValidationTable>(sFieldValidationTable);
         }

         var validationTableRef = fieldValidationTable.ValidationTableRef;

         var ruleMeta = Meta.Readonly.Get<IRuleMetaData>(validationTableRef, SessionContext).FilterDisabled(SessionContext);
         var gridMeta = MetadataUtils.FindByTableRef<IGridMetaData>(validationTableRef, SessionContext);
         if (gridMeta == null)
            throw new Exception(string.Format(S._S("List is not found for table '{0}'."), fieldValidationTable.ValidationTableRef));

         List<string> addFields = null;
         // AutoFill is keyed by target field. Each rule's expression contributes the other-record
         // field refs it reads, so those columns come back with each row. Example: rules filling
         // Phone and Email from the chosen record add both source fields.
         if (ruleMeta.AutoFill.TryGetValue(targetField, out IReadOnlyDictionary<string, IAutoFillRule> autofills))
            addFields = autofills.SelectMany(ap => FieldRefOrigin.InOtherRecord(ap.Value.AutoFillExpression)).ToList();

         GridSearchInfo searchInfo = null;
         if (!string.IsNullOrEmpty(searchValue))
            searchInfo = new GridSearchInfo
            {
               ObjectName = fieldValidationTable.ValidationTableRef,
               Query = new List<SearchCondition>()
               {
                  new SearchCondition
                  {
                     FieldName = FieldRefOrigin.ToThisRecord(fieldValidationTable.DisplayFieldRef),
                     FieldValue = searchValue,
                     Condition = "->"
                  }
               }
            };

         var ps = gridMeta.DefaultPageSize;
         if (ps == null)
            ps = MetadataUtils.GetDefaultGridPageSize(SessionContext);
         var gridParams = new GridParams()
         {
            GridDefName = gridMeta.Name,
            SearchInfo = searchInfo,
            AddFields = addFields,
            StartRow = 0,
            PageSize = ps.Popup
         };
         // Query hook: always adds the display and store fields, applies the validation condition
         // against the master values, and sorts ascending by the store field when the client chose
         // no sort field.
         gridParams.OnBeforeQuery = (q, gridTable) =>
         {
            q.AddField(null, fieldValidationTable.DisplayFieldRef, q.FirstTable.TableKey);
            var storeField = q.AddField(null, fieldValidationTable.StoreFieldRef, q.FirstTable.TableKey);
            if (fieldValidationTable.Condition != null)
            {
               // For non-default language packs, condition fields of the current object that have
               // both a pure and a display value get the pure value copied into Values before SQL
               // is built. This writes into the posted masterFormValues, and masterObjectId must
               // be a key of its Objects.
               if (!SessionContext.IsDefaultLanguagePack() && masterFormValues.Objects != null)
               {
                  //workaround for checking password fields in master form values, BR 270417
                  var currentObj = masterFormValues.Objects[masterObjectId];
                  foreach (var field in fieldValidationTable.Condition.FieldRefs)
                  {
                     if (!FieldRefOrigin.IsOtherObjectField(field) && currentObj.PureValues.ContainsKey(field) && currentObj.Values.ContainsKey(field))
                        currentObj.Values[field] = currentObj.PureValues[field];
                  }
               }
               q.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(fieldValidationTable.Condition,
                                                    new ObjectFieldResolver(masterFormValues, masterObjectId), new QueryFieldResolver(null, q.FirstTable.TableKey), SessionContext), false);
            }
            if (string.IsNullOrEmpty(gridParams.SortField))
               q.AddOrderBy(r => r.of[storeField], OrderByDirection.ASC, true);
         };

         var result = new HEAT.Form.FormServiceController.ValidationGridResultData();
         result.gridData = GridData2.GetRows(gridParams, SessionContext);
         result.fieldValidationTable = fieldValidationTable;
         return result;
      }




      [WebMethod(Description = "")]
      public List<object> getChildObjectViewerContent(String ChildRef, String ParentId)
      {
         base.SessionAssert();

         var materializedArrayOfResults = new List<object>();

         return materializedArrayOfResults;
      }

      /// <summary>
      /// Translates a relationship designer name into its key for parentTableRef. A null or empty
      /// relationName is returned as given, while an unknown name throws a UserInterfaceException
      /// naming both.
      /// </summary>
      [WebMethod(Description = "")]
      public String FindRelationshipByDesignerName(String parentTableRef, String relationName)
      {
         if (!string.IsNullOrEmpty(relationName))
         {
            if (TableExtension.FindRelationshipByDesignerName(SessionContext, parentTableRef, relationName, out _, out var relationshipKey))
            {
               return relationshipKey;
            }
            throw new Exceptions.UserInterfaceException(S._E("There is no relationship '{0}' in object '{1}'.", new object[] { relationName, parentTableRef }));
         }
         else
         {
            return relationName;
         }
      }

      /// <summary>
      /// Two overloads share one implementation. The second is published under the message name
      /// GetTablesContentFilteredBySavedSearch because ASMX needs distinct message names for
      /// overloaded web methods. This one passes null saved searches.
      /// </summary>
      [WebMethod(Description = "")]
      public List<Dictionary<string, object>> GetTablesContent(string parentTableRef, string parentRecId, Dictionary<string, List<string>> tablesWithFields, string relationTag, Dictionary<string, Dictionary<string, int>> fieldsLengthRestrictions, Dictionary<string, List<string>> relationShips)
      {
         return GetTablesContentFilteredBySavedSearch(parentTableRef, parentRecId, tablesWithFields, relationTag, fieldsLengthRestrictions, relationShips, null);
      }

      [WebMethod(Description = "", MessageName = "GetTablesContentFilteredBySavedSearch")]
      public List<Dictionary<string, object>> GetTablesContent(string parentTableRef, string parentRecId, Dictionary<string, List<string>> tablesWithFields, string relationTag, Dictionary<string, Dictionary<string, int>> fieldsLengthRestrictions, Dictionary<string, List<string>> relationShips, Dictionary<string, string> SavedSearches)
      {
         return GetTablesContentFilteredBySavedSearch(parentTableRef, parentRecId, tablesWithFields, relationTag, fieldsLengthRestrictions, relationShips, SavedSearches);
      }

      /// <summary>
      /// Matches a '&lt;' with no closing '&gt;' up to the end of the string, which is a cut-off
      /// tag. Example: 'Hello &lt;b&gt;x&lt;/b&gt; &lt;spa' becomes 'Hello &lt;b&gt;x&lt;/b&gt; '.
      /// Complete tags are left alone.
      /// </summary>
      public static Regex InvalidTagRegex = new Regex(@"<[^>]*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

      /// <summary>
      /// Flattens one record into a dictionary. It holds the listed table fields (null as empty
      /// string), expression fields with a trailing cut-off tag removed, and one entry per
      /// relationship table with that table's primary key value. Union removes only identical
      /// pairs, so a key appearing in two sources with different values makes the final
      /// ToDictionary throw.
      /// </summary>
      private static Dictionary<string, object> ProcessQueryRecord(KeyValuePair<string, List<string>> tempTable, IEnumerable<ExpressionField> expresionFields, IEnumerable<KeyValuePair<string, ObjectTable>> relationshipsTables, Record r)
      {

         return tempTable.Value.ToDictionary(fieldName => fieldName, fieldName => GetObjectRecordValue(r, tempTable.Key, fieldName))
            .Union(expresionFields.ToDictionary(expressionField => expressionField.FieldName, expressionField => FixInvalidHtml(r.of[expressionField].GetValue())))
            .Union(ProcessRelationShipTables(relationshipsTables, r)).ToDictionary(k => k.Key, v => v.Value);
      }

      /// <summary>
      /// Same as the overload above, with the table key and field list passed separately.
      /// </summary>
      private static Dictionary<string, object> ProcessQueryRecord(string tableKey, List<string> values, IEnumerable<ExpressionField> expresionFields, IEnumerable<KeyValuePair<string, ObjectTable>> relationshipsTables, Record r)
      {

         return values.ToDictionary(fieldName => fieldName, fieldName => GetObjectRecordValue(r, tableKey, fieldName))
            .Union(expresionFields.ToDictionary(expressionField => expressionField.FieldName, expressionField => FixInvalidHtml(r.of[expressionField].GetValue())))
            .Union(ProcessRelationShipTables(relationshipsTables, r)).ToDictionary(k => k.Key, v => v.Value);
      }

      /// <summary>
      /// Only strings are changed; other values, including null, are returned as they are.
      /// </summary>
      private static object FixInvalidHtml(object value)
      {
         if (value is string)
         {
            return InvalidTagRegex.Replace(value.ToString(), string.Empty);
         }
         return value;
      }

      private static Dictionary<string, object> ProcessRelationShipTables(IEnumerable<KeyValuePair<string, ObjectTable>> relationshipsTables, Record r)
      {
         // Relationship keys lose their dots, for example 'a.b' becomes 'ab'; the value is the
         // related table's primary key read from the record.
         return relationshipsTables.ToDictionary(relationshipsTable => relationshipsTable.Key.Replace(".", string.Empty), relationshipsTable => GetObjectRecordValue(r, relationshipsTable.Value.Table.TableRef, relationshipsTable.Value.Table.PrimaryKeyFieldRef));
      }

      private static object GetObjectRecordValue(Record record, string key, string fieldName)
      {
         // Null database values become empty strings, so the client does not receive nulls for
         // these fields.
         return record.of[key, fieldName].IsNull() ? string.Empty : record.of[key, fieldName].GetValue();
      }

      /// <summary>
      /// Returns related child records as field dictionaries. RecId is appended to the caller's
      /// fieldNames list when missing, so the list is changed in place. The query from
      /// getChildObjectQuery runs on a connection that is disposed when iteration ends. Null values
      /// become empty strings, and repeating a field name makes Dictionary.Add throw.
      /// </summary>
      [WebMethod(Description = "")]
      public List<Dictionary<string, object>> getRelatedContent(string tableRef, string recId, string childTableRef, List<string> fieldNames, string relationTag)
      {
         base.SessionAssert();

         if (!fieldNames.Contains("RecId"))
            fieldNames.Add("RecId");

         ObjectQuery query = getChildObjectQuery(tableRef, recId, relationTag, childTableRef, fieldNames);

         List<Dictionary<string, object>> materializedArrayOfResults = new List<Dictionary<string, object>>();

         using (query.Connection = new Connection(SessionContext))
            foreach (Record record in query)
            {
               Dictionary<string, object> recordResult = new Dictionary<string, object>();
               foreach (string fieldName in fieldNames)
                  if (record.of[childTableRef, fieldName].IsNull())
                     recordResult.Add(fieldName, "");
                  else
                     recordResult.Add(fieldName, record.of[childTableRef, fieldName].GetValue());
               materializedArrayOfResults.Add(recordResult);
            }

         return materializedArrayOfResults;
      }

      /// <summary>
      /// Attachment rows for a viewer. Any RecId entry is removed case-insensitively and the
      /// Attachment table's primary key is appended once in its place; URL and ATTACHNAME are added
      /// when missing. 'Uploaded' is always queried as an extra field, with null read as false.
      /// </summary>
      [WebMethod(Description = "")]
      public List<Dictionary<string, object>> getAttachmentViewerContent(String name, String id, List<String> fieldNames, String relationTag)
      {
         base.SessionAssert();

         fieldNames.RemoveAll(f => string.Equals("RecId", f, StringComparison.OrdinalIgnoreCase));
         String tableRef = "Attachment#";
         string primaryKey = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext).PrimaryKeyFieldRef;
         fieldNames.Add(primaryKey);
         if (!fieldNames.Contains("URL"))
            fieldNames.Add("URL");
         if (!fieldNames.Contains("ATTACHNAME"))
            fieldNames.Add("ATTACHNAME");
         var desabledFieldName = "Uploaded";
         ObjectQuery query = getChildObjectQuery(name, id, relationTag, tableRef, fieldNames);
         query.AddField(tableRef, desabledFieldName, null);
         List<Dictionary<string, object>> materializedArrayOfResults = new List<Dictionary<string, object>>();
         using (query.Connection = new Connection(SessionContext))
            foreach (Record record in query)
            {
               Dictionary<string, object> recordResult = new Dictionary<string, object>();
               foreach (string fieldName in fieldNames)
                  if (record.of[tableRef, fieldName].IsNull())
                     recordResult.Add(fieldName, "");
                  else
                     recordResult.Add(fieldName, record.of[tableRef, fieldName].GetValue());
               // avoid field duplication, because RECID would appear at the get value. however, when using recid of childtable as last element, 
               // it creates a conflict with the last element of list  in javacript function that processes the data, making the whole system to crash.
               var enabled = record.of[tableRef, desabledFieldName].FetchBool() ?? false;
               // Uploaded keeps a bool when the client requested it as a field; otherwise it is
               // added as the lowercase string 'true' or 'false'.
               if (recordResult.ContainsKey(desabledFieldName))
                  recordResult[desabledFieldName] = enabled;
               else
                  recordResult.Add(desabledFieldName, enabled.ToString().ToLower());
               materializedArrayOfResults.Add(recordResult);
            }
         return materializedArrayOfResults;
      }

      /// <summary>
      /// Links two records only when a relationship exists between the two object types and they
      /// are not already linked; otherwise nothing happens. Errors collected during Execute are
      /// checked after Commit and surfaced as an ApplicationException carrying their message text.
      /// </summary>
      [WebMethod(Description = "Link objects")]
      public void LinkObjects(string objectType, string matchedObjectType, string objectRecId, string matchedRecId)
      {
         base.SessionAssert();
         if (HEAT.ObjectMatching.Controllers.ObjectMatchingController.HasRelationship(objectType, matchedObjectType, SessionContext) &&
             !ObjectTransaction.IsLinked(objectType, matchedObjectType, objectRecId, matchedRecId, "", SessionContext))
         {
            using (ObjectTransaction trans = new ObjectTransaction(SessionContext))
            {
               trans.AddLink(false, objectType, objectRecId, matchedObjectType, matchedRecId, string.Empty);

               SaveResponseErrors errors = new SaveResponseErrors();
               trans.Execute(errors, new global::DataLayer.ExecuteAction(), new SaveAndActionResponse());
               trans.Commit();

               if (errors.HasErrors())
                  throw new ApplicationException(errors.GetMessageText());
            }
         }
      }

      /// <summary>
      /// Follows the same steps as LinkObjects: relationship and already-linked checks, one AddLink
      /// in a transaction, Execute, Commit, then error reporting.
      /// </summary>
      [WebMethod(Description = "Link objects and executes quick actiuon")]
      public void LinkObjectsAndExecuteAtion(string objectType, string matchedObjectType, string objectRecId, string matchedRecId)
      {
         base.SessionAssert();

         if (HEAT.ObjectMatching.Controllers.ObjectMatchingController.HasRelationship(objectType, matchedObjectType, SessionContext) &&
             !ObjectTransaction.IsLinked(objectType, matchedObjectType, objectRecId, matchedRecId, "", SessionContext))
         {
            using (ObjectTransaction trans = new ObjectTransaction(SessionContext))
            {
               trans.AddLink(false, objectType, objectRecId, matchedObjectType, matchedRecId, string.Empty);

               SaveResponseErrors errors = new SaveResponseErrors();
               trans.Execute(errors, new global::DataLayer.ExecuteAction(), new SaveAndActionResponse());
               trans.Commit();

               if (errors.HasErrors())
                  throw new ApplicationException(errors.GetMessageText());
            }
         }
      }

      /// <summary>
      /// A null MRU list is passed on as a null array.
      /// </summary>
      [WebMethod]
      public ObjectToolbarDef LoadDetailTabToolbar(string layoutName, string viewName, int tabIndex, List<string> mruTemplatesList)
      {
         base.SessionAssert();
         var mruTmplts = (mruTemplatesList != null) ? mruTemplatesList.ToArray() : null;
         return ObjectToolbarDef.GetDetailTabToolbar(layoutName, viewName, tabIndex, mruTmplts, SessionContext);
      }

      /// <summary>
      /// Without an encryption rule the input is returned unchanged; with one, the symmetric key
      /// selected by the rule decrypts the value.
      /// </summary>
      [WebMethod(Description = "Return single decrypted string ")]
      public string GetDecryptedString(string EncryptedValue, FieldEncryptionMetaData encryptionRule)
      {
         base.SessionAssert();
         if (encryptionRule == null)
         {
            return EncryptedValue;
         }
         var key = SymmetricKey.GetByEncryptionKeyFieldEncryptionRule(encryptionRule, SessionContext);
         return SecuredField.DecryptString(EncryptedValue, key);
      }

      /// <summary>
      /// Paged template list for the org unit; limit and start are passed straight to the
      /// controller.
      /// </summary>
      [WebMethod]
      public HEAT.ServiceCatalog.Models.TemplatesPagingObject GetTemplates(string query, string orgUnitRecId, int limit, int start)
      {
         base.SessionAssert();
         return SDAServiceRequestController.GetTemplates(query, orgUnitRecId, limit, start, SessionContext);
      }

      /// <summary>
      /// Looks up the org unit of the user whose 'RecId' equals strUserId. It runs without ASP.NET
      /// session state (EnableSession = false).
      /// </summary>
      [WebMethod(Description = "Return org unit id for given user", EnableSession = false)]
      public string GetOrgUnit(string strUserId)
      {
         base.SessionAssert();
         return HEAT.SelfService.Controllers.OrganizationalUnitController.GetOrgUnitIdUserBelongsTo("RecId", strUserId, SessionContext);
      }

      [WebMethod(Description = "Return org unit id for given user", EnableSession = false)]
      public List<SurveyResult> GetSurveyResults(string objectRef, string objectRecId)
      {
         base.SessionAssert();
         return SurveyController.GetSurveyResults(objectRef, objectRecId, SessionContext);
      }

      /// <summary>
      /// Returns the RecId and parent table ref from the first row of the parent-link query.
      /// Returning inside the loop still disposes the connection through using. No row raises
      /// 'Parent object not found'.
      /// </summary>
      [WebMethod]
      public object GetObjectParentLinkInfo(string objectId, string objectType)
      {
         ObjectField colRecId, parentTableRef;
         var query = CreateGetObjectParentLinkInfoQuery(objectId, objectType, out colRecId, out parentTableRef);
         using (query.Connection = new Connection(SessionContext))
            foreach (Record record in query)
            {
               return new
               {
                  RecId = record.of[colRecId].GetString(),
                  ParentTableRef = record.of[parentTableRef].GetString()
               };
            }

         throw new Exceptions.UserInterfaceException(S._E("Parent object not found"));
      }

      /// <summary>
      /// Issues an encrypted upload ticket. The handler URL is normalized first: the exact
      /// self-service path maps to its relative form, and every other value, including null, maps
      /// to the default handler, so caller text never reaches the ticket. The plaintext is
      /// 'sid|url|time', built from the session cookie value and the current UTC time in round-trip
      /// ('o') format, and encrypted with an AES symmetric key. Without a sid cookie the result is
      /// null.
      /// </summary>
      [WebMethod(Description = "Get ticket (AC cookie) for file uploading", EnableSession = false)]
      public string GetUploadTicket(string uploadHandlerUrl)
      {
         switch (uploadHandlerUrl)
         {
            case "./SelfService/handlers/UploadAttachmentHandler.ashx":
               uploadHandlerUrl = "SelfService/handlers/UploadAttachmentHandler.ashx";
               break;
            default:
               uploadHandlerUrl = "handlers/UploadAttachmentHandler.ashx";
               break;
         }
         base.SessionAssert();
         HttpCookie sidCook = SecurityHelper.GetSidCookie(ContextConverter.Convert(HttpContext.Current));
         string ticket = null;
         if (sidCook != null)
         {
            var key = new SymmetricKey("<upload-ticket-key>", "<upload-ticket-iv>", SymmetricKeyType.Aes);
            string content = "{0}|{1}|{2}";
            ticket = SecuredField.EncryptString(string.Format(content, sidCook.Value, uploadHandlerUrl, DateTime.Now.ToUniversalTime().ToString("o")), key);
         }
         return ticket;
      }

      [WebMethod(Description = "Gets data required for PivotGrid")]
      public List<List<string[]>> GetGridDbPartData(List<Dictionary<string, string>> configs, List<MetaDataDefinition.Revisions.R1.SearchCondition> conditions)
      {
         base.SessionAssert();
         return PivotGridController.GetGridDbPartData(configs, conditions, SessionContext);
      }

      [WebMethod(Description = "")]
      public System.Collections.Generic.List<Dictionary<string, string>> GetTreeGridFieldData(string objectRef, string objectId, MetaDataDefinition.Revisions.R1.TreeGridConfig config)
      {
         base.SessionAssert();
         return TreeGridFieldController.GetTreeGridFieldData(objectRef, objectId, config, SessionContext);
      }

      [WebMethod(Description = "")]
      public BradalinDefDSMSoftwareAndParameters GetDsmSoftwareAndParameters(String softwareObjectId)
      {
         base.SessionAssert();
         return BradalinDsmSoftwareProfile.getDsmSoftwareAndParameters(softwareObjectId, SessionContext);
      }

      /// <summary>
      /// Records the id for the current session in a shared static map keyed by session id. The
      /// lock serializes writers that use the same lock object, and a later call overwrites the
      /// earlier id.
      /// </summary>
      [WebMethod(Description = "")]
      public void setOnChangeonChangeDSMDataId(String id)
      {
         base.SessionAssert();
         lock (BradalinDefDSMSoftware.onChangeLock)
         {
            BradalinDefDSMSoftware.onChangeDSMDataId[SessionContext.SessionId()] = id; 
         }
      }

      [WebMethod(Description = "")]
      public List<BradalinDefDSMSoftwareAndParameters> GetAllDsmSoftwareAndParametersFromProfile(String profileObjectId)
      {
         base.SessionAssert();

         return BradalinDsmSoftwareProfile.getAllDsmSoftwareAndParametersFromProfile(profileObjectId, SessionContext);
      }

      [WebMethod(Description = "")]
      public Dictionary<string, string> GetDefaultValues(String objectRef)
      {
         base.SessionAssert();

         return PendingChangesController.getDefaultValues(objectRef, SessionContext);
      }

      [WebMethod(Description = "Autocomplete control")]
      public AutocompleteResultData GetLinkFieldPrompts(string ownerTableRef, string linkObjectRef, string searchText, int maxResult, bool useLikeSearch, string linkSearchField, bool doNotSort, string linkIdField, MetaDataDefinition.Revisions.R1.ExpressionMetaData condition, string masterObjectId, DataModel masterObjectValues)
      {
         base.SessionAssert();
         return new LinkFieldController(SessionContext).GetLinkFieldPrompts(ownerTableRef, linkObjectRef, searchText, maxResult, useLikeSearch, linkSearchField, doNotSort, linkIdField, condition: condition, masterObjectId: masterObjectId, masterObjectValues: masterObjectValues);
      }

      /// <summary>
      /// Type-ahead search on one table. A fixed count of 51 is passed to GetTypeAheadPreviewData,
      /// and sorting is requested unless doNotSort is true. totalRows is the number of records
      /// returned, not of all matches. When the preview is null, the client gets an empty record
      /// list, null metadata and zero rows. An unknown objectRef throws.
      /// </summary>
      [WebMethod(Description = "Autocomplete control")]
      public AutocompleteResultData GetTypeAheadResultData(string objectRef, string searchText, bool partialWordSearch, bool useLikeSearch, string likeSearchField, bool doNotSort, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData condition)
      {
         base.SessionAssert();

         ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(objectRef, SessionContext);
         if (tableMeta == null)
            throw new Exception(string.Format(S._S("Object definition not found: '{0}'"), objectRef));

         PreviewData previewData = GetTypeAheadPreviewData(tableMeta, likeSearchField, searchText, partialWordSearch, 51, useLikeSearch, !doNotSort, condition);
         var data = new AutocompleteResultData
         {
            searchText = searchText,
            keyRef = tableMeta.PrimaryKeyFieldRef,
            data = previewData != null ? previewData.Records : new List<Dictionary<string, object>>(),
            metaData = previewData != null ? previewData.Fields : null,
            totalRows = previewData != null ? previewData.Records.Count : 0
         };
         return data;
      }

      /// <summary>
      /// With a non-default language pack, the table field's display name is preferred; otherwise
      /// the display field's own name is used. Either falls back to the raw FieldRef when the name
      /// is null.
      /// </summary>
      private string GetTypeAheadDisplayName(IDisplayField displayField, ITableMetaData tableMeta)
      {
         IFieldMetaData fMeta;
         if (!SessionContext.IsDefaultLanguagePack() && tableMeta.Fields.TryGetValue(displayField.FieldRef, out fMeta))
            return fMeta.DisplayName ?? displayField.FieldRef;
         else
            return displayField.DisplayName ?? displayField.FieldRef;
      }

      /// <summary>
      /// Validation-list values without a condition. A non-empty query becomes a prefix pattern,
      /// 'ab' becoming 'ab%'; an empty query stays empty, while null is not equal to string.Empty
      /// and yields '%'. Rows are grouped by column 2, and each group yields the first row's column
      /// 1 as value and column 3 as text, so rows sharing column 2 collapse into one entry.
      /// </summary>
      [WebMethod]
      public object GetValidationListDataWithoutCondition(string tableRef, string fieldRef, string query)
      {
         base.SessionAssert();

         ValidationListClientDataContainer result = ValidationListDataController.GetValidationListDataWithoutCondition(tableRef, fieldRef, query != string.Empty ? $"{query}%" : string.Empty, string.Empty, SessionContext);
         return new 
         { 
            data = (from data in (List<object[]>)result.Data
                  group data by data[2]
                  into list
                  select new
                  {
                     value = list.First()[1],
                     text = list.First()[3]
                  }),
            more = result.More
         };
      }

      /// <summary>
      /// Besides a valid session, this overload requires admin rights before updating the list
      /// value.
      /// </summary>
      [WebMethod]
      public void UpdateValidationListValue(string validatorRefId, string recId, List<AdminAPI.UpdateLocalizedField> values)
      {
         base.SessionAssert();
         base.AdminRightsAssert();

         AdminAPI.UpdateValidationListValue(validatorRefId, recId, values, SessionContext);
      }

      [WebMethod]
      public object GetValidationRecLocalizedValues(string tableRef, string validatedFieldRef, string objectId)
      {
         base.SessionAssert();
         return GetValidationRecLocalizedValues(tableRef, validatedFieldRef, objectId, SessionContext);
      }

      /// <summary>
      /// Published as UpdateValidationListValueWithTable; it applies the localized values to the
      /// record identified by objectId in TableRef.
      /// </summary>
      [WebMethod(MessageName = "UpdateValidationListValueWithTable")]
      public void UpdateValidationListValue(string TableRef, string validatorRefId, string fieldValue, List<AdminAPI.UpdateLocalizedField> values, string objectId)
      {
         base.SessionAssert();
         var t = Meta.Readonly.Get<ITableMetaData>(TableRef, SessionContext);
         AdminAPI.UpdateValidationListValueWithTable(t, objectId, values, SessionContext);
      }

      /// <summary>
      /// Saves translations for a validation-list record and logs the change. When change logging
      /// applies, the old XML is read before the update. LastModDateTime is set to the current UTC
      /// time, and the transaction is executed and committed. Only on success are the new XML read,
      /// the change log written and the localized values applied. Those values are written after
      /// the commit, outside the transaction.
      /// </summary>
      [WebMethod]
      public void UpdateTranslations(string TableRef, string validatorRefId, string fieldValue, List<AdminAPI.UpdateLocalizedField> values, string objectId)
      {
         base.SessionAssert();

         var errors = new SaveResponseErrors();
         var executeAction = new ExecuteAction();
         using (var trans = new ObjectTransaction(SessionContext))
         {
            var dataAccess = new DataAccess();
            ChangeLogState changeLogState = ChangeLogHelper.IsChangeLogRequired(SessionContext, "update", objectId, TableRef, false);
            if (changeLogState.ToLog)
            {
               changeLogState.OldXml = dataAccess.Get(trans.GetConnection(), changeLogState.Bo, changeLogState.ObjectId);
            }

            // LastModDateTime will not be changed by AdminAPI.UpdateValidation below, so we manually updat the field here 
            // to make sure the Validation List rec is logged as updated in ObjectChangeLog
            trans.AddUpdate(TableRef, objectId, new Dictionary<string, object>{ {"LastModDateTime", DateTime.UtcNow} }, errors);

            ObjectSave.ExecuteAndCommit(trans, errors, executeAction);
            if (!errors.HasErrors())
            {
               if (changeLogState.ToLog)
               {
                  changeLogState.NewXml = dataAccess.Get(trans.GetConnection(), changeLogState.Bo, changeLogState.ObjectId);
               }
               ChangeLogger.LogChangeLog(SessionContext, trans.GetConnection(), new ChangeLogState[] { changeLogState });
               AdminAPI.UpdateValidationListValueWithTable(Meta.Readonly.Get<ITableMetaData>(TableRef, SessionContext), objectId, values, SessionContext);
            }
         }
      }

      /// <summary>
      /// Builds the advanced search setup for a link field. For an abstract link type with a known
      /// owner and link field, the owner-to-link relationship must exist. If exactly one composite
      /// type survives the View-right filter, the search switches to that composite view table.
      /// Initial fields follow the user's saved preference order, keeping only existing searchable
      /// fields; available fields are the remaining searchable fields. ObjectId keeps the requested
      /// linkObjectRef even after switching.
      /// </summary>
      [WebMethod(Description = "Returns configuration for advanced link field search")]
      public HEAT.Form.FormServiceController.AdvancedLinkSearchConfiguration GetAdvancedLinkSearchConfiguration(string ownerTableRef, string linkObjectRef, string linkFieldName)
      {
         Microsoft.AspNetCore.Http.HttpContext context = ContextConverter.Convert(HttpContext.Current);

         ITableMetaData linkTableMeta = Meta.Readonly.Get<ITableMetaData>(linkObjectRef, SessionContext);
         ITableMetaData ownerTableMeta = null;
         IFieldMetaData linkField = null;

         if (!string.IsNullOrEmpty(ownerTableRef))
         {
            ownerTableMeta = Meta.Readonly.Get<ITableMetaData>(ownerTableRef, SessionContext);
         }

         if (!string.IsNullOrEmpty(linkFieldName))
         {
            linkField = GetLinkFieldMeta(linkFieldName, ownerTableMeta);
         }

         if (ownerTableMeta != null && linkTableMeta.ObjectType == ObjectType.Abstract && linkField != null)
         {
            IRelationshipMetaData relMeta = TableExtension.FindRelationship(ownerTableMeta, SessionContext, linkTableMeta);
            if (relMeta == null)
            {
               throw new Exceptions.UserInterfaceException(S._E("Relationship to {0}. was not found in {1}.", new object[] { linkObjectRef, ownerTableMeta.TableRef }));
            }

            List<string> compositeTypes = global::DataLayer.Extensions.RelationshipExtension.GetCompositeTypes(relMeta, linkTableMeta.TableRef, SessionContext).Where(t => Authorization.HasObjectRight(SessionContext, linkTableMeta, SecurityRight.View)).ToList();
            if (compositeTypes.Count == 1)
            {
               linkTableMeta = linkTableMeta.GetCompositeViewTableMetaByCompositeType(compositeTypes[0], SessionContext);
            }
         }

         HEAT.Form.FormServiceController.AdvancedLinkSearchConfiguration advancedLinkSearchConfiguration = new HEAT.Form.FormServiceController.AdvancedLinkSearchConfiguration()
         {
            ObjectId = linkObjectRef,
            ObjectDisplayName = linkTableMeta.DisplayName,
         };

         List<string> fieldsToAdd = new List<string>();

         HashSet<string> fieldsAddedFlag = new HashSet<string>();

         // The preference is read on its own connection, which is disposed before the fields are
         // processed.
         using (IConnection connection = new Connection(SessionContext))
         {
            UserLinkSearchPreference userPreferences = UserLinkSearchPreference.ReadFromDB(connection, SessionContext, linkTableMeta, ownerTableRef);
            foreach (string field in userPreferences.GetFieldList())
            {
               fieldsToAdd.Add(field);
               fieldsAddedFlag.Add(field);
            }
         }

         foreach (string fieldName in fieldsToAdd)
         {
            IFieldMetaData fi;
            if (linkTableMeta.Fields.TryGetValue(fieldName, out fi) && (HEAT.ObjectMatching.Controllers.SearchController.IsFieldSearchable(linkTableMeta.TableRef, fi, SessionContext, linkTableMeta)))
            {
               HEAT.Form.FormServiceController.SearchFieldMetaData linkMetaData = new HEAT.Form.FormServiceController.SearchFieldMetaData(linkTableMeta.Fields[fieldName]);
               linkMetaData.behaviour = HEAT.ObjectMatching.Controllers.SearchController.GetSearchFieldType(linkTableMeta.Fields[fieldName], linkTableMeta, context.Request);

               advancedLinkSearchConfiguration.initialFields.Add(linkMetaData);
            }
         }

         foreach (var fi in linkTableMeta.Fields.Values)
         {
            if (!fieldsAddedFlag.Contains(fi.FieldName) && HEAT.ObjectMatching.Controllers.SearchController.IsFieldSearchable(linkTableMeta.TableRef, fi, SessionContext, linkTableMeta))
            {
               HEAT.Form.FormServiceController.SearchFieldMetaData linkMetaData = new HEAT.Form.FormServiceController.SearchFieldMetaData(fi);
               linkMetaData.behaviour = HEAT.ObjectMatching.Controllers.SearchController.GetSearchFieldType(fi, linkTableMeta, context.Request);

               advancedLinkSearchConfiguration.availableFields.Add(linkMetaData);
            }
         }

         return advancedLinkSearchConfiguration;
      }

      /// <summary>
      /// Stores the flag per application and login through the config service.
      /// </summary>
      [WebMethod]
      public void UpdateUserFeatureSetting(string FeatureName, bool value)
      {
         base.SessionAssert();
         var c = ServiceFactory.GetService<IConfigServiceAPI>();
         c.SetFeatureUserSetting(SessionContext.ApplicationID(), SessionContext.LoginID(), FeatureName, value);
      }

      /// <summary>
      /// Each extension is wrapped in an anonymous object, so the client receives objects with an
      /// 'ext' property rather than bare strings.
      /// </summary>
      [WebMethod(Description = "Get allowed file extension for upload")]
      public object LoadAllowedAttachExtensions()
      {
         var controller = new AttachExtensionsController(SessionContext);
         var list = controller.LoadAllowedAttachExtensions();

         return (from ext in list
                 select new
                 {
                    ext
                 }).ToArray();
      }

      [WebMethod(Description = "Get allowed file extension for upload")]
      public void UpdateAttachmentFileName(string recId, string filename)
      {
         base.SessionAssert();

         AttachmentsController.UpdateAttachmentFileName(recId, filename, SessionContext);
      }

      /// <summary>
      /// Opens a connection only for this read and disposes it right after; SetUserOption below
      /// follows the same pattern for the write.
      /// </summary>
      [WebMethod(Description = "Get user option")]
      public string GetUserOption(string optionName)
      {
         using (IConnection connection = new Connection(SessionContext))
         {
            return UserOptionController.GetDefaultOption(connection, optionName);
         }
      }

      [WebMethod(Description = "Set user option")]
      public void SetUserOption(string optionName, string optionValue)
      {
         using (IConnection connection = new Connection(SessionContext))
         {
            UserOptionController.SaveDefaultOption(optionName, optionValue, connection);
         }
      }

      /// <summary>
      /// Resolves the schedule attached to an escalation watch. When that schedule has a parent,
      /// the parent's L1On, L2On and L3On flags overwrite the child's on the returned object.
      /// Returns null when the watch has no schedule id or the schedule is not found.
      /// </summary>
      [WebMethod(Description = "Set user option")]
      public SaaS.WebUI.Escalation.src.entities.EscalationScheduleEntity GetEscalationSchedule(string escalationWatchRecId)
      {
         base.SessionAssert();

         var escalationController = new EscalationController(SessionContext);
         string escalationScheduleId = escalationController.GetScheduleIdFromWatch(escalationWatchRecId);

         SaaS.WebUI.Escalation.src.entities.EscalationScheduleEntity schedule = null;
         if (!string.IsNullOrEmpty(escalationScheduleId))
         {
            var scheduleController = new SaaS.WebUI.Escalation.src.controllers.EscalationScheduleController(SessionContext);
            schedule = scheduleController.GetScheduleById(escalationScheduleId);
            if (schedule != null)
            {
               var parentSchedule = scheduleController.GetParentSchedule(schedule);
               if (parentSchedule != null)
               {
                  schedule.L1On = parentSchedule.L1On;
                  schedule.L2On = parentSchedule.L2On;
                  schedule.L3On = parentSchedule.L3On;
               }
            }
         }

         return schedule;
      }

      /// <summary>
      /// Plain rights check for Delete on the Attachment table.
      /// </summary>
      [WebMethod(Description = "Check rights to delete attachments")]
      public bool CanDeleteAttachments()
      {
         return Authorization.HasObjectRight(SessionContext, "Attachment#", SecurityRight.Delete);
      }


      /// <summary>
      /// An empty or null tableRef yields an empty list without querying.
      /// </summary>
      [WebMethod]
      public List<object[]> GetQuickActionsByTableDef(string tableRef)
      {
         base.SessionAssert();
         if (!string.IsNullOrEmpty(tableRef))
         {
            var actions = QuickActionsController.GetQuickActionsList(tableRef, string.Empty, true, SessionContext.LoginID(), false, false, SessionContext, "");
            return ResolveQuckActionData(actions);
         }
         return new List<object[]>();
      }
      /// <summary>Returns quick actions and record id for chat</summary>
      /// <returns>the quick actions and record id for chat</returns>
      [WebMethod]
      public Dictionary<string, object> GetQuickActionsForChat()
      {
         base.SessionAssert();
         string chatRef = "dallelix_Chat#";
         var quickActionsAndRecordId = new Dictionary<string,object>();
         try
         {
            var actions = QuickActionsController.GetQuickActionsList(chatRef, string.Empty, true, SessionContext.LoginID(), false, false, SessionContext, "");
            ActionGroup noCategoryGroup = null;
            // Scans backwards without stopping, so when several groups are named 'No Category',
            // the one with the lowest index wins.
            for (int actionIndex = actions.Count - 1; actionIndex >= 0; actionIndex--)
            {
               if (actions[actionIndex] is ActionGroup)
               {
                  var group = actions[actionIndex] as ActionGroup;
                  if (group.pureGroupName == "No Category")
                  {
                     noCategoryGroup = group;
                  }
               }
            }
            // Flattens that group: its items are appended at the end and the group itself is
            // removed. Example: [G1, NoCat{a,b}, X] becomes [G1, X, a, b].
            if (noCategoryGroup != null)
            {
               actions.AddRange(noCategoryGroup.Items);
               actions.Remove(noCategoryGroup);
            }

            quickActionsAndRecordId.Add("quickActions", actions);
            quickActionsAndRecordId.Add("chatRecId", GetChatRecord());
            return quickActionsAndRecordId;
         }
         catch (Exception ex)
         {
            // Any failure is logged under the chat subsystem, and the dictionary is returned as
            // filled so far, which may be empty or hold only quickActions.
            new ServiceManager.Logging.LogAccess().LogError(ServiceManager.Logging.SubSystemID.CHAT, new ServiceManager.Logging.LoggingContext(), ex, " chat BO not available");
            return quickActionsAndRecordId;
         }

      }

      /// <summary>Returns record id of first chat in system</summary>
      /// <returns>the record id of the first chat in system</returns>
      private string GetChatRecord()
      {
         // Reads RecId from the chat table with no ordering, so 'first' means the first row the
         // query yields with a non-null RecId. Count() runs before the loop, so an empty table
         // skips iteration.
         string result = null;
         var tableRef = "dallelix_Chat";
         using (IConnection connection = new Connection(SessionContext))
         {
            var q = new DataLayer.Query(null) { Connection = connection };
            q.AddTable(new DataLayer.QuerySyntax.Table(tableRef, "t", null, null, null));
            q.AddFields(new string[] { "RecId" });
            if (q.Count() > 0)
            {
               foreach (Record rec in q)
               {
                  if (rec.tf["RecId"]?.GetString() != null)
                  {
                     result = rec.tf["RecId"].GetString();
                     break;
                  }
               }
            }
         }
         return result;
      }

      /// <summary>
      /// Turns actions into arrays [ObjectId, ActionType, ActionId, Name, children], replacing null
      /// strings with empty ones. Only items whose NodeStyle is 'group' reach the output, and a
      /// group with no items gets an empty child list. Child entries have four elements and no
      /// nested children.
      /// </summary>
      private List<object[]> ResolveQuckActionData(IEnumerable<ActionListItem> actions)
      {
         var outputData = new List<object[]>();
         foreach (var actionItem in actions)
         {
            var data = new object[] { actionItem.ObjectId ?? "", actionItem.ActionType ?? "", actionItem.ActionId, actionItem.Name ?? "", null };

            var subOutputData = new List<object[]>();
            if (actionItem.NodeStyle == "group")
            {
               var actionGroup = (ActionGroup)actionItem;
               if (actionGroup.Items.Count > 0)
               {
                  foreach (var groupedActionItem in actionGroup.Items)
                  {
                     var subData = new object[] { groupedActionItem.ObjectId ?? "", groupedActionItem.ActionType ?? "", groupedActionItem.ActionId, groupedActionItem.Name ?? "" };
                     subOutputData.Add(subData);
                  }
               }
               data[4] = subOutputData;
               outputData.Add(data);
            }
         }

         return outputData;
      }

      /// <summary>
      /// Method to create the base Knowledge record
      /// </summary>
      /// <param name="tableRef">KBajrecIncidentL</param>
      /// <param name="incidentNumber">Incident##</param>
      /// <returns> recId result => then create KB Knowledge and relate it to teh incident and update teh incident's description </returns>
      [WebMethod]
      public string CreateKnowledgeRecord(string tableRef, string incidentNumber)
      {
         var instance = new KnowledgeBaseRepo();
         return instance.CreateKnowledgeRecord(SessionContext, tableRef, incidentNumber);
      }

      [WebMethod]
      public KBResponse CreateKnowledgeRecord2(string tableRef, string incidentNumber)
      {
         // Same creation as CreateKnowledgeRecord, but returns the repository's KBResponse instead
         // of a plain string.
         var instance = new KnowledgeBaseRepo();
         return instance.CreateKnowledgeRecordWithKBResponse(SessionContext, tableRef, incidentNumber);
      }

      /// <summary>
      /// Increments the named counter on a fresh connection and returns its new value. Any
      /// exception is swallowed and an empty string is returned.
      /// </summary>
      [WebMethod]
      public string GetNextCounter(string CounterName)
      {
         var result = string.Empty;
         try
         {
            using (IConnection connection = new Connection(SessionContext))
            {
               result = CounterController.IncrementValue(CounterName, SessionContext, connection);
            }
            return result;
         }
         catch (Exception)
         {
            return result;
         }
      }

      /// <summary>
      /// Method to save the knowledge csontent generated by users OR to update current knowledge content in incident record 
      /// </summary>
      /// <returns> recId result => update + set isPublished</returns>
      [WebMethod]
      public string SaveKnowledgeRecord(KnowledgeBase knowledgeBase)
      {
         var instance = new KnowledgeBaseRepo();
         return instance.SaveKnowledgeRecord(SessionContext, knowledgeBase);
      }
      [WebMethod]
      public KBResponse SaveKnowledgeRecord2(KnowledgeBase knowledgeBase)
      {
         // Returns the repository's KBResponse instead of a string, like CreateKnowledgeRecord2.
         var instance = new KnowledgeBaseRepo();
         return instance.SaveKnowledgeRecordWithResponse(SessionContext, knowledgeBase);
      }
   }
}
