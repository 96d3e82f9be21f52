/*
 * Declares the WCF service contracts for a mobile data API, an administration API for
 * business-object metadata, a migration tool service and a data-conversion service, plus shared
 * string constants. IViewData maps each operation to a JSON REST endpoint through UriTemplate:
 * names in braces bind query-string values to method parameters by name, and any parameter left
 * out of the template is read from the request body. The IAdministration operations carry no
 * template, so each is reached by its operation name over POST with a wrapped body. The interfaces
 * only describe the wire shape; the implementing classes and client proxies must keep the same
 * signatures and templates.
 */
using DataLayer.QuerySupport;
using MetaDataDefinition.Revisions.R1.DTO;
using SaaS.Mobile.Model.Metadata;
using SaaS.Mobile.Model.Models;
using SaaS.Mobile.Model.ServiceProxies;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Services.Providers;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// Contract for the mobile client's JSON endpoints; WebGet operations must take all their
    /// inputs from the query string, while WebInvoke operations default to POST and may take one
    /// unwrapped body parameter.
    /// </summary>
    [ServiceContract]
    public interface IViewData
    {
        /// <summary>
        /// The roleName query value binds straight to the parameter; a request without it passes
        /// null rather than failing the match.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Workspaces?roleName={roleName}", ResponseFormat = WebMessageFormat.Json)]
        MobileWorkspacesSharedMetadata GetWorkspaces(string roleName);

        /// <summary>
        /// The query key lastSyncDate binds to lastWorkspaceMetaSyncDateTicks, and
        /// workspaceOptions, being absent from the template, is deserialized from the JSON body.
        /// Because the parameter is a long, a value that cannot be parsed as an integer, such as
        /// "abc", fails the request before the method runs.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/BusinessObjects?workspaceName={workspaceName}&lastSyncDate={lastWorkspaceMetaSyncDateTicks}",
            ResponseFormat = WebMessageFormat.Json)]
        WorkspaceDataResult GetWorkspaceData(string workspaceName, WorkspaceOptions workspaceOptions, long lastWorkspaceMetaSyncDateTicks);

        /// <summary>
        /// Five identifiers come from the query string and the promptValues list is the single body
        /// parameter, which the default bare body style requires.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ExecuteServerAction?actionId={actionId}&layoutName={layoutName}&formName={formName}&objectId={objectId}&tableRef={tableRef}",
        ResponseFormat = WebMessageFormat.Json)]
        QuickActionResult ExecuteServerAction(string actionId, string layoutName, string formName, string objectId, string tableRef, List<QuickActionPromptValue> promptValues);

        /// <summary>
        /// No query parameters, so the whole MobileValidationListParameters object is the POST
        /// body; the result is a JSON object keyed by string.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetValidationListData",
        ResponseFormat = WebMessageFormat.Json)]
        Dictionary<string, MobileValidationListValues> GetValidationListData(MobileValidationListParameters validationListParameters);

        /// <summary>
        /// The query keys objectName, fieldName and validList bind to tableRef, fieldRef and
        /// validationList, so callers must use the keys on the left. otherValues is the sole body
        /// parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetPromptFieldValueList?objectName={tableRef}&fieldName={fieldRef}&fieldValue={fieldValue}&validList={validationList}", 
            ResponseFormat = WebMessageFormat.Json)]
        MobileValidationListValues GetPromptFieldValueList(string tableRef, string fieldRef, string fieldValue, string validationList, List<QuickActionPromptValue> otherValues);

        /// <summary>
        /// Differs from GetPromptFieldValueList by a second body parameter, businessObject; WCF
        /// allows only one bare body parameter, so WrappedRequest is set and the body must be an
        /// object with members named otherValues and businessObject.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetPromptFieldValueList2?objectName={tableRef}&fieldName={fieldRef}&fieldValue={fieldValue}&validList={validationList}",
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            ResponseFormat = WebMessageFormat.Json)]
        MobileValidationListValues GetPromptFieldValueList2(string tableRef, string fieldRef, string fieldValue, string validationList, List<QuickActionPromptValue> otherValues, BusinessObject businessObject);

        /// <summary>
        /// saveBatch is the body even though it comes first in the signature; position does not
        /// matter, only whether a name appears in the template.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SaveBusinessObject?layoutName={layoutName}&formName={formName}",
            ResponseFormat = WebMessageFormat.Json)]
        QuickActionResult SaveBusinessObject(SaveObjectBatch saveBatch, string layoutName, string formName);

        /// <summary>
        /// The three device descriptors travel in the query string and errorMessages is the JSON
        /// array body; the declared return type is object, so the serializer decides the response
        /// shape at run time.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SendErrorReport?deviceId={deviceId}&deviceType={deviceType}&osVersion={osVersion}",
            ResponseFormat = WebMessageFormat.Json)]
        object SendErrorReport(string deviceId, string deviceType, string osVersion, List<string> errorMessages);

        /// <summary>
        /// Uses GET, so the session token travels in the URL query string rather than a body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Logout?sessionToken={sessionToken}",
            ResponseFormat = WebMessageFormat.Json)]
        object Logout(string sessionToken);

        /// <summary>
        /// Every parameter is in the template because a GET carries no body; objectId is part of
        /// this variant and lastSyncDate again maps to a long that must parse.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetLinkFieldData?tableRef={tableRef}&objectId={objectId}&linkFieldRef={linkFieldRef}&fieldValue={fieldValue}&displayField={displayField}&gridName={gridName}&lastSyncDate={lastWorkspaceMetaSyncDateTicks}",
            ResponseFormat = WebMessageFormat.Json)]
        WorkspaceDataResult GetLinkFieldData(string tableRef, string objectId, string linkFieldRef, string fieldValue, string displayField, string gridName, long lastWorkspaceMetaSyncDateTicks);

        /// <summary>
        /// Same result type as GetLinkFieldData but POSTed, with no objectId in the query and the
        /// related object sent as the businessObject body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetLinkFieldData2?tableRef={tableRef}&linkFieldRef={linkFieldRef}&fieldValue={fieldValue}&displayField={displayField}&gridName={gridName}&lastSyncDate={lastWorkspaceMetaSyncDateTicks}",
            ResponseFormat = WebMessageFormat.Json)]
        WorkspaceDataResult GetLinkFieldData2(string tableRef, string linkFieldRef, string fieldValue, string displayField, string gridName, long lastWorkspaceMetaSyncDateTicks, BusinessObject businessObject);

        /// <summary>
        /// Reached with GET; both identifiers come from the query string and the outcome is a
        /// SaveBusinessObjectResult.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/DeleteObject?tableRef={tableRef}&objectId={objectId}",
            ResponseFormat = WebMessageFormat.Json)]
        SaveBusinessObjectResult DeleteObject(string tableRef, string objectId);

        /// <summary>
        /// masterObject is the POST body; layoutName and relationshipName come from the query
        /// string.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/CreateObject?layoutName={layoutName}&relationshipName={relationshipName}",
            ResponseFormat = WebMessageFormat.Json)]
        SaveBusinessObjectResult CreateObject(string layoutName, string relationshipName, BusinessObject masterObject);

        /// <summary>
        /// GET lookup by objectId within a workspace and relationship, returning the same result
        /// type used by save and create.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetObjectData?objectId={objectId}&workspaceName={workspaceName}&relationshipName={relationshipName}",
            ResponseFormat = WebMessageFormat.Json)]
        SaveBusinessObjectResult GetObjectData(string objectId, string workspaceName, string relationshipName);

        /// <summary>
        /// The device information object is the POST body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/RegisterForPushNotification",
                ResponseFormat = WebMessageFormat.Json)]
        object RegisterForPushNotification(MobileDeviceInformation deviceInfo);

        /// <summary>
        /// Shares the UnregisterPushNotifications path with the GET operation below; WCF tells them
        /// apart by HTTP method, so this POST form takes a MobileDeviceUnregister body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/UnregisterPushNotifications",
            ResponseFormat = WebMessageFormat.Json)]
        object UnregisterPushNotificationsJson(MobileDeviceUnregister deviceInfo);

        /// <summary>
        /// GET form of the same path, taking only deviceId from the query string.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/UnregisterPushNotifications?deviceId={deviceId}",
            ResponseFormat = WebMessageFormat.Json)]
        object UnregisterPushNotifications(string deviceId);
    }
    /// <summary>
    /// Combines IObjectResource with a string-keyed dictionary of property values and equality
    /// against other IObjectResource instances, so one object can be read as a name-to-value map
    /// and enumerated as key/value pairs.
    /// </summary>
    public interface IObjectDSPResource : IObjectResource, IDictionary<string, object>, ICollection<KeyValuePair<string, object>>, IEnumerable<KeyValuePair<string, object>>, IEnumerable, IEquatable<IObjectResource>
    {
        /// <summary>
        /// Uses the ResourceType type from System.Data.Services.Providers, the provider metadata
        /// type of WCF Data Services.
        /// </summary>
        ResourceType ResourceType { get; }

        /// <summary>
        /// Looks up a property by name and returns it as an untyped object that callers must cast.
        /// </summary>
        object GetValue(string propertyName);

        /// <summary>
        /// Writes a property by name; the value is untyped, so any type check must happen in the
        /// implementation.
        /// </summary>
        void SetValue(string propertyName, object value);
    }
    /// <summary>
    /// ServiceKnownType registers Currency with the serializer so Currency instances can appear
    /// where a member's declared type does not name it.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(MetaDataDefinition.Revisions.R1.Currency))]
    public interface IAdministration
    {
        /// <summary>
        /// With Wrapped body style and no UriTemplate, the request is an object whose members are
        /// named after the parameters (sessionKeyStr, tenantId) and the URI is the operation name;
        /// renaming a parameter changes the wire format.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<string[]> ListBusinessObjects(string sessionKeyStr, string tenantId);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        TableMetaData GetBusinessObjectDefinition(string sessionKeyStr, string tenantId, string tableRef, bool includeParent);

        /// <summary>
        /// The errors and warnings out parameters are returned inside the wrapped response next to
        /// the boolean result, which Wrapped style permits.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool CreateBusinessObject(string sessionKeyStr, string tenantId, TableMetaData definition, out IEnumerable<string> errors, out IEnumerable<string> warnings);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool SaveBusinessObject(string sessionKeyStr, string tenantId, TableMetaData definition, out IEnumerable<string> errors, out IEnumerable<string> warnings);

        /// <summary>
        /// Adds baseModified to SaveBusinessObject's inputs; it is listed after the out parameters,
        /// but only the in parameters appear in the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool SaveGroupBusinessObject(string sessionKeyStr, string tenantId, TableMetaData definition, out IEnumerable<string> errors, out IEnumerable<string> warnings, DateTime baseModified);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        RuleMetaData GetBusinessRules(string sessionKeyStr, string tenantId, string tableRef);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        void SaveBusinessRules(string sessionKeyStr, string tenantId, RuleMetaData allRulesDTO);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        RuleOverrideMetaData GetOverrideBusinessRules(string sessionKeyStr, string tenantId, string tableRef, string formRef);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        void SaveOverrideBusinessRules(string sessionKeyStr, string tenantId, RuleOverrideMetaData allOverrideRulesDTO);

        /// <summary>
        /// Unlike its neighbours this takes no tenantId, only the session key and table reference.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<MetaDataDefinition.Revisions.R1.ValidationListDefinition> GetValidationListDefinitions(string sessionKeyStr, string tableRef);

        /// <summary>
        /// Returns rows as string arrays; getDetails, key and isMobile are passed through to the
        /// implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<string[]> ListGrids(string sessionKeyStr, string tenantId, string tableRef, bool getDetails, string key, bool isMobile);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        GridMetaData GetGrid(string sessionKeyStr, string tenantId, string gridName);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        GridMetaData InsertGridMetaData(string sessionKey, GridMetaData gridMetaData);

        /// <summary>
        /// Returns an UpdateDefinitionResponse from the Administration type, so the outcome is
        /// reported in that object rather than through out parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        Administration.UpdateDefinitionResponse SaveGrid(string sessionKeyStr, string tenantId, string gridName, string action, GridMetaData definition);

        /// <summary>
        /// The C# default isMobile = false is not part of the contract; a wrapped request that
        /// omits the member still arrives as false because that is the default of bool.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<string[]> ListForms(string sessionKeyStr, string tenantId, string tableRef, bool getDetails, string key, bool isMobile = false);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        FormMetaData GetForm(string sessionKeyStr, string tenantId, string formName);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        Administration.UpdateDefinitionResponse SaveForm(string sessionKeyStr, string tenantId, string formName, string action, FormMetaData definition);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Administration.BusinessObjectLayout> ListLayouts(string sessionKeyStr, string tenantId, string tableRef);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        LayoutMetaData GetLayout(string sessionKeyStr, string tenantId, string tableRef, string layoutName);

        /// <summary>
        /// Takes both originalName and layoutName, so a layout can be stored under a name different
        /// from the one it was loaded with.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        void SaveLayout(string sessionKeyStr, string tenantId, string tableRef, string originalName, string layoutName, LayoutMetaData definition);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        QuickActionMetaData GetQuickAction(string sessionKeyStr, string tenantId, string actionId);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        QuickActionMetaData GetQuickActionByName(string sessionKeyStr, string tenantId, string actionName, string tableRef);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        string CreateQuickAction(string sessionKeyStr, string tenantId, QuickActionMetaData actionMeta);

        /// <summary>
        /// Returns a string and reports problems through the errors out parameter; there is no
        /// warnings parameter here.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        string SaveValidationList(string sessionKeyStr, MetaDataDefinition.Revisions.R1.ValidationListDefinition def, out IEnumerable<string> errors);

        /// <summary>
        /// Takes the table definition together with validation lists and rules in one call, and
        /// returns one ValidationResult per finding.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<AdminUI.Controllers.ValidationResult> ValidateBusinessObject(string sessionKeyStr,
             string tenantId, TableMetaData definition, List<MetaDataDefinition.Revisions.R1.ValidationListDefinition> validationListDefinitions, RuleMetaData rules);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        SearchMetaData GetSearchMetaData(string sessionKey, string id);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        SearchMetaData InsertSearchMetaData(string sessionKey, SearchMetaData searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        SearchMetaData UpdateSearchMetaData(string sessionKey, SearchMetaData searchMetadata);

        /// <summary>
        /// The Convert operations take only a revision R1 definition and no session key, and return
        /// the type used by the neighbouring Get, Insert and Update calls.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        SearchMetaData ConvertSearchMetaData(MetaDataDefinition.Revisions.R1.SearchMetaData searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        void DeleteSearchMetaData(string sessionKey, string id);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        FormMetaData GetFormMetaData(string sessionKey, string id);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        FormMetaData InsertFormMetaData(string sessionKey, FormMetaData searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        FormMetaData UpdateFormMetaData(string sessionKey, FormMetaData searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        FormMetaData ConvertFormMetaData(MetaDataDefinition.Revisions.R1.FormMetaData searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        void DeleteFormMetaData(string sessionKey, string id);

        /// <summary>
        /// overrideExisting is forwarded to the implementation, which decides what an existing
        /// layout of the same name means.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        void AutoGenerateUI(string sessionKey, string tableRef, string layoutName, bool overrideExisting);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        LayoutMetaData GetLayoutMetaData(string sessionKey, string id);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        LayoutMetaData InsertLayoutMetaData(string sessionKey, LayoutMetaData searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        LayoutMetaData UpdateLayoutMetaData(string sessionKey, LayoutMetaData searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        LayoutMetaData ConvertLayoutMetaData(MetaDataDefinition.Revisions.R1.LayoutMetaData searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        void DeleteLayoutMetaData(string sessionKey, string id);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        ValidationListDefinition GetValidationListMetaData(string sessionKey, string id);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        ValidationListDefinition InsertValidationListMetaData(string sessionKey, ValidationListDefinition searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        ValidationListDefinition UpdateValidationListMetaData(string sessionKey, ValidationListDefinition searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        ValidationListDefinition ConvertValidationListMetaData(MetaDataDefinition.Revisions.R1.ValidationListDefinition searchMetadata);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        void DeleteValidationListMetaData(string sessionKey, string id);
    }

    /// <summary>
    /// Wrapped POST contract used by a migration tool; like IAdministration, each operation's URI
    /// is its name.
    /// </summary>
    [ServiceContract]
    public interface IMigrationToolService
    {
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<BusinessObjectBriefDef> GetBusinessObjectBriefDefs(string sessionKey, string tenantId);

        /// <summary>
        /// The only operation here with no parameters at all, so the request carries no session
        /// key.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Tenant> GetTenants();

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        RolesResponse GetRoles(string sessionKeyStr);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        RolesResponse GetAllRoles(string sessionKeyStr);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        MetaDataDefinition.Revisions.R1.ValidationListDefinition GetValidationDef(string sessionKeyStr, string validationRecId);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<ValidationField> GetValidationFields(string sessionKeyStr, string tableName);

        /// <summary>
        /// Receives an ITSMConnectionString from the caller in the request body together with the
        /// object type and name.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        TableMetaData ConvertDef(string sessionKeyStr, string type, string boName, string ITSMConnectionString);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        TenantConfigure GetTenant(string sessionKeyStr, string tenantId);
    }

    /// <summary>
    /// Carries no WebGet or WebInvoke attributes, so its verb and message shape follow the endpoint
    /// binding's defaults.
    /// </summary>
    [ServiceContract]
    public interface IDataConversionService
    {
        [OperationContract]
        DataConversionConfig CheckFieldDataConversion(string conversionId, string sessionKeyString);

        /// <summary>
        /// Returns a plain string; what it contains is set by the implementation.
        /// </summary>
        [OperationContract]
        string ConvertFieldData(string tableRef, string fieldName, string conversionMethod,
            string sessionKeyString);
    }
}

