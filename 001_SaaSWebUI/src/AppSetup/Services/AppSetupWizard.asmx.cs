/*
 * Serves the application setup wizard as a script-callable ASMX service. Admin-guarded web methods
 * add or remove business-object fields, build a validation business object with its form and pick
 * list, read and write grid data, and manage tenant module licensing, incident layouts,
 * business-rule flags and counters. Field creation runs AddNewFieldAndNewValidationObject →
 * CreateValidationBusinessObject → CreateForm → CreatePickList → AddField and stops at the first
 * failing step. Grid traffic enters through CrudBusinessObjects: reads go through
 * ExtractPageParams, GetColumnsAndFieldsForQuery and the metadata-building DoQuery, while writes
 * become SaveDataItem maps through ProcessObjects and the GenerateSaveData helpers. Most methods
 * work through the inherited SessionContext or a fresh one built from _httpContextCore. When the
 * session's language pack differs from the default, reads add a pureValues entry and updates
 * re-save localizable fields afterwards.
 */
using SaaS.Shared;
using System;
using Data = ServiceManager.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using ServiceManager;
using SaaS.WebUI.Services;
using System.Web.Modularity;
using SaaS.WebUI.LoadModules;
using System.Collections.Generic;
using SaaS.WebUI.Licensing;
using System.Collections.Concurrent;
using System.Dynamic;
using Newtonsoft.Json;
using ServiceManager.Shared.ApplicationDataManagement;
using FRS.Integration.Metadata;
using SaaS.CommonComponents.JsonCommonObjects;
using SaaS.WebUI.Escalation.src.controllers;
using SaaS.WebUI.Escalation.src.entities;
using CentralConfig.Contract;
using SaaS.WebUI.AdminUI.Controllers;
using Microsoft.AspNetCore.Http;
using ServiceManager.Service.Common;
using ServiceManager.Platform.Shared.Communication;
using DataLayer.Modularization;