namespace SaaS.WebUI.ServiceAPI.Constants
{
    /// <summary>
    /// String constants shared across the service; comparisons against them are ordinal and
    /// case-sensitive unless the caller asks otherwise.
    /// </summary>
    public static class CommonConstants
    {
        /// <summary>
        /// The Protocol, LocalFilePath, FilePath and FileName values here are key names rather than
        /// data.
        /// </summary>
        public const string Protocol = "Protocol";
        public const string LocalFilePath = "LocalFilePath";
        public const string FilePath = "FilePath";
        /// <summary>
        /// The Ftp, Sftp, File and Upload values are lowercase, so a mixed-case input only matches
        /// when compared without regard to case.
        /// </summary>
        public const string Ftp = "ftp";
        public const string Sftp = "sftp";
        public const string File = "file";
        public const string Upload = "upload";
        public const string FileName = "FileName";
        /// <summary>
        /// Message, UnSecureAccesMessage and UserInterfaceExceptionMessage are human-readable
        /// texts; changing them alters what callers see.
        /// </summary>
        public const string Message = "Accessing Local Server Path or URI is restricted";
        public const string UnSecureAccesMessage = "Validating secure access unsuccessful.";
        /// <summary>
        /// Ends with "in" and no trailing space, so a caller appending a location must add its own
        /// separator.
        /// </summary>
        public const string UserInterfaceExceptionMessage = "UserInterfaceException Occurred in";
    }
}