namespace SaaS.WebUI.AppSetup.Services
{
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
    [WebService(Namespace = "SaaS.WebUI.AppSetup.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public partial class AppSetupWizardService : AppWebService
    {
        #region web methods

        /// <summary>
        /// ASP.NET Core view of the request, set once by whichever constructor runs. It is passed
        /// to AdminAPI, BusinessObjectAPI, FormService and Save, and to each fresh SessionContext
        /// built in this class.
        /// </summary>
        Microsoft.AspNetCore.Http.HttpContext _httpContextCore;
        /// <summary>
        /// Key under which non-default-language reads attach untranslated values to each record and
        /// to the field metadata list. ProcessSaveDataForLocalizable looks for the same key on
        /// save.
        /// </summary>
        const string NAME_PUREVALUES = "pureValues";
        /// <summary>
        /// A letter or underscore first, then only letters, digits or underscores: 'Incident_1'
        /// passes, while 'Incident-1' or '1Incident' fail. GetMaxCounterNumber requires both of its
        /// names to match, because they are formatted straight into query text.
        /// </summary>
        const string PLAIN_IDENTIFIER_PATTERN = "^[A-Za-z_][A-Za-z0-9_]*$";

        /// <summary>
        /// Parameterless path for the ASMX host: it converts the current System.Web request into
        /// the Core context that the rest of the class uses.
        /// </summary>
        public AppSetupWizardService()
        {
            _httpContextCore = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);
        }

        /// <summary>
        /// Lets a caller hand in a Core context directly; the context goes to the base class and is
        /// also kept for the helpers that need it.
        /// </summary>
        public AppSetupWizardService(Microsoft.AspNetCore.Http.HttpContext httpContext)
            : base(httpContext)
        {
            _httpContextCore = httpContext;
        }

        /// <summary>
        /// Creates or reuses a validation business object named strValidationBoName (its table ref
        /// is that name plus '#'). It makes sure that object has a text field named
        /// strValidationFieldName, sized like the new field, gives the object a form, builds a pick
        /// list over that field, and finally adds the new field to strNewFieldBoName tied to the
        /// pick list. Success returns {success, BoName, validationField} with the pick list id.
        /// Every failure returns an UpdateDefResponse with ok false, so callers must recognise both
        /// shapes.
        /// </summary>
        [WebMethod(Description = "Save new business object", EnableSession = false)]
        public object AddNewFieldAndNewValidationObject(string strNewFieldBoName, string newFieldMetaData, string strValidationBoName, string strValidationFieldName)
        {
            // The four assertions run before anything is read or written. A call that lacks a
            // session, admin rights, metadata-change permission or the CreateBusinessObject
            // permission stops here.
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();
            OperationPermissionAssert("CreateBusinessObject");

            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // Parsed only to learn the new field's Length, which sizes the validation field.
            // AddField later receives the raw JSON string, not this object.
            MetaDataDefinition.Revisions.R1.FieldMetaData newField = JsonReadWrite.JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.FieldMetaData>(newFieldMetaData.ToString());
 
            MetaDataDefinition.Revisions.R1.FieldMetaData validationField;
            MetaDataDefinition.Revisions.R1.TableMetaData boDef;

            // boDef comes back even when the object already existed, and validationField is either
            // the existing field or a new one. A null or not-Ok result, or a null boDef, takes the
            // final else branch.
            DDLResult boDDl = CreateValidationBusinessObject(strValidationBoName, strValidationFieldName, newField.Length, out validationField, out boDef);

            if (boDDl != null && boDDl.Ok && boDef != null)
            {
                SaaS.WebUI.Services.AdminAPI adminApi = new SaaS.WebUI.Services.AdminAPI(_httpContextCore);
                // boDef.ModalForm holds the form name. When a form with that name already exists,
                // CreateForm returns ok without touching it.
                UpdateDefResponse frmResponse = CreateForm(strValidationBoName, adminApi, boDef.TableRef, boDef.ModalForm, validationField, boDef);
                if (frmResponse.ok)
                {
                    // The '#' is stripped so the pick list name is built from the plain object
                    // name; for example, 'Asset#' and 'Color' give 'AssetColorPickList'. An empty
                    // id stops the method here, and the validation object and form created above
                    // stay in place.
                    var picklistId = CreatePickList(strNewFieldBoName.Replace("#", ""), strValidationBoName, validationField, adminApi);
                    if (string.IsNullOrEmpty(picklistId))
                    {
                        return new UpdateDefResponse() { ok = false, message = S._S("Could not create the new validation pick list") };
                    }

                    SaaS.WebUI.Services.BusinessObjectAPI boApi = new SaaS.WebUI.Services.BusinessObjectAPI(_httpContextCore);
                    // Passes the original JSON plus the pick list id, so AddField also creates the
                    // companion '_Valid' field and the validation link.
                    DDLResult newFieldDDLResult = AddField(strNewFieldBoName, newFieldMetaData, picklistId);
                    if (newFieldDDLResult != null && newFieldDDLResult.Ok)
                    {
                        return new { success = true, BoName = strValidationBoName, validationField = picklistId };
                    }
                    else
                    {
                        // DDL errors are appended after commas, for example 'Could not add the new
                        // field,err1,err2'.
                        var strMessage = S._S("Could not add the new field");
                        if (newFieldDDLResult != null && newFieldDDLResult.Errors != null && newFieldDDLResult.Errors.Any())
                        {
                            newFieldDDLResult.Errors.ToList().ForEach(err =>
                            {
                                strMessage += "," + err;
                            });
                        }
                        return new UpdateDefResponse() { ok = false, message = strMessage };
                    }
                }
                else
                {
                    return new UpdateDefResponse() { ok = false, message = S._S("Could not create the new validation business object form")};
                }
            }
            else
            {
                // Same comma-joined message as above, built from the errors of the validation
                // object's DDL result. A null result gives only the base text.
                var strMessage = S._S("Could not create the new validation business object ");
                if (boDDl != null && boDDl.Errors != null && boDDl.Errors.Any())
                {
                    boDDl.Errors.ToList().ForEach(err => 
                    {
                        strMessage += "," + err;
                    });
                }
                return new UpdateDefResponse() { ok = false, message = strMessage};
            }
        }

        [WebMethod]
        public List<object> GetBusinessObjectProperties(string tableRef)
        {
            // Table metadata is read through a fresh SessionContext. The same kind of context is
            // used per field for the validation table lookup.
            var table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, new SessionContext(_httpContextCore));
            var rule = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.RuleMetaData>(tableRef, this.SessionContext);

            // Only stored fields and link fields are listed. A field that is neither stored nor a
            // link is left out.
            var fields = table.Fields.Where(@field => @field.Value.Stored || @field.Value.Link != null);
            var result = new List<object>();
            foreach (var field in fields)
            {
                string strValidationTableRef = null;
                string strValidationListId = null;
                string strValidationTableAlias = null;

                // Fills the three validation values when the field is validated; otherwise they
                // stay null in the output.
                GetValidationDataForField(table, field.Value, ref strValidationTableRef, ref strValidationListId, ref strValidationTableAlias);

                // fieldAlias falls back to the field name when DisplayName is null or empty.
                // linkTableRef is null for fields without a link.
                result.Add(new
                {
                    fieldRef = field.Value.FieldName,
                    fieldAlias = (string.IsNullOrEmpty(field.Value.DisplayName) ? field.Value.FieldName : field.Value.DisplayName),
                    validationTableRef = strValidationTableRef,
                    validationCategoryId = strValidationListId,
                    validationTableAlias = strValidationTableAlias,
                    linkTableRef = (field.Value.Link == null ? null : field.Value.Link.LinkTableRef)
                });
            }

            return result;
        }

        /// <summary>
        /// Writes through ref parameters and leaves them untouched unless the table lists the field
        /// as validated and its validation list definition resolves. The alias is set only when the
        /// list's table metadata also loads, so the alias alone can stay null while the other two
        /// are filled.
        /// </summary>
        public void GetValidationDataForField(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table, MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData fieldMetaData, ref string strValidationTableRef, ref string strValidationListId, ref string strValidationTableAlias)
        { 
            if (table.ValidatedFields != null && table.ValidatedFields.ContainsKey(fieldMetaData.FieldName))
            {
                var validation = table.ValidatedFields[fieldMetaData.FieldName];
                if (validation != null)
                {
                    var validator = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validation.ValidatorRef, this.SessionContext);
                    if (validator != null)
                    {
                        strValidationTableRef = validator.TableRef;
                        // The list id returned is the validation's ValidatorRef, while the table
                        // ref comes from the resolved list definition.
                        strValidationListId = validation.ValidatorRef;
                        var validationTable = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(strValidationTableRef, new SessionContext(_httpContextCore));
                        if (validationTable != null)
                        {
                            strValidationTableAlias = validationTable.DisplayName;
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Returns null when the table or its ValidatedFields map is missing. Otherwise it returns
        /// a list holding zero or one container with the field's validation list data.
        /// GenerateQuerMetaData reads the first element as a ValidationListClientDataContainer.
        /// </summary>
        [WebMethod]
        public List<object> GetValidationData(string tableRef, string fieldRef)
        {
            var result = new List<object>();
            var sessionContext = new SessionContext(_httpContextCore);
            var table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, sessionContext);
            if (table == null || table.ValidatedFields == null)
            {
                return null;
            }
            var validationList = DataLayer.ValidationListDataController.GetValidationListDataWithoutCondition(tableRef, fieldRef, "%", String.Empty, sessionContext);
            if (validationList != null)
            {
                result.Add(validationList);
            }
            return result;
        }

        /// <summary>
        /// Adds one field to tableRef. With a validation list id it also adds a hidden companion
        /// field named '&lt;field&gt;_Valid' and records the validation link. Without an id,
        /// fieldMetaData is passed to the save exactly as given. The returned DDLResult is whatever
        /// SaveBusinessObject produced.
        /// </summary>
        [WebMethod(Description = "Add field to business object", EnableSession = false)]
        public DDLResult AddField(string tableRef, object fieldMetaData, string validationRecID)
        {

            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();
            OperationPermissionAssert("SaveBusinessObject");

            var table = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(tableRef, this.SessionContext);
            // For a group member, the base modified date comes from the group's '#' table
            // (TableName + '#') instead of the member table itself. Both dates are then passed to
            // SaveBusinessObject.
            DateTime dtBaseModifiedDate = table.LastModified;
            if (DataLayer.TableExtension.IsGroupMember(table))
            {
                string docTableRef = table.TableName + "#";
                var docTable = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(docTableRef, SessionContext);
                dtBaseModifiedDate = docTable.LastModified;
            }
            var metadataArray = new List<string>();

            if (!string.IsNullOrEmpty(validationRecID))
            {
                var newField = JsonReadWrite.JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.FieldMetaData>(fieldMetaData.ToString());

                var clonedSessionContext = new SessionContext(_httpContextCore);
                // The validation list is read so the length of its display field can be copied
                // onto the new field. If the list, its table or that field cannot be found, the
                // length from the request stays.
                var metadata = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validationRecID, clonedSessionContext);
                if (metadata != null)
                {
                    var table2 = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(metadata.TableRef, clonedSessionContext);
                    if (table2 != null)
                    {
                        var field = table2.Fields[metadata.DisplayValue.FieldRef];
                        if (field != null)
                        {
                            newField.Length = field.Length;
                        }
                    }
                }

                metadataArray.Add(JsonReadWrite.JsonObject.ObjectToJson(newField));

                // The companion field holds an id, not text: its length equals the length of a
                // freshly generated id string for this application, and it is hidden from the UI
                // and nullable. DeleteField and OrderValidationRefFieldsToEnd both rely on its
                // '_Valid' suffix.
                var validationField = new MetaDataDefinition.Revisions.R1.FieldMetaData()
                {
                    FieldName = newField.FieldName + "_Valid",
                    DataType = MetaDataDefinition.DBDataType.Varchar,
                    Unique = false,
                    Nullable = true,
                    Length = DataLayer.ODB.NewGuid(SessionContext.ApplicationID()).Length,
                    Scale = 0,
                    HideFromUI = true,
                    CommonlySearched = false,
                    Stored = true
                };
                metadataArray.Add(JsonReadWrite.JsonObject.ObjectToJson(validationField));

                // Links the visible field to the list: the companion field stores the id and
                // validationRecID names the list. The entry is keyed by the new field's name, and
                // DeleteField removes it under that name again.
                var validationInfo = new MetaDataDefinition.Revisions.R1.ValidatedFieldMetaData
                {
                    ValidatedIdFieldRef = validationField.FieldName,
                    ValidatorRef = validationRecID
                };
                table.ValidatedFields.Add(newField.FieldName, validationInfo);
            }
            else
            {
                metadataArray.Add(fieldMetaData.ToString());
            }


            // metadataArray carries the new fields as JSON strings: one without validation, two
            // with it. The ValidatedFields change rides along on the table object itself.
            var ddlResult = SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.SaveBusinessObject(this.SessionContext, table, new Dictionary<string, string>(), new Dictionary<string, string>(), metadataArray, table.LastModified, dtBaseModifiedDate, false);

            return ddlResult;
        }

        /// <summary>
        /// Removes the field, its '_Valid' companion and its validation entry from the writable
        /// table definition, then saves with no new fields. Nothing checks that these names exist
        /// before the save runs. The same LastModified value is passed as both dates, with no
        /// group-member lookup as in AddField.
        /// </summary>
        [WebMethod(Description = "deletes field from business object", EnableSession = false)]
        public DDLResult DeleteField(string tableRef, string fieldname)
        {

            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();
            OperationPermissionAssert("SaveBusinessObject");

            var table = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(tableRef, this.SessionContext);
            table.Fields.Remove(fieldname);
            table.Fields.Remove(fieldname + "_Valid");
            if (table.ValidatedFields != null)
            {
                table.ValidatedFields.Remove(fieldname);
            }

            var ddlResult = SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.SaveBusinessObject(this.SessionContext, table, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified, false);

            return ddlResult;
        }

        //GET EMPLOYEE DATA BO
        [WebMethod(Description = "Get a list of employees", EnableSession = false)]
        public object GetEmployees(int startRow, int noOfRows, string strQuery)
        {
            // The employee table ref is resolved at run time from the identity store. The same ref
            // is then used for the fields, the ordering and the projection.
            string currentUserTableRef = new DataLayer.IdentityStore(new SessionContext(_httpContextCore)).CurrentUserTableRef;
            // LoginID and LastModDateTime are fetched but not returned; the projection keeps six
            // values. Rows come back ordered by first name, ascending.
            return DoQuery(currentUserTableRef, new[] { "RecId", "LoginID", "FirstName", "LastName", "PrimaryEmail", "Department", "Title", "LastModDateTime" }
                         , query =>
                         {
                             query.AddOrderBy(r => r[currentUserTableRef, "FirstName"], MetaDataDefinition.OrderByDirection.Asc);
                         }
                         , r => new
                         {
                             RecId = (string)r.of[currentUserTableRef, "RecId"],
                             FirstName = (string)r.of[currentUserTableRef, "FirstName"],
                             LastName = (string)r.of[currentUserTableRef, "LastName"],
                             PrimaryEmail = (string)r.of[currentUserTableRef, "PrimaryEmail"],
                             Department = (string)r.of[currentUserTableRef, "Department"],
                             Title = (string)r.of[currentUserTableRef, "Title"]
                         }, startRow, noOfRows, strQuery);
        }

        [WebMethod(Description = "Get a list of org units", EnableSession = false)]
        public object GetOrgUnits(int startRow, int noOfRows, string strQuery)
        {
            // Same pattern as GetEmployees, run against 'OrganizationalUnit#' and ordered by Name,
            // with every output key prefixed 'OrganizationalUnit'.
            return DoQuery("OrganizationalUnit#", new[] { "RecId", "Name", "Owner", "TypeofOrganizationalUnit", "CostCenter" },
                         query =>
                         {
                             query.AddOrderBy(r => r["OrganizationalUnit#", "Name"], MetaDataDefinition.OrderByDirection.Asc);
                         },
                         r => new
                         {
                             OrganizationalUnitRecId = (string)r.of["OrganizationalUnit#", "RecId"],
                             OrganizationalUnitName = (string)r.of["OrganizationalUnit#", "Name"],
                             OrganizationalUnitOwner = (string)r.of["OrganizationalUnit#", "Owner"],
                             OrganizationalUnitType = (string)r.of["OrganizationalUnit#", "TypeofOrganizationalUnit"],
                             OrganizationalUnitCostCenter = (string)r.of["OrganizationalUnit#", "CostCenter"]
                         }, startRow, noOfRows, strQuery);
        }

        /// <summary>
        /// Returns default values for a new object of tableRef. The dependent info is forwarded
        /// only when it names a master object, so an info without MasterObjectId is treated as
        /// having no parent.
        /// </summary>
        [WebMethod(Description = "Get a list of org units", EnableSession = false)]
        public object GetNewObject(string tableRef, string objectId, List<string> fields, DataLayer.DependentInfo info)
        {
            var data = DataLayer.ObjectSave.GetDefaultValues(new SessionContext(_httpContextCore)
                , tableRef, objectId, fields,
                (info !=null && !string.IsNullOrEmpty(info.MasterObjectId) ? info : null));
            return data;
        }

        /// <summary>
        /// Requires admin rights, then deserializes the JSON schedule into an
        /// EscalationScheduleEntity and hands it to the schedule controller. This method has
        /// session state enabled, unlike its neighbours.
        /// </summary>
        [WebMethod(Description = "save schedule data", EnableSession = true)]
        public void UpdateEscalationSchedule(string escalationDef)
        {

            AdminRightsAssert();
            EscalationScheduleController scheduleController = new EscalationScheduleController(SessionContext);
            EscalationScheduleEntity data = JsonReadWrite.JsonObject.JsonToObject<EscalationScheduleEntity>(escalationDef);
            scheduleController.UpdateSchedule(data);
        }

        /// <summary>
        /// Single endpoint for grid traffic. A request with read set is always treated as a read,
        /// whatever else it carries. Otherwise update, create and destroy are tried in that order,
        /// and only the first one present runs. Reads return the dictionary built by the metadata
        /// DoQuery, or {success:false, message} on error. Writes return {success, errors}, where
        /// errors is null unless the save reported some.
        /// </summary>
        [WebMethod(Description = "Get a list of org units", EnableSession = false)]
        public object CrudBusinessObjects(AppSetupWizardCrudRequest requestObj)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            SessionContext sessionContext = new SessionContext(_httpContextCore);

            if (requestObj.read != null)
            {
                try
                {
                    bool includeMetaData = false;
                    bool inculdeValidationMetaData = false;
                    bool inculdeSmallValidationLists = false;
                    bool bAllowUpdates = false;
                    object formValidationList = null;
                    bool inculdeLinkMetaData = false;
                    int start = 0;
                    int limit = 0;
                    int page = 0;
                    string query = String.Empty;

                    string sort = String.Empty;
                    string filter = String.Empty;

                    // All paging values and flags come from requestObj.read, with defaults when a
                    // key is absent or null. See ExtractPageParams for the defaults and the strict
                    // casts.
                    ExtractPageParams(requestObj, out start, out limit, out page, out query, out sort, out filter, out includeMetaData, out inculdeValidationMetaData, out inculdeSmallValidationLists, out bAllowUpdates, out formValidationList, out inculdeLinkMetaData);

                    // The incoming start is discarded and recomputed as a 1-based row from page
                    // and limit. For example, limit 25 and page 3 give 25 * 2 + 1 = 51, so the
                    // page covers rows 51 to 75.
                    start = limit * (page - 1) + 1;

                    // sort and filter arrive as JSON strings inside the request, not as arrays,
                    // and are parsed here into the nested SortParams and FilterParams shapes.
                    List<SortParams> sortFields = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SortParams>>(sort);
                    List<FilterParams> filterFields = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FilterParams>>(filter);
                    HEAT.Form.FormServiceController.FormValidationList frmValidationList = null;
                    if (formValidationList != null)
                    {
                        // TypeNameHandling.None stops the JSON from naming its own .NET types. The
                        // value must already be a string, because it is cast before parsing.
                        frmValidationList = JsonConvert.DeserializeObject<HEAT.Form.FormServiceController.FormValidationList>((string)formValidationList,
                                  new JsonSerializerSettings
                                  {
                                      TypeNameHandling = TypeNameHandling.None
                                  });
                    }
                    // Names of the relationships whose metadata the client wants. Each entry is
                    // later cast to string in GenerateQuerMetaData.
                    object[] relationshipMetas = (object[])GetDictValue(requestObj.read, "relationshipMetas", new object[0]);

                    List<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData> fields;
                    List<MetaDataDefinition.Revisions.R1.GridColumnMetaData> columnsMetaData;

                    // Resolves the table and fills the field and column lists. It throws when
                    // tableName is missing or unknown, and the catch below turns that into a
                    // failed response.
                    var tableDef = GetColumnsAndFieldsForQuery(requestObj, sessionContext, includeMetaData, bAllowUpdates, out fields, out columnsMetaData);
                    // Parent table, parent record and relationship tag are optional and default to
                    // empty strings; they are handed on to CreateCrudBoQuery with the rest.
                    string strParentTableName = (string)GetDictValue(requestObj.read, "parentTableName", string.Empty);
                    string strParentRecordId = (string)GetDictValue(requestObj.read, "parentRecordId", string.Empty); 
                    string strRelTag = (string)GetDictValue(requestObj.read, "relTag", string.Empty); 

                    return DoQuery(tableDef, fields, sortFields, filterFields, columnsMetaData, start, limit, query, strParentTableName, strParentRecordId, strRelTag
                                 , includeMetaData, inculdeValidationMetaData, inculdeSmallValidationLists, relationshipMetas, frmValidationList, inculdeLinkMetaData);

                }
                catch (Exception ex)
                {
                    // Any failure in the read path, including bad JSON and cast errors, is
                    // returned as {success:false, message} instead of escaping to the caller.
                    return new { success = false, message = ex.Message };

                }
            }
            else
            {
                DataLayer.SaveAndActionResponse response = null;
                try
                {
                    if (requestObj.update != null)
                    {
                        // The operation word passed on becomes SaveDataItem.op: 'update', 'insert'
                        // or 'delete'.
                        response = ProcessObjects(requestObj.update, "update", sessionContext);
                    }
                    else if (requestObj.create != null)
                    {
                        response = ProcessObjects(requestObj.create, "insert", sessionContext);
                    }
                    else if (requestObj.destroy != null)
                    {
                        response = ProcessObjects(requestObj.destroy, "delete", sessionContext);
                    }
                }
                catch(Exception ex)
                {
                    // An exception becomes a response with saved false and the exception message
                    // as its only error, so the reply below has the same shape as for a save
                    // error.
                    response = new DataLayer.SaveAndActionResponse();
                    response.saved = false;
                    response.AddError(ex.Message); 
                }
                // Success needs both saved true and no errors, so a response that reports saved
                // but carries errors still counts as failed.
                var saved = response.saved && (response.errors == null || !response.errors.HasErrors());

                object errors = null ; 
                if (response.errors != null && response.errors.HasErrors())
                {
                    // Only the three error groups are copied out, so the client sees data
                    // conflicts, validation errors and plain messages separately.
                    errors = new
                    {
                        dataConflictErrors = response.errors.dataConflictErrors,
                        validationErrors = response.errors.validationErrors,
                        errorMessages = response.errors.errorMessages
                    };
                }

                return new { success = saved, errors = errors };
            }
        }

        /// <summary>
        /// Stores a new attachment path for the current tenant through the config service, then
        /// notifies the nodes of the change. When no active tenant URL matches the application id,
        /// nothing is stored and a failure object is returned.
        /// </summary>
        [WebMethod(Description = "Change email attachment Path", EnableSession = false)]
        public object UpdateTenantAttachmentPath(string attachmentPath)
        {
            SessionAssert(500);
            AdminRightsAssert();
            
            string tenantId = GetCurrentTenantId();
            if (string.IsNullOrEmpty(tenantId))
            {
                return new { success = false, errorMessage  ="Could not determine current tenant ID"};
            }

            var s = ServiceFactory.GetService<IConfigServiceAPI>();
            s.UpdateTenantAttachmentPath(tenantId, attachmentPath);

            // notify all nodes
            ModularizationUtils.NotifyModularizationChanges(SessionContext.ApplicationID(), SessionContext);
            return new { success = true };
        }

        /// <summary>
        /// Returns the active tenant's TenantConfig itself on success, or a {success:false,
        /// errorMessage} object. The match is the same case-insensitive comparison of TenantUrl
        /// with the application id that GetCurrentTenantId uses.
        /// </summary>
        [WebMethod(Description = "Change email attachment Path", EnableSession = false)]
        public object GetActiveTenantConfig()
        {
            SessionAssert(500);
            AdminRightsAssert();

            var service = ServiceFactory.GetService<IConfigServiceAPI>();
            TenantConfig tenantConfig = service.GetActiveTenants().Where(tenConfig => tenConfig.TenantUrl.Equals(SessionContext.ApplicationID(), StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

            if (tenantConfig != null)
            {
                return tenantConfig;
            }

            return new { success = false, errorMessage = "Could not find the active Tenant" };
        }

        /// <summary>
        /// Brings the tenant's module states in line with licensing. moduleMap maps a module name
        /// to a license id, and a module counts as licensed when that id matches an active license
        /// descriptor. For each module in the catalogue: licensed with an existing state writes the
        /// state's current Enabled flag back; licensed without a state inserts a new enabled state;
        /// unlicensed removes its state for this tenant.
        /// </summary>
        [WebMethod(Description = "Ensure that the current tenant only has licensed modules assigned to itself", EnableSession = false)]
        public object ResetTenantModules(Object moduleMap)
        {
            SaaS.WebUI.Services.AdminAPI adminApi = new SaaS.WebUI.Services.AdminAPI(_httpContextCore);
            IConfigServiceAPI service = ServiceFactory.GetService<IConfigServiceAPI>();
           
            string tenantId = GetCurrentTenantId();
            if (string.IsNullOrEmpty(tenantId))
            {
                return new { success = false, errorMessage = "Could not determine current tenant ID" };
            }

            ModuleLicenseDescriptor[] licModules = License.Controller.GetAllModuleLicenseDescriptors(this.SessionContext);
            if (licModules == null)
            {
                return new { success = false, errorMessage = "Could not find any licensed modules" };
            }

            // moduleMap must be a Dictionary<string, object> or null; any other type makes the
            // cast throw. Null is treated as an empty map, which makes every module unlicensed and
            // so removes every module state.
            Dictionary<string, Object> dictModuleMap = (Dictionary<string, Object>)moduleMap ?? new Dictionary<string, Object>();

            TenantModule[] existingTenantModules =  service.GetTenantModules();
            TenantModuleState[] existingTenantModuleStates = service.GetTenantModuleStates(SessionContext.ApplicationID());

            // Iterates the module catalogue from the config service rather than the tenant's
            // states, which is how modules without a state get inserted.
            foreach (var module in existingTenantModules)
            {
                if (ModuleHasLicense(module.Name, dictModuleMap, licModules))
                {
                    var  moduleState = existingTenantModuleStates.FirstOrDefault(item => item.ModuleName == module.Name);
                    if (moduleState != null)
                    {
                        // Passing moduleState.Enabled re-applies the tenant's existing on/off
                        // choice. Licensing decides only whether the state exists at all.
                        adminApi.EnableModule(moduleState.ModuleStateId, moduleState.Enabled);
                    }
                    else
                    {
                        adminApi.InsertTenantModule(module.Id, true);
                    }
                }
                else
                {
                    service.RemoveTenantModuleState(tenantId,module.Id);
                }
            }
            return new { success = true };
        }

        /// <summary>
        /// Only switches states off. Each tenant module state whose module the map does not license
        /// is disabled, and licensed ones are left as they are. When there are no states, a failure
        /// object is returned. If no license descriptors come back, ModuleHasLicense throws on the
        /// first state it checks.
        /// </summary>
        [WebMethod(Description = "Ensure that all unlicensed modules for the current tenant is disabled", EnableSession = false)]
        public object DisableUnLicensedModules(Object moduleMap)
        {
            ModuleLicenseDescriptor[] licModules = License.Controller.GetAllModuleLicenseDescriptors(this.SessionContext);
            Dictionary<string, Object> dictModuleMap = (Dictionary<string, Object>)moduleMap ?? new Dictionary<string, Object>();

            TenantModuleState[] existingTenantModuleStates = ServiceFactory.GetService<IConfigServiceAPI>().GetTenantModuleStates(SessionContext.ApplicationID());
            if (existingTenantModuleStates == null || !existingTenantModuleStates.Any())
            {
                return new { success = false, errorMessage = "No Tenant modules Found" };
            }

            SaaS.WebUI.Services.AdminAPI adminApi = new SaaS.WebUI.Services.AdminAPI(_httpContextCore);

            foreach (var moduleState in existingTenantModuleStates)
            {
                if (!ModuleHasLicense(moduleState.ModuleName, dictModuleMap, licModules))
                {
                    adminApi.EnableModule(moduleState.ModuleStateId, false);
                }
            }

            return new { success = true };
        }

        /// <summary>
        /// Lists the tenant's module states that moduleMap licenses, with name, description, state
        /// id and enabled flag. Unlicensed states are left out of the list rather than returned as
        /// disabled.
        /// </summary>
        [WebMethod(Description = "Ensure that all unlicensed modules for the current tenant is disabled", EnableSession = false)]
        public object GetAllModuleLicenseDescriptors(Object moduleMap)
        {
            SaaS.WebUI.Services.AdminAPI adminApi = new SaaS.WebUI.Services.AdminAPI(_httpContextCore);
            ModuleLicenseDescriptor[] licModules = License.Controller.GetAllModuleLicenseDescriptors(this.SessionContext);
            if (licModules == null)
            {
                return new { success = false, errorMessage = "Could not find any licensed modules" };
            }

            Dictionary<string, Object> dictModuleMap = (Dictionary<string, Object>)moduleMap ?? new Dictionary<string, Object>();

            var existingTenantModuleStates = ServiceFactory.GetService<IConfigServiceAPI>().GetTenantModuleStates(SessionContext.ApplicationID());
            List<dynamic> tenantModuleMap = new List<dynamic>();

            foreach (var moduleState in existingTenantModuleStates)
            {
                if (ModuleHasLicense(moduleState.ModuleName, dictModuleMap, licModules))
                {
                    tenantModuleMap.Add(new { Name = moduleState.ModuleName, Description = moduleState.ModuleDescription, ModuleStateId = moduleState.ModuleStateId, Enabled = moduleState.Enabled });
                }
            }
            return new { success = true, tenantModuleMap = tenantModuleMap };
        }

        /// <summary>
        /// Switches every role's incident workspace configs and the Incident business object's
        /// modal form between the help desk and service desk layouts. layoutId is 'helpdesk' or
        /// 'servicedesk', compared case-sensitively.
        /// </summary>
        [WebMethod(Description = "updates all roles with selected incident view (service desk/help desk layouts)", EnableSession = false)]
        public object UpdateIncidentLayoutForRoles(string layoutId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();

            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            return UpdateIncidentLayoutNameForAllRoles(layoutId);
        }

        /// <summary>
        /// Sets the business rule's Disable flag to the requested value. It writes only when the
        /// rule is found and its flag differs, so repeating a call changes nothing. An empty table
        /// ref or rule name does nothing.
        /// </summary>
        [WebMethod(Description = "toggles the business rule disbaled flag)", EnableSession = false)]
        public void UpdateBusinessRuleDefinition(string tableRef, string ruleName, bool disable)
        {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();

            DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

            if (!string.IsNullOrEmpty(tableRef) && !string.IsNullOrEmpty(ruleName))
            {
                // The connection is used only to look the rule up in the 'Frs_def_businessrules'
                // table; the update call itself takes the session context.
                using (var connection = new DataLayer.Connection(SessionContext))
                {
                    var def = SaaS.BusinessRules.BusinessRule.FindBusinessRule(connection, SessionContext, tableRef, ruleName, "Frs_def_businessrules");
                    if (def != null && def.Disable != disable)
                    {
                        def.Disable = disable;
                        SaaS.BusinessRules.BusinessRule.UpdateUserBusinessRule(SessionContext, def);
                    }
                }
            }


        }

        #endregion web methods

        #region private methods

        /// <summary>
        /// Finds the active tenant whose TenantUrl equals the application id, ignoring case, and
        /// returns its record id. The first match wins, and null is returned when none matches.
        /// </summary>
        private string GetCurrentTenantId()
        {
            var s = ServiceFactory.GetService<IConfigServiceAPI>();
            TenantConfig tenantConfig = s.GetActiveTenants().Where(tenConfig => tenConfig.TenantUrl.Equals(SessionContext.ApplicationID(), StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

            if (tenantConfig != null)
            {
                return tenantConfig.TenantRecordID;
            }

            return null;
        }

        /// <summary>
        /// Returns true only when moduleMap gives a non-empty license id for the module and an
        /// active descriptor has exactly that id. Example: the map {'Asset': 'L1'} with an active
        /// descriptor 'L1' gives true for 'Asset'. An inactive 'L1', a missing key or a non-string
        /// value gives false. An empty module name, a null map or a null descriptor array throws
        /// instead of returning false.
        /// </summary>
        private bool ModuleHasLicense(string moduleName, Dictionary<string, Object> dictModuleMap, ModuleLicenseDescriptor[] licenseModules)
        { 
            if (string.IsNullOrEmpty(moduleName) || dictModuleMap ==null || licenseModules == null)
            {
                throw new Exception("ModuleHasLicense arguments insufficient");
            }
            
            if (dictModuleMap.ContainsKey(moduleName))
            {
                string licenseId = (dictModuleMap[moduleName]) as string;
                if (!string.IsNullOrEmpty(licenseId))
                {
                   if (licenseModules.FirstOrDefault(licMod => licMod.Id.Equals(licenseId) && licMod.IsActive) != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Shared list query for GetEmployees and GetOrgUnits. It selects the named fields
        /// distinctly, narrows them by strQuery, lets the caller add ordering, then pages from
        /// startRow for noOfRows rows. Rows for which processRecord returns null are dropped, while
        /// total is taken from the paging query rather than from the rows kept.
        /// </summary>
        private object DoQuery(string tableRef, string[] fields, Action<DataLayer.ObjectQuery> customizeQuery,
                             Func<DataLayer.Record, object> processRecord, int startRow, int noOfRows,string strQuery)
        {
            var sessionContext = new SessionContext(_httpContextCore);
            using (var connection = new DataLayer.Connection(sessionContext))
            {
                DataLayer.ObjectQuery q = new DataLayer.ObjectQuery(sessionContext)
                {
                    Connection = connection,
                    Distinct = true
                };
                var tr = q.AddTable(tableRef);
                q.AddFields(tableRef, fields);
                // Searching uses the full-text index when the table has one and free-text matching
                // otherwise. An empty strQuery adds no condition.
                if (!string.IsNullOrEmpty(strQuery))
                {
                    if (tr.Table.FullTextSearchIndex != null)
                    {
                        DataLayer.SearchConditionParser.MakeFullTextQuery(strQuery, tableRef, sessionContext, String.Empty, q, q.FirstTable);
                    }
                    else
                    {
                        DataLayer.SearchConditionParser.MakeFreeTextQuery(strQuery, tableRef, sessionContext, q, q.FirstTable);
                    }
                }
                // Called after the search conditions are added and before paging, so ordering
                // added by the caller applies to the paged result.
                customizeQuery(q);
                var pageQuery = q.BuildPagingQuery(new DataLayer.PaginationStruct
                {
                    PaginationRowBegin = startRow,
                    PaginationNumberOfRows = noOfRows
                });
                var total = pageQuery.TotalRows;
                var rows = new List<object>();
                foreach (var r in pageQuery)
                {
                    var o = processRecord(r);
                    if (o != null)
                    {
                        rows.Add(o);
                    }
                }
                return new { total, success = true, data = rows };
            }
        }

        /// <summary>
        /// Decides which fields the grid read fetches and which column definitions describe them.
        /// With allowUpdates every field of the table is fetched; otherwise it fetches the grid's
        /// columns plus id-like, display, Employee-specific and client-required fields. Source
        /// fields of autofill rules whose targets are displayed columns are added in both cases.
        /// Returns the writable table definition, and throws on a missing table name, an unknown
        /// table, or a grid name that yields no columns.
        /// </summary>
        private MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData GetColumnsAndFieldsForQuery(AppSetupWizardCrudRequest requestObj, SessionContext sessionContext,
         bool includeColumnMeta,
         bool bAllowUpdates,
          out List<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData> lstRequiredFieldDefs,
         out List<MetaDataDefinition.Revisions.R1.GridColumnMetaData> lstRequiredColumnMetaData)         
        {
            string strTableName;
            string strGridName;

            ExtractTabelAndGrid(requestObj.read, out strTableName, out strGridName);

            if (string.IsNullOrEmpty(strTableName))
            {
                throw new Exception(S._S("Missing/incorrect arguments for table"));
            }

            MetaDataDefinition.Revisions.R1.TableMetaData tableDef = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(strTableName, sessionContext);

            if (tableDef == null)
            {
                throw new Exception(S._S("Unable to retrieve the table definition"));
            }

            lstRequiredFieldDefs = new List<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData>();
            lstRequiredColumnMetaData = new List<MetaDataDefinition.Revisions.R1.GridColumnMetaData>();

            if (bAllowUpdates)
            { 
                lstRequiredFieldDefs.AddRange(tableDef.Fields.Values);

                HashSet<string> liveFields = new HashSet<string>();
                // For updatable grids, each validated field gets its Condition filled from the
                // derived field validation table. This writes onto the validation entries of the
                // table definition fetched above. The reply's validatedFields therefore carries
                // the conditions, and GenerateQuerMetaData embeds no small list for a field that
                // has one.
                foreach (var validation in tableDef.ValidatedFields.Values)
                {
                    var validFieldTable = DataLayer.MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validation, sessionContext);
                    validation.Condition = (MetaDataDefinition.Revisions.R1.ExpressionMetaData)validFieldTable.Condition;
                }
            }

            if (!string.IsNullOrEmpty(strGridName))
            {
                var gridMetaData = SaaS.WebUI.Services.DesignerController.GetGridMetaData(strGridName, sessionContext);
                if (gridMetaData == null || gridMetaData.Columns == null)
                {
                    throw new Exception(S._S("Missing/incorrect list meta data"));
                }

                lstRequiredColumnMetaData.AddRange(gridMetaData.Columns);

                if (!bAllowUpdates)
                {
                    // Without allowUpdates, the fetched fields follow the grid's column order. A
                    // column whose FieldRef matches no field adds nothing.
                    lstRequiredFieldDefs.AddRange(gridMetaData.Columns.SelectMany(gridColMeta => tableDef.Fields.Values.Where(fldDef => fldDef.FieldName.Equals(gridColMeta.FieldRef))));
                }
            }

            if (!bAllowUpdates)
            {
                // 'id' and 'RecId' are requested by name; any name that FindObjectField does not
                // resolve is skipped further down.
                List<string> otherFields = new List<string>() { "id", "RecId" };
                if (!string.IsNullOrEmpty(tableDef.DisplayFieldRef) && !otherFields.Contains(tableDef.DisplayFieldRef))
                {
                    otherFields.Add(tableDef.DisplayFieldRef);
                }

                // Any table name containing 'Employee' also gets LoginID and PrimaryEmail. The
                // check is a case-sensitive substring test.
                if (strTableName.Contains("Employee"))
                {
                    if (!otherFields.Contains("LoginID"))
                    {
                        otherFields.Add("LoginID");
                    }
                    if (!otherFields.Contains("PrimaryEmail"))
                    {
                        otherFields.Add("PrimaryEmail");
                    }
                }
                // requiredFields is read dynamically, and each entry is compared as a string;
                // names already collected are not added twice.
                if (requestObj.read.ContainsKey("requiredFields"))
                {
                    dynamic requiredFields = requestObj.read["requiredFields"];

                    if (requiredFields != null)
                    {
                        foreach (var requiredField in requiredFields)
                        {
                            if (!otherFields.Contains(requiredField))
                            {
                                otherFields.Add(requiredField);
                            }
                        }
                    }
                }

                if (otherFields.Count > 0)
                {
                    foreach (var fieldName in otherFields)
                    {
                        if (!string.IsNullOrEmpty(fieldName))
                        {
                            var fieldMeta = DataLayer.TableExtension.FindObjectField(tableDef, fieldName);
                            // Contains compares field metadata objects, so a field already added
                            // from the grid columns is not added a second time.
                            if (fieldMeta != null && !lstRequiredFieldDefs.Contains(fieldMeta))
                            {
                                lstRequiredFieldDefs.Add(fieldMeta);
                            }
                        }
                    }
                }
            }

            // extraFields snapshots the field list before the autofill fields are added, so
            // synthesized columns cover only the fields gathered so far. When columns are
            // synthesized, the column list is still empty during the autofill loop, so that loop
            // adds nothing.
            var extraFields = new List<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData>();
            if (includeColumnMeta && lstRequiredColumnMetaData.Count == 0)
            {
                extraFields.AddRange(lstRequiredFieldDefs);
            }


            var rules = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.RuleMetaData>(tableDef.TableRef, sessionContext);

            // AutoFill maps a source field to the fields it fills. For example, a rule where
            // Customer fills Phone, with Phone shown as a column, adds Customer plus the fields
            // named by Customer's LinkIdFieldRef and LinkCategoryFieldRef.
            if (rules != null && rules.AutoFill != null)
            {
                foreach (var autofillFieldRules in rules.AutoFill)
                {
                    string autofillFromFieldRef = autofillFieldRules.Key;
                    foreach (var autoFills in autofillFieldRules.Value)
                    {
                        string autoFillFieldName = autoFills.Key;
                        if (lstRequiredColumnMetaData.Exists(item => item.FieldRef.Equals(autoFillFieldName)))
                        {
                            var autoFillFrmFieldMeta = DataLayer.TableExtension.FindObjectField(tableDef, autofillFromFieldRef);
                            if (autoFillFrmFieldMeta != null && autoFillFrmFieldMeta.Link != null)
                            {
                                //add autofill field values in the data fetch
                                var linkTableIdFieldMeta = DataLayer.TableExtension.FindObjectField(tableDef, autoFillFrmFieldMeta.Link.LinkIdFieldRef);
                                var linkTableCategoryFieldMeta = DataLayer.TableExtension.FindObjectField(tableDef, autoFillFrmFieldMeta.Link.LinkCategoryFieldRef);
                                if (!lstRequiredFieldDefs.Contains(linkTableIdFieldMeta))
                                {
                                    lstRequiredFieldDefs.Add(linkTableIdFieldMeta);
                                }
                                if (!lstRequiredFieldDefs.Contains(linkTableCategoryFieldMeta))
                                {
                                    lstRequiredFieldDefs.Add(linkTableCategoryFieldMeta);
                                }
                                if (!lstRequiredFieldDefs.Contains(autoFillFrmFieldMeta))
                                {
                                    lstRequiredFieldDefs.Add(autoFillFrmFieldMeta);
                                }
                            }
                        }
                    }
                }
            }

            if (extraFields.Count > 0)
            {
                List<MetaDataDefinition.Revisions.R1.GridColumnMetaData> extraColumnMetaData = new List<MetaDataDefinition.Revisions.R1.GridColumnMetaData>();
                extraFields.ForEach(fldDef =>
                {
                    // Synthesized columns use the field name as FieldRef and the field's display
                    // name as header.
                    extraColumnMetaData.Add(new MetaDataDefinition.Revisions.R1.GridColumnMetaData { FieldRef = fldDef.FieldName, Header = fldDef.DisplayName });
                });
                lstRequiredColumnMetaData.AddRange(extraColumnMetaData);
            }
            return tableDef;
        }

        /// <summary>
        /// Runs the grid read and shapes the reply as a dictionary: 'total' (query path only),
        /// 'success', 'id' naming the record id field, 'data' only when at least one record came
        /// back, and 'metaData' when requested. The field list must be non-empty, and with
        /// includeMetaData the column list too; otherwise the method throws before touching the
        /// database.
        /// </summary>
        private object DoQuery(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableDef, List<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData> fields, List<SortParams> sortFields, List<FilterParams> filterFields, IEnumerable<MetaDataDefinition.Revisions.R1.GridColumnMetaData> columnsMetaData,
                int startRow, int noOfRows, string strQuery, 
                string parentTableName, string parentRecordId, string relTag,
                bool includeMetaData, bool binculdeValidationMetaData, bool binculdeSmallValidationLists,
                object[] relationshipMetas, HEAT.Form.FormServiceController.FormValidationList formValidationList, bool inculdeLinkMetaData)
        {
            if (tableDef == null)
            {
                throw new Exception(S._S("Unable to do a query missing table definition"));
            }
            if (fields == null || fields.Count == 0)
            {
                throw new Exception(S._S("Unable to do a query no fields found"));
            }

            if (includeMetaData)
            {
                if (columnsMetaData == null || columnsMetaData.Count() == 0)
                {
                    throw new Exception(S._S("Unable to do a query, no columns found"));
                }
            }

            SessionContext sessionContext = new SessionContext(_httpContextCore);
          var rules = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.RuleMetaData>(tableDef.TableRef, sessionContext);

            // The id field is looked up as 'RecId', then 'RecID', then 'LogEntryId'. A table with
            // none of these cannot be read through this method.
            var recIdField = DataLayer.TableExtension.FindObjectField(tableDef, "RecId");
            if (recIdField == null)
            {
                recIdField = DataLayer.TableExtension.FindObjectField(tableDef, "RecID");
            }

            if (recIdField == null)
            {
                recIdField = DataLayer.TableExtension.FindObjectField(tableDef, "LogEntryId");
            }

            if (recIdField == null)
            {
                throw new Exception(S._S("Unable to retrieve the RecID for table definition: " + tableDef.TableName));
            }

            // Compares the language pack of a fresh SessionContext with the inherited session's
            // default pack. When they differ, each record also gets untranslated values under
            // NAME_PUREVALUES, and the metadata lists that key as an object field.
            bool fetchPureValues = (sessionContext.LanguagePack() != this.SessionContext.DefaultLanguagePack());

            using (var connection = new DataLayer.Connection(sessionContext))
            {
                Dictionary<string, object> retObj = new Dictionary<string, object>();

 
                List<object> recordsArray = null;

                if (formValidationList == null)
                {
                    // Sorting, filtering, search, paging and narrowing by parent relationship are
                    // all handed to CreateCrudBoQuery; this method only reads the rows it returns.
                    DataLayer.PagingQuery pageQuery = CreateCrudBoQuery(tableDef, fields, sortFields, filterFields, startRow, noOfRows,
                                        strQuery, parentTableName, parentRecordId,relTag, connection, sessionContext);

                    retObj["total"] = pageQuery.TotalRows;
                
                    foreach (var r in pageQuery)
                    {
                        var recordDict = new Dictionary<string, object>();
                        var pureValues = new SerializableDictionary<string, object>();
                        fields.ForEach(fld =>
                        {
                            // Non-null DBDateTime values are converted by passing a zero Time to
                            // ToDateTime before being stored. Null values go through the plain
                            // branch and are stored as null.
                            if (fld.DataType == MetaDataDefinition.DBDataType.DBDateTime && r.of[tableDef.TableRef, fld.FieldName].GetValue() != null)
                            {
                                DataLayer.Date dt = (DataLayer.Date)r.of[tableDef.TableRef, fld.FieldName].GetValue();
                                recordDict.Add(fld.FieldName, dt.ToDateTime(new DataLayer.Time(0, 0, 0)));
                            }
                            else
                            {
                                recordDict.Add(fld.FieldName, r.of[tableDef.TableRef, fld.FieldName].GetValue());
                                if (fetchPureValues)
                                {
                                     // Pure values are read from original_of instead of of, and
                                     // only for localizable fields or fields the record holds no
                                     // definition for.
                                     if ( fld.IsLocalizable || r.of[tableDef.TableRef, fld.FieldName].GetFieldDef() == null )
                                    {
                                        pureValues.Add(fld.FieldName, r.original_of[tableDef.TableRef, fld.FieldName].GetValue());                             
                                    }
                                }
                            }
                        });

                        if (fetchPureValues && pureValues.Count > 0)
                        {
                            recordDict.Add(NAME_PUREVALUES, pureValues);
                        }

                        // recordsArray stays null until the first row arrives, which is why 'data'
                        // is left out of the reply for empty results.
                        recordsArray = recordsArray ?? new List<object>();
                        recordsArray.Add(recordDict);
                    }

                }
                else
                {
                    // When a form validation list is given, the table query is skipped and the
                    // rows come from the first entry of the FormService result. Its FieldMap turns
                    // each positional row into a name-to-value dictionary. 'total' is not set on
                    // this path.
                    SaaS.WebUI.Services.FormService fs = new WebUI.Services.FormService(_httpContextCore);
                    var validationDataRes = fs.GetFormValidationListData(formValidationList);
                    var validationData = (List<object[]>)validationDataRes.First().Value.Data;

                    var currentFieldMap = validationDataRes.First().Value.FieldMap;
                    foreach (var dRecord in validationData)
                    {
                        var rec = new Dictionary<string, object>();
                        foreach (KeyValuePair<string, int> fieldMapPair in (validationDataRes.First().Value.FieldMap))
                        {
                            rec.Add(fieldMapPair.Key, dRecord[fieldMapPair.Value]);
                        }
                
                        // On this path the pure values entry is simply the row element at index 3,
                        // not a per-field collection.
                        if (fetchPureValues)
                        {
                            rec.Add(NAME_PUREVALUES, dRecord[3]);
                        }

                        recordsArray = recordsArray ?? new List<object>();
                        recordsArray.Add(rec);
                    }
                }

                if (includeMetaData)
                {
                    var fieldMetaList = new List<object>();
                    var relMetaList = new List<object>();
                    GenerateQuerMetaData(tableDef, fields, columnsMetaData, binculdeValidationMetaData, binculdeSmallValidationLists,
                        relationshipMetas, rules, fieldMetaList, relMetaList, inculdeLinkMetaData);

                    if (fetchPureValues)
                    {
                        var pureMetaData = new Dictionary<string, object>();
                        pureMetaData.Add("name", NAME_PUREVALUES);
                        pureMetaData.Add("type", "object");
                        fieldMetaList.Add(pureMetaData);
                    }

                    // validatedFields exposes the table's validation entries, including any
                    // Condition that GetColumnsAndFieldsForQuery filled in.
                    retObj["metaData"] = new { fields = fieldMetaList, columns = columnsMetaData, relationships = relMetaList, validatedFields = tableDef.ValidatedFields };
                }

                retObj["success"] = true;
                retObj["id"] = recIdField != null ? recIdField.FieldName : null;
                if (recordsArray != null && recordsArray.Count > 0)
                {
                    retObj["data"] = recordsArray;
                }
                return retObj;
            }
        }

        /// <summary>
        /// Produces one metadata dictionary per field and, for each requested relationship name,
        /// one relationship description. Results are appended to the two lists passed in.
        /// </summary>
        private void GenerateQuerMetaData(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableDef, List<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData> fields, IEnumerable<MetaDataDefinition.Revisions.R1.GridColumnMetaData> columnsMetaData,
                                         bool binculdeValidationMetaData, bool binculdeSmallValidationLists, 
                                        object[] relationshipMetas, MetaDataDefinition.Revisions.R1.RuleMetaData rules, List<object> fieldMetaList, List<object> relMetaList, bool inculdeLinkMetaData)
        {
            fields.ForEach(fld =>
            {
                // Maps the storage type to a client type name: the two boolean types and Object
                // give 'bool', double gives 'float', the four integer sizes give 'int', the three
                // date kinds give 'date', and everything else gives 'string'.
                string decType = "string";
                switch (fld.DataType)
                {
                    case MetaDataDefinition.DBDataType.BitBoolean:
                    case MetaDataDefinition.DBDataType.DBBoolean:
                    case MetaDataDefinition.DBDataType.Object:
                        decType = "bool";
                        break;
                    case MetaDataDefinition.DBDataType.DBDouble:
                        decType = "float";
                        break;
                    case MetaDataDefinition.DBDataType.DBInt:
                    case MetaDataDefinition.DBDataType.DBLong:
                    case MetaDataDefinition.DBDataType.DBShort:
                    case MetaDataDefinition.DBDataType.DBByte:
                        decType = "int";
                        break;
                    case MetaDataDefinition.DBDataType.DBDate:
                    case MetaDataDefinition.DBDataType.DBDateTime:
                    case MetaDataDefinition.DBDataType.DBDateTimeTimeZone:
                        decType = "date";
                        break;
                    default:
                        decType = "string";
                        break;
                }

                dynamic validationMetaDataExtra = null;
                // Validation metadata is attached only when it was requested, the field is
                // validated, and the field is also one of the columns. Validated fields outside
                // the column list get none.
                if (binculdeValidationMetaData && tableDef.ValidatedFields != null && tableDef.ValidatedFields.ContainsKey(fld.FieldName) && columnsMetaData.ToList().FindIndex(item => item.FieldRef.Equals(fld.FieldName)) >= 0)
                {
                    var validation = tableDef.ValidatedFields[fld.FieldName];
                    if (validation != null)
                    {
                        var validator = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validation.ValidatorRef, this.SessionContext);
                        if (validator != null)
                        {
                            validationMetaDataExtra = new ExpandoObject();

                            validationMetaDataExtra.validatedFieldMetaData = validation;
                            validationMetaDataExtra.validationListDefinition = validator;

                            // A list is embedded only when small lists were asked for, the
                            // validation has no condition, and the returned container's More flag
                            // is false.
                            if ( binculdeSmallValidationLists && (tableDef.ValidatedFields[fld.FieldName].Condition == null))
                            {

                                var validData = GetValidationData(tableDef.TableRef, fld.FieldName);
                                if (validData.Count > 0)
                                {
                                    var validationList = validData.First() as DataLayer.ValidationListClientDataContainer;
                                    if (validationList != null && !validationList.More)
                                    {
                                        validationMetaDataExtra.validData = validationList;
                                    }
                                }
                            }
                        }

                    }

                }
                //extra info in the column headers for columns 
                dynamic extraMeta = new ExpandoObject();
                // absolutelyRequired is always false here. Fields filled by an autofill rule get
                // absolutelyReadOnly true and persist false.
                extraMeta.absolutelyRequired = false;
                extraMeta.absolutelyReadOnly = false;
                if (rules != null && IsFieldAutofilled(rules.AutoFill, fld.FieldName))
                {
                    extraMeta.persist = false;
                    extraMeta.absolutelyReadOnly = true;
                }
                extraMeta.name = fld.FieldName;
                extraMeta.numberScale = fld.Scale;
                // Link fields get persist false. When link metadata is requested, the entry also
                // names the linked table's RecId field as the stored field and its display field
                // as the shown one.
                if (fld.Link != null)
                {
                    extraMeta.persist = false;
                    if (inculdeLinkMetaData)
                    {
                        var linkTable = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(fld.Link.LinkTableRef, this.SessionContext);
                        if (linkTable != null)
                        {
                            extraMeta.linkMeta = new Dictionary<string, object>();
                            extraMeta.linkMeta["linkTableStoreField"] = DataLayer.TableExtension.FindObjectField(linkTable, "RecId").FieldName;
                            extraMeta.linkMeta["linkTableDisplayField"] = linkTable.DisplayFieldRef;
                            extraMeta.linkMeta["link"] = fld.Link;
                        }
                    }
                }

                extraMeta.type = decType;
                if (decType == "date")
                {
                    // Date fields are labelled with dateFormat 'MS'. On save, GeneraSaveDataValues
                    // accepts the matching '\/Date(ms)\/' strings.
                    extraMeta.dateFormat = "MS";
                }

                if (validationMetaDataExtra != null)
                {
                    // ExpandoObjects are flattened into plain dictionaries before being added, for
                    // both the validation block and the field entry.
                    extraMeta.ValidationMeta = ((IDictionary<String, Object>)validationMetaDataExtra).ToDictionary(x => x.Key, x => x.Value);
                }

                fieldMetaList.Add(((IDictionary<String, Object>)extraMeta).ToDictionary(x => x.Key, x => x.Value));
            });

            // Relationship names are matched against each relationship's DesignerName, and if
            // several match, the last one seen wins. A match is reported only when
            // GetRelatedTableRefs also knows its ref; names that match nothing are skipped without
            // error.
            if (relationshipMetas != null && relationshipMetas.Length > 0)
            {
                foreach (string strRelName in relationshipMetas)
                {
                    MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData foundRelationshipMeta = null;
                    string strRelationshipMetaRef = null;
                    foreach (var relMetaKvp in tableDef.Relationships)
                    {
                        if (relMetaKvp.Value.DesignerName.Equals(strRelName))
                        {
                            foundRelationshipMeta = relMetaKvp.Value;
                            strRelationshipMetaRef = relMetaKvp.Key;
                        }
                    }

                    if (foundRelationshipMeta != null)
                    {
                        var relationshipTableRefs = DataLayer.TableExtension.GetRelatedTableRefs(tableDef); //returns kvp - where key is relationship meta ref and value is relateed table ref
                        if (relationshipTableRefs != null && relationshipTableRefs.ContainsKey(strRelationshipMetaRef))
                        {
                            relMetaList.Add(
                            new
                            {
                                name = foundRelationshipMeta.DesignerName,
                                tableReferenceName = tableDef.TableRef,
                                realtedTableRef = relationshipTableRefs[strRelationshipMetaRef],
                                binding = Enum.GetName(typeof(MetaDataDefinition.Revisions.R1.RelationshipBinding), foundRelationshipMeta.Binding),
                                dataType = foundRelationshipMeta.Tag,
                                relationshipMetadataRef = strRelationshipMetaRef
                            });
                        }
                    }
                }
            }
        }
               

        /// <summary>
        /// The outer keys are source fields and the inner keys are the fields they fill. A field
        /// counts as autofilled when it is the target of any rule, whatever the source. Null rules
        /// give false.
        /// </summary>
        private bool IsFieldAutofilled(Dictionary<string, Dictionary<string, MetaDataDefinition.Revisions.R1.AutoFillRule>> autoFillrules, string strFieldName)
        {
            if (autoFillrules != null)
            {
                foreach (var autofillFieldRules in autoFillrules)
                {
                    string autofillFromFieldRef = autofillFieldRules.Key;
                    foreach (var autoFills in autofillFieldRules.Value)
                    {
                        string fillField = autoFills.Key;
                        if (strFieldName.Equals(fillField))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one SaveDataItem map from the action's records and runs it through Save. Deletes
        /// go straight to DeleteObject, and other operations use SaveDataExecuteAction. Updates in
        /// a non-default language are followed by a second pass over localizable fields. A missing
        /// action or missing records returns saved false with 'Nothing to do'.
        /// </summary>
        private DataLayer.SaveAndActionResponse ProcessObjects(Dictionary<string, object> requestObjAction, string strOpertaion, SessionContext sessionContext)
        {

            var response = new DataLayer.SaveAndActionResponse();
            response.saved = false;
            if (requestObjAction == null)
            {
                response.AddError("Nothing to do");
                return response;
            }

            string strTableName;
            string strGridName;
            ExtractTabelAndGrid(requestObjAction, out strTableName, out strGridName);



            // 'records' may be a single dictionary or a list of them. When the key is absent, the
            // method falls through to the 'Nothing to do' response.
            dynamic records = requestObjAction.Keys.Contains("records") ? requestObjAction["records"] : null; 
            if (records != null)
            {
                var data = new SerializableDictionary<string, DataLayer.SaveDataItem>();
                if (records is Dictionary<string, object>)
                {
                    GenerateSaveData(strOpertaion, records, strTableName, data, sessionContext);
                }
                else
                {
                    // Each list element must be a Dictionary<string, object>; anything else makes
                    // the cast throw, and CrudBusinessObjects reports that as an error.
                    foreach (var item in records)
                    {
                        var updateDict = (Dictionary<string, object>)item;
                        GenerateSaveData(strOpertaion, updateDict, strTableName, data, sessionContext);
                    }
                }
                Save s = new Save(_httpContextCore);

                if (strOpertaion.Equals("delete"))
                {
                    return s.DeleteObject(data);
                }

                // Only updates in a non-default language re-save localized fields. The copies are
                // taken before the save runs, so the second pass works from the values as they
                // stood here.
                var syncLocalizedFields = (strOpertaion.Equals("update") && sessionContext.LanguagePack() != this.SessionContext.DefaultLanguagePack());
                //keep the original values
                List<DataLayer.SaveDataItem> copySaveDataItems = new List<DataLayer.SaveDataItem>();
                if (syncLocalizedFields)
                {
                    copySaveDataItems = CopySaveItems(data);
                }

                var saveRes = s.SaveDataExecuteAction(true, data, null, null);

                //sync all localized fields since they come in with default language pack
                if (syncLocalizedFields)
                {
                    // The localized pass runs only after a save with no errors. A failed save is
                    // returned without it.
                    if (saveRes.saved && (saveRes.errors == null || !saveRes.errors.HasErrors()))
                    {
                        UpdateLocalizedFields(copySaveDataItems, sessionContext);
                    }
                }

                return saveRes;

            }

            response.AddError("Nothing to do");

            return response;
        }
        #region updator methods
        /// <summary>
        /// Turns one record into a SaveDataItem keyed by its id, and adds items for any nested
        /// relationship records. fullDict keeps the outer dictionary, which is read for the
        /// localization keys. A record whose only content is its id adds no item of its own, but
        /// its relationships are still processed.
        /// </summary>
        private void GenerateSaveData(string strOperation, Dictionary<string, object> updateDict, string strTable, SerializableDictionary<string, DataLayer.SaveDataItem> data, SessionContext sessionContext)
        {
            Dictionary<string, object> fullDict = updateDict;
            //in case of record insert there is a double nesting of records that is being handled in the below two lines
            if (updateDict.ContainsKey("data") && updateDict["data"].GetType() == typeof(Dictionary<string, object>))
            {
                updateDict = (Dictionary<string, object>)updateDict["data"];
            }

            // The id is the first key equal to 'id' or 'recid', ignoring case. It must be a
            // non-empty string, or the record is rejected with an exception. The key is then
            // removed so it is not saved as a field value.
            var idValueKvp = updateDict.FirstOrDefault(item => item.Key.Equals("id", StringComparison.CurrentCultureIgnoreCase) || item.Key.Equals("recid", StringComparison.CurrentCultureIgnoreCase));
            string strRecId = idValueKvp.Value as string;
            if (string.IsNullOrEmpty(strRecId))
            {
                throw new Exception("Unable to find Record Id field");
            }

            updateDict.Remove(idValueKvp.Key);

            var saveDataItem = new DataLayer.SaveDataItem()
            {
                op = strOperation,
                objectId = strRecId,
                objectType = strTable,
                forceAutoFill = new SerializableDictionary<string, bool>(),
                values = new SerializableDictionary<string, object>(),
                pureOriginalValues = new SerializableDictionary<string, object>(),
                originalValues = new SerializableDictionary<string, object>()
            };

            GeneraSaveDataValues(updateDict, saveDataItem);

            // The localization copy runs only for items that get added. It reads fullDict, the
            // outer record, not the nested 'data' dictionary.
            if (saveDataItem.values != null && saveDataItem.values.Count > 0)
            {
                if (sessionContext.LanguagePack() != this.SessionContext.DefaultLanguagePack())
                {
                    ProcessSaveDataForLocalizable(fullDict, saveDataItem, sessionContext);
                }
                data.Add(strRecId, saveDataItem);
            }

            //deal with relationships
            GenerateSaveDataForRelationships(updateDict, strTable, data, strRecId);
        }

        /// <summary>
        /// Copies each non-null value into the item, converting date strings, and marks each one
        /// for forced autofill. Order positions for '_valid' fields are assigned at the end.
        /// </summary>
        private void GeneraSaveDataValues(Dictionary<string, object> updateDict, DataLayer.SaveDataItem saveDataItem)
        {
            //add these values in the data to be updated
            foreach (var fieldKey in updateDict.Keys)
            {
                object value = updateDict[fieldKey];

                if (value != null)
                {
                    string strVal = value as string;
                    // A value such as '\/Date(86400000)\/' becomes 86400000 × 10000 ticks after
                    // 1970-01-01 UTC, which is 1970-01-02 00:00 UTC. Any text between the
                    // parentheses that long.Parse cannot read, such as a trailing offset, throws.
                    if (!string.IsNullOrEmpty(strVal) && strVal.StartsWith("\\/Date(") && strVal.EndsWith(")\\/"))
                    {
                        string strTicks = strVal.Substring("\\/Date(".Length, strVal.Length - ("\\/Date(".Length) - (")\\/".Length));
                        value = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(long.Parse(strTicks) * 10000);
                    }
                    // On insert, empty strings are left out of values so the new record does not
                    // receive them as explicit empties.
                    if (!(saveDataItem.op == "insert" && value is string && string.IsNullOrEmpty((string)value)))
                    {
                        saveDataItem.values.Add(fieldKey, value);
                    }

                    // forceAutoFill is set for every non-null key, including the empty strings
                    // skipped on insert.
                    saveDataItem.forceAutoFill.Add(fieldKey, true);
                }
            }
            OrderValidationRefFieldsToEnd(saveDataItem);

            // After this line, originalValues and values are the same dictionary object, unless
            // ProcessSaveDataForLocalizable later replaces originalValues.
            saveDataItem.originalValues = saveDataItem.values;
        }

        /// <summary>
        /// Walks updateDict['relationships'], an array of {relTag, targetName, operations}, where
        /// operations maps an op name such as insert, update or delete to an array of records. Each
        /// record with a non-empty RecId becomes an item linked to its master by masterObjectId,
        /// masterObjectType and relationshipTag. The method then recurses into that record's own
        /// relationships, so nesting can go to any depth.
        /// </summary>
        private void GenerateSaveDataForRelationships(Dictionary<string, object> updateDict, string strTable, SerializableDictionary<string, DataLayer.SaveDataItem> data, string strRecID)
        {
            Action<string, string, string, List<object>> handlers = (op, strRelTag, strTargetName, records) =>
            {
                if (!string.IsNullOrEmpty(op) && records != null && records.Count > 0)
                {
                    foreach (Dictionary<string, object> record in records)
                    {
                        if (record.ContainsKey("RecId"))
                        {
                            string strRecordId = record["RecId"] as string;
                            if (!string.IsNullOrEmpty(strRecordId))
                            {
                                var saveDataItem = new DataLayer.SaveDataItem()
                                {
                                    op = op,
                                    masterObjectId = strRecID,
                                    masterObjectType = strTable,
                                    relationshipTag = strRelTag,
                                    objectId = strRecordId,
                                    objectType = strTargetName,
                                    forceAutoFill = new SerializableDictionary<string, bool>(),
                                    values = new SerializableDictionary<string, object>(),
                                    originalValues = new SerializableDictionary<string, object>(),
                                    pureOriginalValues = new SerializableDictionary<string, object>()
                                };
                                // The copy without 'relationships' keeps nested arrays out of the
                                // field values. RecId stays in the copy, so it is passed to
                                // GeneraSaveDataValues like any other key.
                                var nestedUpdateDict = new Dictionary<string, object>(record);
                                nestedUpdateDict.Remove("relationships");
                                if (nestedUpdateDict.Count > 0)
                                {
                                    GeneraSaveDataValues(nestedUpdateDict, saveDataItem);
                                }

                                data.Add(strRecordId, saveDataItem);
                                GenerateSaveDataForRelationships(record, strTargetName, data, strRecordId);
                            }
                        }
                    }
                }
            };

            if (updateDict.ContainsKey("relationships"))
            {
                foreach (var nestedRel in new List<object>((object[])updateDict["relationships"]))
                {
                    var dictRelAction = (Dictionary<string, object>)nestedRel;

                    string strRelTag = (string)GetDictValue(dictRelAction, "relTag", string.Empty);
                    string strtargetName = (string)GetDictValue(dictRelAction, "targetName", string.Empty);
                    Dictionary<string, object> dictAction = (Dictionary<string, object>)GetDictValue(dictRelAction, "operations", null);

                    if (dictAction != null && dictAction.Count > 0)
                    {
                        // A relationship needs a tag or a target name; when both are empty, its
                        // operations are ignored.
                        if (!string.IsNullOrEmpty(strRelTag) || !string.IsNullOrEmpty(strtargetName))
                        {
                            foreach (var op in dictAction.Keys) //these will be insert, update or delete 
                            {
                                // Each operation's records must be an object array, or the cast
                                // throws. The op key becomes the op of every item created from
                                // those records.
                                handlers(op, strRelTag, strtargetName, new List<object>((object[])dictAction[op]));
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Copies the client's pureValues, pureOriginalValues and originalValues from the outer
        /// record onto the item. A provided originalValues replaces the alias to values set by
        /// GeneraSaveDataValues; absent keys leave the item as it was.
        /// </summary>
        private void ProcessSaveDataForLocalizable(Dictionary<string, object> record, DataLayer.SaveDataItem saveItem, SessionContext sessionContext)
        {
            var pureValues = (Dictionary<string, object>)GetDictValue(record, NAME_PUREVALUES, null);
            if (pureValues != null)
            {
                var pv = new SerializableDictionary<string, object>(pureValues);
                saveItem.pureValues = pv;
            }

            var pureOriginalValues = (Dictionary<string, object>)GetDictValue(record, "pureOriginalValues", null);
            if (pureOriginalValues != null)
            {
                var pureOriginalValuesSer = new SerializableDictionary<string, object>(pureOriginalValues);
                saveItem.pureOriginalValues = pureOriginalValuesSer;
            }

            var originalValues = (Dictionary<string, object>)GetDictValue(record, "originalValues", null);
            if (originalValues != null)
            {
                var originalValuesSer = new SerializableDictionary<string, object>(originalValues);
                saveItem.originalValues = originalValuesSer;
            }
        }

        /// <summary>
        /// For each saved item, writes every localizable field present in its values through
        /// AdminAPI.UpdateObjectField, tagged with the request's language pack. The values must be
        /// strings; the cast throws for anything else.
        /// </summary>
        protected void UpdateLocalizedFields(List<DataLayer.SaveDataItem> data, DataLayer.ISessionContext context)
        {

            foreach (var saveItem in data)
            {
                 var localizedFields = LocalizationController.FindLocalizableFieldsByTable(saveItem.objectType, context);
                 foreach (var localizedField in localizedFields)
                 {
                     if (saveItem.values.ContainsKey(localizedField))
                     {
                         var api = new AdminAPI(_httpContextCore);
                         var optionalObject = new SaaS.WebUI.Services.AdminAPI.LocalizedField(localizedField);
                         optionalObject.Language = context.LanguagePack();
                         api.UpdateObjectField(saveItem.objectType, saveItem.objectId, optionalObject, (string)saveItem.values[localizedField]);
                     }
                 }

            }

        }

        /// <summary>
        /// Makes new items holding only the object id, the type and a fresh values dictionary with
        /// the same entries. op, master and relationship data are not copied.
        /// </summary>
        protected List<DataLayer.SaveDataItem> CopySaveItems(SerializableDictionary<string, DataLayer.SaveDataItem> data)
        {
            var retList = new List<DataLayer.SaveDataItem>();
            foreach (var kp in data)
            {
                var newItem = new DataLayer.SaveDataItem();
                newItem.values = new SerializableDictionary<string, object>();
                foreach (var val in kp.Value.values)
                {
                    newItem.values.Add(val.Key, val.Value);
                }
                newItem.objectId = kp.Value.objectId;
                newItem.objectType = kp.Value.objectType;
                retList.Add(newItem);
            }
            return retList;
        }

        /// <summary>
        /// Gives valuesOrder positions to fields whose name ends in '_valid', in any case. Example:
        /// with 5 values of which 2 are companions, iBase = 5 - 2 - 1 = 2, so they get positions 2
        /// and 3. Other fields get no valuesOrder entry, and valuesOrder is replaced even when
        /// there are no companions.
        /// </summary>
        private void OrderValidationRefFieldsToEnd(DataLayer.SaveDataItem dataItem)
        {

            var validationFields = dataItem.values.Where(item => item.Key.ToLower().EndsWith("_valid")).ToDictionary(item => item.Key, item => item.Value);
            if (validationFields != null)
            {
                dataItem.valuesOrder = new SerializableDictionary<string, int>();
                int iBase = dataItem.values.Count - validationFields.Count - 1;
                foreach (var item in validationFields)
                {
                    dataItem.valuesOrder.Add(item.Key, iBase);
                    iBase++;
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds the validation object's form only when no form named strFormName exists. Starting
        /// from AdminAPI's new-form template for the table, it places one control per row, width
        /// 12, at column 0: the validation field first, then the object's other fields. It then
        /// saves through DesignerController.UpdateFormDef with 'add'. An existing form yields ok
        /// true and is left unchanged.
        /// </summary>
        private SaaS.WebUI.Services.UpdateDefResponse CreateForm(string strValidationBoName, SaaS.WebUI.Services.AdminAPI adminApi, string strTableRef, string strFormName, MetaDataDefinition.Revisions.R1.FieldMetaData fmValidationField, MetaDataDefinition.Revisions.R1.TableMetaData boMetaData)
        {
            if (DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IFormMetaData>(strFormName, new SessionContext(_httpContextCore)) == null)
            {
                var formDesData = adminApi.getnewform(strTableRef);
                formDesData.FormDef.FormMeta.Name = strFormName;
                formDesData.FormDef.FormMeta.Perspective = "(Base)";
                formDesData.FormDef.FormMeta.DisplayName = strFormName;


                int iRow = 0;
                Action<MetaDataDefinition.Revisions.R1.FieldMetaData> addFieldToForm = (fld =>
                {
                    // iRow is captured by the lambda and incremented on every call, so rows follow
                    // call order: 0 for the validation field, then 1, 2 and so on in Fields order.
                    var frmCellMetaData = new MetaDataDefinition.Revisions.R1.FormCellMetaData() { Row = iRow++, Column = 0, RowSpan = 1, ColSpan = 1 };
                    frmCellMetaData.ControlNames = new List<string>(new[] { fld.FieldName });
                    formDesData.FormDef.FormMeta.Cells.Add(frmCellMetaData);

                    // System fields become non-editable parameter controls; all other fields
                    // become editable inputs.
                    var formControlMetaData = new MetaDataDefinition.Revisions.R1.FormDataControlMetaData
                    {
                        Category = fld.System ? MetaDataDefinition.Revisions.R1.FormControlCategory.Param : MetaDataDefinition.Revisions.R1.FormControlCategory.Input,
                        FieldRef = fld.FieldName,
                        Searchable = false,
                        Editable = !fld.System,
                        LabelPos = MetaDataDefinition.Revisions.R1.FormControlLabelPos.Top,
                        Label = fld.DisplayName,
                        Name = fld.FieldName,
                        Width = 12,
                        Height = 1,
                        Visible = true
                    };

                    formDesData.FormDef.FormMeta.Controls.Add(fld.FieldName, formControlMetaData);
                });

                addFieldToForm(fmValidationField);
                boMetaData.Fields.ToList().ForEach(item =>
                {
                    // Compared by reference: the validation field is skipped when the Fields entry
                    // is the same object passed in, which avoids placing it twice.
                    if (item.Value != fmValidationField)
                    {
                        addFieldToForm(item.Value);
                    }
                });

                return DesignerController.UpdateFormDef(formDesData.FormDef, strValidationBoName, "add", this.SessionContext);
            }

            return new SaaS.WebUI.Services.UpdateDefResponse() { ok = true };
        }

        /// <summary>
        /// Returns the validation business object '&lt;name&gt;#' and its text field, creating
        /// whatever is missing. With no object, a new pure validation object is created with the
        /// default system fields plus the field. With the object but not the field, only the field
        /// is added through SaveBusinessObject. With both present, nothing is saved and Ok is
        /// returned. The length applies only to a newly built field.
        /// </summary>
        private DDLResult CreateValidationBusinessObject(string strValidationBoName, string strValidationFieldName, int iValidationFieldLength, out MetaDataDefinition.Revisions.R1.FieldMetaData fmValidationField, out MetaDataDefinition.Revisions.R1.TableMetaData boDef)
        {
            string strBoName = strValidationBoName + "#";
            string newFormName = strValidationBoName;
            fmValidationField = null;
            MetaDataDefinition.Revisions.R1.TableMetaData newBoDef = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(strBoName, new SessionContext(_httpContextCore));
            bool bBoExists = newBoDef != null;

            if (newBoDef == null)
            {
                newBoDef = new MetaDataDefinition.Revisions.R1.TableMetaData()
                {
                    DesignerName = strValidationBoName,
                    DisplayName = strValidationBoName,
                    TableName = strValidationBoName,
                    TableRef = strBoName,
                    PrimaryKeyFieldRef = "RecId",
                    SubtypeName = string.Empty,
                    PureValidationObject = true,
                    ModalForm = newFormName,
                    Fields = new Dictionary<string, MetaDataDefinition.Revisions.R1.FieldMetaData>()
                };
                // System fields are copied into new FieldMetaData objects instead of sharing the
                // objects returned by GetDefaultSystemFields.
                SaaS.WebUI.AdminUI.Controllers.CompositeTable.GetDefaultSystemFields(this.SessionContext).ToList()
                .ForEach(kvp =>
                {
                    var defField = new MetaDataDefinition.Revisions.R1.FieldMetaData()
                    {
                        FieldName = kvp.Value.FieldName,
                        DisplayName = kvp.Value.DisplayName,
                        Description = kvp.Value.Description,
                        DataType = kvp.Value.DataType,
                        Length = kvp.Value.Length,
                        Unique = kvp.Value.Unique,
                        Stored = kvp.Value.Stored,
                        HideFromUI = kvp.Value.HideFromUI,
                        Nullable = kvp.Value.Nullable,
                        CommonlySearched = kvp.Value.CommonlySearched,
                        System = kvp.Value.System
                    };
                    newBoDef.Fields.Add(kvp.Key, defField);
                });
            }
            else
            {
                // The key must exist and some field must also carry that FieldName. If the key
                // exists but no FieldName matches, the result is null and a new field is built
                // below.
                fmValidationField = (newBoDef.Fields.ContainsKey(strValidationFieldName) ) ? newBoDef.Fields.Where(item => item.Value.FieldName.Equals(strValidationFieldName)).FirstOrDefault().Value : null;            
            }

            boDef = newBoDef;
            if (fmValidationField == null)
            {
                fmValidationField = new MetaDataDefinition.Revisions.R1.FieldMetaData()
                {
                    FieldName = strValidationFieldName,
                    DisplayName = strValidationFieldName,
                    Description = strValidationFieldName,
                    DataType = MetaDataDefinition.DBDataType.Varchar,
                    Length = iValidationFieldLength,
                    Unique = false,
                    Stored = true,
                    HideFromUI = false,
                    Nullable = true,
                    CommonlySearched = true,
                    System = false
                };
                // For an existing object, the field is sent as new-field JSON and is not added to
                // newBoDef.Fields, so CreateForm places it once, ahead of the definition's own
                // fields.
                if (bBoExists)
                {
                    return BusinessObjectCtrl.SaveBusinessObject(this.SessionContext, newBoDef, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string> { JsonReadWrite.JsonObject.ObjectToJson(fmValidationField) }, newBoDef.LastModified, newBoDef.LastModified, false);
                }
                newBoDef.Fields.Add(strValidationFieldName, fmValidationField);
                // A new object is created from its full JSON with the field already inside; the
                // current time is passed as the last argument.
                return BusinessObjectCtrl.CreateBusinessObject(this.SessionContext, JsonReadWrite.JsonObject.ObjectToJson(boDef), new Dictionary<string, string>(), DateTime.Now);
            }

            return new DDLResult() { Ok = true};
        }

        /// <summary>
        /// Creates a distinct-value validation list over the field of '&lt;validation object&gt;#',
        /// using that field for display, stored value and ascending sort. The name starts as
        /// new-object name + validation-object name + 'PickList', and on a clash a counter is
        /// appended from 0 upward: 'AssetColorPickList', then 'AssetColorPickList0', then
        /// 'AssetColorPickList1'. Returns the Id of the inserted list.
        /// </summary>
        private string CreatePickList(string strNewFieldBoName, string strValidationBoName, MetaDataDefinition.Revisions.R1.FieldMetaData fmValidationField, SaaS.WebUI.Services.AdminAPI adminApi)
        {
            var strCategoryId = strNewFieldBoName + strValidationBoName + "PickList";
            var bGood = strCategoryId;
            var iCounter = 0;
            while ( DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(bGood, this.SessionContext) != null)
            {
                bGood = strCategoryId + iCounter.ToString(System.Globalization.CultureInfo.InvariantCulture);
                iCounter++;
            }

            MetaDataDefinition.Revisions.R1.ValidationListDefinition validationListDef = new MetaDataDefinition.Revisions.R1.ValidationListDefinition()
            {
                TableRef = strValidationBoName + "#",
                DisplayValue = new MetaDataDefinition.Revisions.R1.GridColumnMetaData { FieldRef = fmValidationField.FieldName, Header = string.Empty, Name = null },
                StoreValue = new MetaDataDefinition.Revisions.R1.GridColumnMetaData { FieldRef = fmValidationField.FieldName, Header = string.Empty, Name = null },
                SortField = new MetaDataDefinition.Revisions.R1.GridColumnMetaData { FieldRef = fmValidationField.FieldName, Header = string.Empty, Name = null },
                Sort = "asc",
                IsFrsOwned = false,
                Query = null,
                Translated = false,
                Source = MetaDataDefinition.Revisions.R1.ValidationListSource.Distinct,
                Name = bGood,
                DisplayName = bGood,
            };
            return adminApi.InsertValidationList(bGood, validationListDef).Id;
        }

        /// <summary>
        /// Reads paging values and flags from requestObj.read. Defaults are: start 0, limit and
        /// page Int16.MaxValue (32767), empty query, sort and filter, all flags false, and no form
        /// list. Values are unboxed with direct casts, so a number that arrives as another numeric
        /// type, or as a string, throws InvalidCastException instead of being converted.
        /// </summary>
        private void ExtractPageParams(AppSetupWizardCrudRequest requestObj, out int start, out int limit, out int page, out string query, out string sort, out string filter,
                out bool includeMetaData, out bool inculdeValidationMetaData, out bool inculdeSmallValidationLists, out bool bAllowUpdates, out object formValidationList, out bool inculdeLinkMetaData)
        {
            Dictionary<string, object> dict = null;
            if (requestObj != null && requestObj.read != null && requestObj.read.Count > 0)
            {
                dict = requestObj.read;
            }

            start = (int)GetDictValue(dict, "start", 0);
            limit = (int)GetDictValue(dict, "limit", (int)Int16.MaxValue);
            page = (int)GetDictValue(dict, "page", (int)Int16.MaxValue);
            query = (string)GetDictValue(dict, "query", string.Empty);
            sort = (string)GetDictValue(dict, "sort", String.Empty);
            filter = (string)GetDictValue(dict, "filter", String.Empty);
            inculdeValidationMetaData = (bool)GetDictValue(dict, "inculdeValidationMetaData", false);
            inculdeSmallValidationLists = (bool)GetDictValue(dict, "inculdeSmallValidationLists", false);
            includeMetaData = (bool)GetDictValue(dict, "includeMetaData", false);
            bAllowUpdates = (bool)GetDictValue(dict, "allowUpdates", false);
            formValidationList = GetDictValue(dict, "formValidationList", null);
            inculdeLinkMetaData = (bool)GetDictValue(dict, "inculdeLinkMetaData", false);
        }

        /// <summary>
        /// Both names default to empty strings when the dictionary, the key or the value is
        /// missing.
        /// </summary>
        private void ExtractTabelAndGrid(Dictionary<string, object> dict, out string strTableName, out string strGridName)
        {
            strTableName = (string)GetDictValue(dict, "tableName", string.Empty);
            strGridName = (string)GetDictValue(dict, "gridName", string.Empty);
        }

        /// <summary>
        /// JSON body for CrudBusinessObjects and the counter methods. CrudBusinessObjects honours
        /// read first, then update, create and destroy; GetCounterNumber uses read and
        /// SetCounterNumber uses update.
        /// </summary>
        public class AppSetupWizardCrudRequest
        {
            public Dictionary<string, object> read { get; set; }
            public Dictionary<string, object> create { get; set; }
            public Dictionary<string, object> update { get; set; }
            public Dictionary<string, object> destroy { get; set; }
        }

        /// <summary>
        /// One entry of the JSON array carried as a string in read['sort'].
        /// </summary>
        public class SortParams
        {
            public string property { get; set; }
            public string direction { get; set; }
        }

        /// <summary>
        /// One entry of the JSON array carried as a string in read['filter'].
        /// </summary>
        public class FilterParams
        {
            public string property { get; set; }
            public string value { get; set; }
        }

        public class FieldParams
        {
            public string name { get; set; }
            public string type { get; set; }
            public string originalIndex { get; set; }
        }

        /// <summary>
        /// Null-tolerant lookup: a null dictionary, a missing key and a null value all yield
        /// defaultValue, so a client that sends null gets the default.
        /// </summary>
        private object GetDictValue(Dictionary<string, object> dict, string strKey, object defaultValue)
        {
            if (dict == null || !dict.ContainsKey(strKey) || dict[strKey] == null)
            {
                return defaultValue;
            }
            return dict[strKey];
        }

        /// <summary>
        /// For each role, with the name taken from the first element of each entry, rewrites the
        /// 'layout' key of its 'Incident' workspace config and then of its 'Incidents' config
        /// fetched with the true flag. It finally sets the Incident business object's modal form.
        /// Any other layoutId leaves the layout values as they were, but the configs are still
        /// saved. Failures in the 'Incidents' step are ignored per role; any other failure ends the
        /// loop and returns its message, and roles already processed keep their changes.
        /// </summary>
        private object UpdateIncidentLayoutNameForAllRoles(string layoutId)
        {
            try
            {
                var controller = new AppDesignRoleController();
                var roleNames = controller.GetRoles(false, this.SessionContext);
                if (roleNames != null)
                {
                    foreach (var role in roleNames)
                    {
                        var roleName = role[0];
                        var workspaceConfig = UserInterfaceController.GetWorkspaceConfig(roleName, "Incident", false, this.SessionContext) as MetaDataDefinition.Revisions.R1.WorkspaceConfig;
                        if (workspaceConfig != null)
                        {
                            var conf = JsonReadWrite.JsonObject.JsonToDictionary(workspaceConfig.jsonConfig);
                            if (layoutId.Equals("helpdesk"))
                            {
                                conf["layout"] = "IncidentLayout.HelpDesk";
                            }
                            else if (layoutId.Equals("servicedesk"))
                            {
                                conf["layout"] = "IncidentLayout.ServiceDesk";
                            }

                            workspaceConfig.jsonConfig = JsonReadWrite.JsonObject.DictionaryToJson(conf);

                            UserInterfaceController.UpdateWorkspaceConfig(roleName, "Incident", workspaceConfig, false, this.SessionContext);
                        }

                        try
                        {
                            var workspaceConfigCollab = UserInterfaceController.GetWorkspaceConfig(roleName, "Incidents", true, this.SessionContext) as MetaDataDefinition.Revisions.R1.WorkspaceConfig;
                            if (workspaceConfigCollab != null)
                            {
                                var conf = JsonReadWrite.JsonObject.JsonToDictionary(workspaceConfigCollab.jsonConfig);
                                if (layoutId.Equals("helpdesk"))
                                {
                                    conf["layout"] = "Help Desk Incident Mobile Layout";
                                }
                                else if (layoutId.Equals("servicedesk"))
                                {
                                    conf["layout"] = "Incident Mobile Layout";
                                }

                                workspaceConfigCollab.jsonConfig = JsonReadWrite.JsonObject.DictionaryToJson(conf);

                                UserInterfaceController.UpdateWorkspaceConfig(roleName, "Incidents", workspaceConfigCollab, true, this.SessionContext);
                            }
                        }
                        catch (Exception) { }
                    }
                }

                var boIncident = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.TableMetaData>("Incident#", new SessionContext(_httpContextCore));
                if (boIncident != null)
                {
                    if (layoutId.Equals("helpdesk"))
                    {
                        boIncident.ModalForm = "Incident.DataEntry.HelpDesk";
                    }
                    else if (layoutId.Equals("servicedesk"))
                    {
                        boIncident.ModalForm = "Incident.DataEntry";
                    }

                    DataLayer.Meta.Writable.Update(boIncident, this.SessionContext);
                }
            }
            catch (Exception ex)
            {
                return new { success = false, errorMessage = ex.Message };
            }
            return new { success = true };
        }

        /// <summary>
        /// Returns the highest value of counterFiled in counterTableName, or zero when either name
        /// is empty or fails PLAIN_IDENTIFIER_PATTERN. The names are formatted into the query text
        /// as 'max(Field)', so only plain identifiers are accepted. The first row's first value is
        /// unboxed as decimal.
        /// </summary>
        private decimal GetMaxCounterNumber(DataLayer.IConnection conn, string counterName, string counterTableName, string counterFiled)
        {
            if (!string.IsNullOrEmpty(counterTableName) && !string.IsNullOrEmpty(counterFiled)
                && Regex.IsMatch(counterTableName, PLAIN_IDENTIFIER_PATTERN) && Regex.IsMatch(counterFiled, PLAIN_IDENTIFIER_PATTERN))
            {
                var q = new DataLayer.Query();
                q.Connection = conn;
                q.AddTable(counterTableName);
                q.AddFields(string.Format("max({0})", counterFiled));
                foreach (var r in q)
                {
                    return (decimal)r.tf[0].GetValue();
                }
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Loads the counter definition named by read['id'] from 'Frs_def_counters' and
        /// deserializes it. CurrentMaxValue is filled from the optional counterTable and
        /// counterField values. An unknown name throws ApplicationException.
        /// </summary>
        [WebMethod]
        public object  GetCounterNumber(AppSetupWizardCrudRequest requestObj)
        { 
            using (var conn = new DataLayer.Connection(this.SessionContext))
            {
                var q = new DataLayer.Query();
                q.Connection = conn;
                q.AddTable("Frs_def_counters");
                q.AddFields("Definition");
                // The name comparison is part of the where clause, so only the matching definition
                // row is read; the loop returns on the first row.
                q.AddWhere(r => r.tf["Name"] == requestObj.read["id"].ToString());
                foreach (var r in q)
                {
                    CounterDef counterDefinition = JsonReadWrite.JsonObject.JsonToObject<CounterDef>((string)r.tf["Definition"]);
                    string counterTableName = requestObj.read.ContainsKey("counterTable") ? Convert.ToString(requestObj.read["counterTable"]): null;
                    string counterFiled = requestObj.read.ContainsKey("counterField") ? Convert.ToString(requestObj.read["counterField"]) : null;
                    counterDefinition.CurrentMaxValue = GetMaxCounterNumber(conn, requestObj.read["id"].ToString(), counterTableName, counterFiled);
                    return new { result = counterDefinition };
                }
                throw new ApplicationException(S._S("Counter definition with Name \"{0}\" not found", requestObj.read["id"]));
            }
        }

        /// <summary>
        /// Takes the counter from update['records'], or from its nested 'data' dictionary. It
        /// writes the new InitialValue string into the stored counter definition, then resets the
        /// counter by name. A missing definition throws, and a missing InitialValue is saved as an
        /// empty string.
        /// </summary>
        [WebMethod]
        public DataLayer.SaveAndActionResponse SetCounterNumber(AppSetupWizardCrudRequest requestObj)
        {
            SessionAssert(500);
            AdminRightsAssert();

            dynamic counter = requestObj.update.ContainsKey("records") ? requestObj.update["records"] : null; 
            if (counter != null && counter.ContainsKey("data") && counter["data"].GetType() == typeof(Dictionary<string, object>))
            {
                counter = (Dictionary<string, object>)counter["data"];
            }
            if (counter == null)
            {
                throw new ApplicationException("Invalid request");
            }
            // The counter is located by its 'Name' value; a missing Name gives an empty id, which
            // ends in the not-found exception.
            string id = counter.ContainsKey("Name") ? counter["Name"] as string : "";
            var counterDef = DataLayer.Meta.Writable.Get<MetaDataDefinition.Revisions.R1.CounterMetaData>(id, this.SessionContext);
            if (counterDef == null)
            {
                throw new ApplicationException(S._S("Counter definition with Name \"{0}\" not found", id));
            }
            counterDef.InitialValue = counter.ContainsKey("InitialValue") ? counter["InitialValue"] as string : "";
            DataLayer.CounterController.UpdateCounterDefinition(this.SessionContext, counterDef);
            DataLayer.CounterController.ResetCounter(this.SessionContext, counterDef.Name);

            return new DataLayer.SaveAndActionResponse()
            {
                saved = true
            };
        }

        /// <summary>
        /// Forwards to the integration service's metadata lookup. This method builds its context
        /// from System.Web's current request instead of _httpContextCore.
        /// </summary>
        [WebMethod]
        public MDTableDef GetMetadataTable(string connectionType, string connectionDef, string tableName)
        {
            WebUI.Services.Integration integrationServices = new WebUI.Services.Integration(SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current));
            return integrationServices.GetMetadataTable(connectionType, connectionDef, tableName);
        }

        #endregion private methods
    }
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
