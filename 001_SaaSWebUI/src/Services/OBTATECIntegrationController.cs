/*
 * Exposes a session-keyed integration API over the service catalog, business objects, search,
 * roles and schema metadata, and reports most business outcomes as a status string plus an
 * exceptionReason. Most public methods first call GetContext, directly or through a helper.
 * GetContext throws a SoapException for a bad session or client IP, so those errors reach the
 * caller, while later errors usually become status "Error". Connect chains AuthenticateUser and
 * SetRoleForUserSession to return a role-bound session key for the other methods. SubmitRequest
 * runs a fixed pipeline over internal parameter lists, and create, update, upsert and delete all
 * end in ProcessData, which fills and commits an ObjectTransaction. A static LogAccess and the
 * compiled regular expressions are shared by all instances.
 */
#region [Using Directives]

using DataLayer;
using DataLayer.Localization;
using DataLayer.MetaData.ReverseIndex;
using DataLayer.Security;
using DataLayer.Security.SaaS;
using DataLayer.Security.SecurityHistory;
using HEAT;
using HEAT.Email;
using HEAT.Legacy.Authentication;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Localization.Models;
using HEAT.ObjectMatching;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.SelfService;
using HEAT.SelfService.Controllers;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using HEAT.ServiceCatalog.Models.Subscription;
using HEAT.ValidationList.Controllers;
using HEAT.ValidationList.Models;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.AppServer.Contract;
using CentralConfig.Contract;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using ServiceManager.Telemetry;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Action;
using SaaS.WebUI.BPE;
using SaaS.WebUI.Context;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.Document;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.BRADALIN;
using static SaaS.WebUI.Global;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.HttpContextCore;
using SaaS.WebUI.LogHelper;
using SaaS.WebUI.MetaObject;
using Newtonsoft.Json.Linq;
using SaaS.WebUI.ObjectWorkspace;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Xml;
using System.Web;
using static DataLayer.Security.SaaS.AuthorizationSaaS;
using DataLayer.TableDependency;
using System.Reflection.Emit;
using System.Web.Script.Serialization;
using HEAT.Legacy.Authentication.Sso.Providers;
using System.Collections.Concurrent;
using SaaS.WebUI.AdminUI;
using SaaS.WebUI.AdminUI.Controllers;
using ReadOnly = DataLayer.MetaReadonly;
using static DataLayer.Extensions.StringComparisonExtensions;
#endregion

namespace SaaS.WebUI.Services
{
    public partial class OBTATECIntegrationController
    {
        /// <summary>
        /// Static, so it is shared by all instances. The constructor replaces its TelemetryInstance
        /// each time an instance is created, and TrackMessageforsearch sends its counters through
        /// it.
        /// </summary>
        static ServiceManager.Logging.LogAccess logAccess = new ServiceManager.Logging.LogAccess();
        #region Constructor
        /// <summary>
        /// Context supplied at construction. It feeds the block timers, AuthenticateUser and the
        /// fallback in AuthenticateTenantAPIKey. The API methods themselves work on the context
        /// that GetContext builds from the caller's session key.
        /// </summary>
        private DataLayer.ISessionContext Context { get; set; }

        /// <summary>
        /// Stores the given context and installs a new TelemetryLogger on the shared static
        /// LogAccess. The logger set by the most recently constructed instance is the one every
        /// instance uses afterwards.
        /// </summary>
        public OBTATECIntegrationController(DataLayer.ISessionContext context)
        {
            Context = context;
            OBTATECIntegrationController.logAccess.TelemetryInstance = new TelemetryLogger();
        }
        #endregion

        #region REST API methods
        /// <summary>
        /// Matches a required-expression of the form $([This#Form]Priority == "High"), capturing
        /// "Priority" and "High". RequiredParameterValidation tests this pattern before the
        /// simplified one.
        /// </summary>
        private static Regex _rexFullFormFieldReference = new Regex(@"\$\(\[This\#Form\](.*) == ""(.*)""\)");
        /// <summary>
        /// Matches $(Priority == "High") without the form prefix. It would also match the full
        /// form, but group 1 would then be "[This#Form]Priority", which names no parameter; that is
        /// why the full-form pattern is tried first.
        /// </summary>
        private static Regex _rexSimplifiedFormFieldReference = new Regex(@"\$\((.*) == ""(.*)""\)");
        /// <summary>
        /// Phone mask in the form (555)123-4567. ParamTypeValidation joins the three digit groups
        /// into 5551234567.
        /// </summary>
        private static Regex _rexPhoneNumberMask = new Regex(@"\((\d{3})\)(\d{3})\-(\d{4})");
        /// <summary>
        /// SSN mask in the form 123-45-6789. ParamTypeValidation joins the groups into 123456789.
        /// </summary>
        private static Regex _rexSSNMask = new Regex(@"(\d{3})-(\d{2})\-(\d{4})");
        /// <summary>
        /// Auto-fill reference such as $([Employee]Email). Group 1 is the bracketed part and group
        /// 2, here "Email", is the field UpdateAutoFilledValues reads. Both groups are greedy.
        /// </summary>
        private static Regex _rexRelatedFieldReference = new Regex(@"\$\(\[(.*)\](.*)\)");
        private static Regex _rexInvalidCdataChars = new Regex("[\\u0001-\\u0008\\u000B-\\u000C\\u000E-\\u001F\\u007F-\\u0084\\u0086-\\u009F]+");

        /// <summary>
        /// Builds a SessionContext for the current HTTP request from a session key and never
        /// returns a failure status. A null result from ValidateSession throws code
        /// "RoleNotAssigned" and a refused client IP throws "InvalidIP". Any NullReferenceException
        /// while building the context or checking the IP becomes "TenantNotFound". A returned
        /// response therefore always has contextStatus "ValidContext" and a context set.
        /// </summary>
        protected OBTATECIntegrationSessionContextResponse GetContext(string tenantId, string sessionKey)
        {
            SessionInfo session = null;
            SessionContext context = null;

            OBTATECIntegrationSessionContextResponse response = new OBTATECIntegrationSessionContextResponse() { contextStatus = "ValidContext" };

            session = Management.ManagementInstance.ValidateSession(sessionKey, true, null); 

            if (session == null)
            {
                // Any null result from ValidateSession ends here with the qualified code
                // "RoleNotAssigned", before any context is built.
                var reasonCode = new XmlQualifiedName("RoleNotAssigned");
                throw new System.Web.Services.Protocols.SoapException(S._S("Role is not assigned to Your session !"), reasonCode);
            }

            if (session != null)
            {
                try
                {                  
                    var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                    context = new SessionContext(session, httpContext);

                    // The IP check reads the raw request from HttpContext.Current, not the
                    // converted context. Its SoapException is not caught by the
                    // NullReferenceException handler below, so it reaches the caller unchanged.
                    if (!ServiceAPICommon.IsValidIP(context, System.Web.HttpContext.Current.Request))
                    {
                        var reasonCode = new XmlQualifiedName("InvalidIP");
                        throw new System.Web.Services.Protocols.SoapException("InvalidIP", reasonCode, "InvalidIP");
                    }
                }
                catch (NullReferenceException)
                {
                    // Only a NullReferenceException is translated to "TenantNotFound". Every other
                    // exception from this block, including the InvalidIP SoapException, propagates
                    // as thrown.
                    var reasonCode = new XmlQualifiedName("TenantNotFound");
                    throw new System.Web.Services.Protocols.SoapException("TenantNotFound", reasonCode, "TenantNotFound");
                }
            }

            // Always true at this point, because each failure path above throws. Callers still
            // test contextStatus before they use context.
            if (response.contextStatus == "ValidContext")
            {
                response.context = context;
            }

            return response;
        }
        
        #region Request Offering

        /// <summary>
        /// Returns the categories from GetCategoriesFlat as a flat list of record id, name and
        /// description. Status is "Success" even when the list is empty. Only a SoapException
        /// raised inside the try becomes status "Error"; exceptions from GetContext and other
        /// exception types propagate.
        /// </summary>
        public OBTATECGetCategoriesResponse GetCategories(
            string sessionKey,
            string tenantId
            )
        {
            // The timer is ended just before the normal return and logs the elapsed time under
            // this label.
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetCategories");

            OBTATECGetCategoriesResponse returnResult = new OBTATECGetCategoriesResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    var listCategories = new List<OBTATECServiceReqCategory>();
                    var categories = ServiceReqCategoryController.GetCategoriesFlat(
                        contextResponse.context,
                        new List<scServiceReqCategory>());
                    foreach (var item in categories)
                    {
                        listCategories.Add(new OBTATECServiceReqCategory()
                        {
                            strRecId = item.strRecId,
                            strName = item.strName,
                            strDescription = item.strDescription
                        });
                    }
                    returnResult.status = "Success";
                    returnResult.srCategories = listCategories;
                }
                catch (System.Web.Services.Protocols.SoapException se)
                {
                    returnResult.status = "Error";
                    returnResult.exceptionReason = se.Message;
                }
            }
            else
            {
                returnResult.status = contextResponse.contextStatus;
                returnResult.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return returnResult;
        }

        /// <summary>
        /// Lists offerings across all categories by delegating with a null category, an empty
        /// search string and int.MaxValue as the limit. The default of 20 in GetCategoryTemplates
        /// therefore does not apply.
        /// </summary>
        public OBTATECGetTemplatesResponse GetAllTemplates(
            string sessionKey,
            string tenantId)
        {
           return  GetCategoryTemplates(sessionKey, tenantId, null, "", int.MaxValue);
        }

        /// <summary>
        /// Maps the subscription list for one category and search string to light template items.
        /// The items carry strSubscriptionId, which GetPackageData and SubmitRequest take. A null
        /// maxCount means 20. An empty result gives status "NotFound", but srtList is still set to
        /// the empty list, which GetSubscriptionId depends on.
        /// </summary>
        public OBTATECGetTemplatesResponse GetCategoryTemplates(
            string sessionKey,
            string tenantId,
            string categoryid,
            string searchString,
            int? maxCount)
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetCategoryTemplates");

            OBTATECGetTemplatesResponse returnResult = new OBTATECGetTemplatesResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    var listSRT = new List<OBTATECServiceReqTemplateListItem>();

                    // The arguments are, in order: category, search text, limit and context.
                    // GetAllTemplates depends on its null category and empty search text reaching
                    // this call unchanged.
                    var subs = ServiceReqTemplateController.GetSubscriptionsList(
                        categoryid,               
                        searchString,
                        maxCount ?? 20,
                        contextResponse.context);

                    foreach (var item in subs)
                    {
                        listSRT.Add(new OBTATECServiceReqTemplateListItem()
                        {
                            strRecId = item.strRecId,
                            strName = item.strName,
                            strItem = item.strItem,
                            strDescription = item.strDescription,
                            strSubscriptionId = item.strSubscriptionId,
                            strIconName = item.strIcon
                        });
                    }

                    if (listSRT.Count > 0)
                    {
                        returnResult.status = "Success";
                    }
                    else
                    {
                        returnResult.status = "NotFound";
                    }

                    returnResult.srtList = listSRT;
                }
                catch (System.Web.Services.Protocols.SoapException se)
                {
                    returnResult.status = "Error";
                    returnResult.exceptionReason = se.Message;
                }
            }
            else
            {
                returnResult.status = contextResponse.contextStatus;
                returnResult.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return returnResult;
        }

        /// <summary>
        /// Returns the calling login's saved searches for one object. They are sorted by name
        /// before the limit is applied, so a limit of 2 yields the first two names in order. A null
        /// maxCount means 200, and an empty result gives "NotFound".
        /// </summary>
        public OBTATECGetSavedSearchesResponse GetSavedSearches(
            string sessionKey,
            string tenantId,
            string objectId,
            int? maxCount)
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetSavedSearches");

            var savedSearchResponse = new OBTATECGetSavedSearchesResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    var savedSearches = 
                        SearchController.GetSavedSearchesList(
                        objectId,
                        contextResponse.context.LoginID(),
                        contextResponse.context	    
                        )
                        .OrderBy(p => p.Name);

                    var savedSearchList = savedSearches
                        .Take(maxCount ?? 200)
                        .Select(
                            item =>
                                new OBTATECSavedSearchItem()
                                {
                                    strRecId = item.Id.ToString(),
                                    strCategoryName = item.CategoryName,
                                    strName = item.Name,
                                    strDescription = item.Description
                                }
                        )
                        .ToList();

                    savedSearchResponse.status = savedSearchList.Count > 0 ? "Success" : "NotFound";
                    savedSearchResponse.srtSavedSearches = savedSearchList;
                }
                catch (System.Web.Services.Protocols.SoapException se)
                {
                    savedSearchResponse.status = "Error";
                    savedSearchResponse.exceptionReason = se.Message;
                }
            }
            else
            {
                savedSearchResponse.status = contextResponse.contextStatus;
                savedSearchResponse.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return savedSearchResponse;
        }

        /// <summary>
        /// Resolves an offering's display name to its subscription id. It scans the full template
        /// list for an exact, case-sensitive name match, and the first match wins when names
        /// repeat. GetAllTemplates runs inside the try, so a SoapException from its session check
        /// becomes status "Error" here instead of reaching the caller.
        /// </summary>
        public OBTATECGetSubscriptionIdResponse GetSubscriptionId(
            string sessionKey,
            string tenantId,
            string offeringName)
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetSubscriptionId");

            var response = new OBTATECGetSubscriptionIdResponse();
            try
            {
                var srt = GetAllTemplates(sessionKey, tenantId).srtList.FirstOrDefault(item => item.strName == offeringName);

                if (srt != null)
                {
                    response.status = "Success";
                    response.subscriptionId = srt.strSubscriptionId;
                }
                else
                {
                    response.status = "NotFound";
                }
            }
            catch (System.Web.Services.Protocols.SoapException se)
            {
                response.status = "Error";
                response.exceptionReason = se.Message;
            }

            blockTimer.EndTimingAndWriteLog();
            return response;
        }

        /// <summary>
        /// Loads one subscription's full definition, parameters included, over a connection.
        /// GetFormSubscriptionData is the callback that adds the layout details. Unlike most
        /// methods here, it catches every exception type, so a missing layout is reported as status
        /// "Error" with the layout message.
        /// </summary>
        public OBTATECGetPackageDataResponse GetPackageData(
            string sessionKey,
	        string tenantId,
	        string strSubscrRecId)
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetPackageData");

            var sdResponse = new OBTATECGetPackageDataResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    scServiceReqSubscription sub;
                    using (var connection = new Connection(contextResponse.context))
                    {
                        // GetSubscriptionData invokes GetFormSubscriptionData to attach the
                        // layout. The trailing lambda hands the subscription back unchanged.
                        sub = ServiceReqSubscriptionController.GetSubscriptionData(
                            strSubscrRecId,
                            null,
                            connection,
                            contextResponse.context,
                            GetFormSubscriptionData,
                            (subscription, context) => { return subscription; });

                        // A null subscription means the id matched nothing. It is reported as
                        // "NotFound", which SubmitRequest turns into "OfferingNotFound".
                        if (sub != null)
                        {
                            sdResponse.status = "Success";
                            sdResponse.srSubscription = new OBTATECServiceReqSubscription(sub);
                        }
                        else
                        {
                            sdResponse.status = "NotFound";
                        }
                    }
                }
                catch (Exception e)
                {
                    sdResponse.status = "Error";
                    sdResponse.exceptionReason = e.Message;
                }
            }
            else
            {
                sdResponse.status = contextResponse.contextStatus;
                sdResponse.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return sdResponse;
        }

        /// <summary>
        /// Callback for GetSubscriptionData. It looks up the layout named on the subscription and
        /// throws when that layout is missing. It then writes the layout's table reference and the
        /// layout data for its default list view onto the same object and returns it.
        /// </summary>
        static scServiceReqSubscription GetFormSubscriptionData(scServiceReqSubscription sub, DataLayer.ISessionContext context)
        {
            var layout = ReadOnly.Get<ILayoutMetaData>(sub.strLayoutName, context, null);
            if (layout == null)
            {
                throw new Exception(DataLayer.S._S("GetLayoutDataByName: Layout {0} is not found", sub.strLayoutName));
            }

            sub.strLayoutTableRef = layout.TableRef;

            //Dependency: to get the LayoutData for the service definition in Smart Forms.
            //Dependency on this function is from ServiceReqSubscriptionController.GetSubscriptionData
            var listview = WorkspaceDef.FindDefaultListView(layout);
            sub.LayoutData = WorkspaceDef.GetLayoutData(layout, listview);

            return sub;
        }

        /// <summary>
        /// Copies template parameters into the internal form the submit pipeline uses. Each entry
        /// is named "par-" plus its record id, for example par-ABC, and a null default value
        /// becomes the empty string. A parameter backed by a validation list, by list record id or
        /// by the ServiceReqTemplateParamValid# table, gets a companion entry right after it. The
        /// companion is named "&lt;name&gt;-recId" and "par-&lt;recid&gt;-recId", has an empty
        /// value and the same strRecId, and later receives the chosen list row's record id.
        /// </summary>
        private List<OBTATECInternalServiceReqParam> BuildInternalParams(List<OBTATECServiceReqTemplateParam> srtParams)
        {
            //POST to server requires params name to change 
            // example: from <prop name> to par-<recid>.
            List<OBTATECInternalServiceReqParam> srtintParams = new List<OBTATECInternalServiceReqParam>();

            foreach (var srtparam in srtParams)
            {
                srtintParams.Add(new OBTATECInternalServiceReqParam()
                {
                    strRecId = srtparam.strRecId,
                    strName = srtparam.strName,
                    strParName = ("par-" + srtparam.strRecId),
                    strLabel = srtparam.strLabel,
                    strDescription = srtparam.strDescription,
                    strType = srtparam.strType,
                    bAllowSelectByUser = srtparam.bAllowSelectByUser,
                    bDBValidated = srtparam.bDBValidated,
                    strRequiredExpression = srtparam.strRequiredExpression,
                    isCalculated = srtparam.isCalculated,
                    autoFillOnlyWhenEmpty = srtparam.autoFillOnlyWhenEmpty,
                    strValidationListRecId = srtparam.strValidationListRecId,
                    strValidationListTableRef = srtparam.strValidationListTableRef,
                    bIsHidden = srtparam.bIsHidden,
                    validationConstraints = srtparam.validationConstraints,
                    strValidationConstraints = srtparam.strValidationConstraints,
                    strAutoFillExpression = srtparam.strAutoFillExpression,
                    triggerFields = srtparam.triggerFields,
                    strTriggerFields = srtparam.strTriggerFields,
                    strParValue = srtparam.strDefaultValue != null ? srtparam.strDefaultValue : string.Empty 
                });
                // Each companion is appended directly after its parent with the same strRecId. A
                // FirstOrDefault by strRecId therefore reaches the parent before the companion,
                // which ValidatedParamValidation depends on.
                if (!string.IsNullOrEmpty(srtparam.strValidationListRecId) || srtparam.strValidationListTableRef == "ServiceReqTemplateParamValid#")
                {
                    srtintParams.Add(new OBTATECInternalServiceReqParam()
                    {
                        strRecId = srtparam.strRecId,
                        strName = srtparam.strName + "-recId",
                        strParName = ("par-" + srtparam.strRecId + "-recId"),
                        strParValue = string.Empty,
                        strLabel = srtparam.strLabel,
                        strDescription = srtparam.strDescription,
                        strType = srtparam.strType,
                        bAllowSelectByUser = srtparam.bAllowSelectByUser,
                        bDBValidated = srtparam.bDBValidated,
                        strRequiredExpression = srtparam.strRequiredExpression,
                        isCalculated = srtparam.isCalculated,
                        autoFillOnlyWhenEmpty = srtparam.autoFillOnlyWhenEmpty,
                        bIsHidden = srtparam.bIsHidden
                    });
                }
            }
            return srtintParams;
        }

        /// <summary>
        /// Overlays caller-supplied values onto the internal list by exact strName. Names that are
        /// not in the template are dropped, and a caller name ending in "-recId" targets the
        /// companion entry. When several internal entries share a name, only the first is updated;
        /// when the caller repeats a name, the later value wins.
        /// </summary>
        private void UpdateInternalParamValues(
            List<OBTATECInternalServiceReqParam> srtintparams,
            List<OBTATECServiceReqParam> srparameters)
        {
            foreach (OBTATECServiceReqParam srparameter in srparameters)
            {
                var srtintparam =
                    srtintparams.FirstOrDefault(item => item.strName == srparameter.strName);
                if (srtintparam != null)
                {
                    srtintparam.strParValue = srparameter.strValue;
                }
            }
        }

        /// <summary>
        /// Collects the names of required parameters whose value equals the empty string and
        /// returns them in one message, or the empty string when none is missing. "true" means
        /// always required. $([This#Form]Field == "Value") or $(Field == "Value") means required
        /// only while Field's value equals Value exactly. Any other expression, or a condition
        /// naming an unknown field, counts as not required.
        /// </summary>
        private string RequiredParameterValidation(List<OBTATECInternalServiceReqParam> srtintparams)
        {
            var lstEmptyRequiredParams = new List<string>();

            foreach (var param in srtintparams)
            {
                if (!string.IsNullOrEmpty(param.strRequiredExpression))
                {
                    if (param.strRequiredExpression == "true" && param.strParValue == string.Empty)
                    {
                        lstEmptyRequiredParams.Add(param.strName);
                    }
                    else if (_rexFullFormFieldReference.IsMatch(param.strRequiredExpression))
                    {
                        var match = _rexFullFormFieldReference.Match(param.strRequiredExpression);
                        // A successful match of either pattern has group 0 plus two captures: the
                        // referenced field name and the value compared against it. For example,
                        // with Priority set to "High", an empty parameter whose expression is
                        // $(Priority == "High") is reported.
                        if (match.Groups.Count == 3)
                        {
                            var formParamName = match.Groups[1].Value;
                            var compareValue = match.Groups[2].Value;

                            var formParam = srtintparams.FirstOrDefault(item => item.strName == formParamName);
                            if (formParam != null)
                            {
                                if (formParam.strParValue == compareValue && param.strParValue == string.Empty)
                                {
                                    lstEmptyRequiredParams.Add(param.strName);
                                }
                            }
                        }
                    }
                    else if (_rexSimplifiedFormFieldReference.IsMatch(param.strRequiredExpression))
                    {
                        var match = _rexSimplifiedFormFieldReference.Match(param.strRequiredExpression);
                        if (match.Groups.Count == 3)
                        {
                            var formParamName = match.Groups[1].Value;
                            var compareValue = match.Groups[2].Value;

                            var formParam = srtintparams.FirstOrDefault(item => item.strName == formParamName);
                            if (formParam != null)
                            {
                                if (formParam.strParValue == compareValue && param.strParValue == string.Empty)
                                {
                                    lstEmptyRequiredParams.Add(param.strName);
                                }
                            }
                        }
                    }
                }
            }

            // For example, two missing parameters give "The following required parameters are not
            // defined: Location, Reason".
            var rfValidation = "";
            if (lstEmptyRequiredParams.Count > 0)
            {
                rfValidation = "The following required parameters are not defined: " + string.Join(", ", lstEmptyRequiredParams.ToArray());
            }
            return rfValidation;
        }

        /// <summary>
        /// Reports list-validated parameters whose typed value matched no list row.
        /// UpdateValidationListValues leaves a "-recId" companion empty when nothing matched. An
        /// empty companion whose parent, the first entry with the same strRecId, still has a value
        /// yields a message such as Parameter "Location" has an invalid value of "Moon";. An empty
        /// parent is left to the required check.
        /// </summary>
        private string ValidatedParamValidation(List<OBTATECInternalServiceReqParam> srtintparams)
        {
            var messageValidation = new StringBuilder("");
            foreach (var srtintparam in srtintparams)
            {
                if ((srtintparam.strName.EndsWith("-recId")) && string.IsNullOrEmpty(srtintparam.strParValue))
                {
                    var param = srtintparams.FirstOrDefault(item => item.strRecId == srtintparam.strRecId);
                    if (param != null && !string.IsNullOrEmpty(param.strParValue))
                    {
                        messageValidation.AppendFormat("Parameter \"{0}\" has an invalid value of \"{1}\";",
                            param.strName, param.strParValue);
                    }
                }
            }
            return messageValidation.ToString();
        }

        /// <summary>
        /// Checks each value against its parameter type and returns the joined messages. Empty
        /// values pass for every type. Checkbox values must parse as a Boolean ("true" or "false"
        /// in any case). Date, time and datetime values must parse as a DateTime under the current
        /// culture. Number and money values must parse as a decimal. Email, url and all other types
        /// are not checked.
        /// </summary>
        private string ParamTypeValidation(List<OBTATECInternalServiceReqParam> srtintparams)
        {
            var messageValidation = new StringBuilder("");
            foreach (var param in srtintparams)
            {
                switch (param.strType)
                {
                    case "checkbox":
                        bool boolResult;
                        if (!(Boolean.TryParse(param.strParValue, out boolResult) ) &&
                            !(string.IsNullOrEmpty(param.strParValue)))
                        {
                            messageValidation.AppendFormat(
                                "Parameter \"{0}\" is of type {1}, but an invalid value of \"{2}\" is specified for it;",
                                param.strName, param.strType, param.strParValue);
                        }
                        break;
                    case "date":
                    case "time":
                    case "datetime":
                        DateTime dateResult;
                        if (!(DateTime.TryParse(param.strParValue, out dateResult)) &&
                            !(string.IsNullOrEmpty(param.strParValue)))
                        {
                            messageValidation.AppendFormat(
                                "Parameter \"{0}\" is of type {1}, but an invalid value of \"{2}\" is specified for it;",
                                param.strName, param.strType, param.strParValue);
                        }
                        break;
                    case "number":
                    case "money":
                        decimal decimalResult;
                        if (param.strParValue != string.Empty &&
                            !decimal.TryParse(param.strParValue, out decimalResult))
                        {
                            messageValidation.AppendFormat(
                                "Parameter \"{0}\" is of type {1}, but an invalid value of \"{2}\" is specified for it;",
                                param.strName, param.strType, param.strParValue);
                        }
                        break;
                    case "phone":
                        if (param.strParValue != string.Empty)
                        {
                            if (!_rexPhoneNumberMask.IsMatch(param.strParValue))
                            {
                                messageValidation.AppendFormat(
                                    "Parameter \"{0}\" is of type {1}, but an invalid value of \"{2}\" is specified for it;",
                                    param.strName, param.strType, param.strParValue);
                            }
                            else
                            {
                                var match = _rexPhoneNumberMask.Match(param.strParValue);
                                if (match.Groups.Count == 4)
                                {
                                    // The value is replaced by the three captured digit groups
                                    // alone. Because the mask is not anchored, any text around the
                                    // matching part is dropped as well. This runs last before
                                    // submission, so the digit string is what gets submitted.
                                    param.strParValue = match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value;
                                }
                            }
                        }
                        break;
                    case "ssn":
                        if (param.strParValue != string.Empty)
                        {
                            if (!_rexSSNMask.IsMatch(param.strParValue))
                            {
                                messageValidation.AppendFormat(
                                    "Parameter \"{0}\" is of type {1}, but an invalid value of \"{2}\" is specified for it;",
                                    param.strName, param.strType, param.strParValue);
                            }
                            else
                            {
                                var match = _rexSSNMask.Match(param.strParValue);
                                if (match.Groups.Count == 4)
                                {
                                    param.strParValue = match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value;
                                }
                            }
                        }
                        break;

                    case "email":
                        break;
                    case "url":
                        break;

                }
            }
            return messageValidation.ToString();
        }

        /// <summary>
        /// Resolves each list-backed parameter's typed value to a concrete list row. Rows are read
        /// as [0] record id, [1] stored value and [2] display value, the same layout
        /// FetchServiceReqValidationListData returns. On a match, the companion "-recId" entry gets
        /// the row id and the parameter's value becomes the stored value. With no match, both stay
        /// unchanged, and ValidatedParamValidation later reports the parameter.
        /// </summary>
        private void UpdateValidationListValues(
	        string sessionKey,
	        string tenantId,
	        List<OBTATECInternalServiceReqParam> srtintparams)
        {
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            foreach (var srtintparam in srtintparams)
            {
                // Same condition BuildInternalParams uses to add a companion, so the lookup below
                // by "<parName>-recId" finds the entry created there.
                if (!string.IsNullOrEmpty(srtintparam.strValidationListRecId) || srtintparam.strValidationListTableRef == "ServiceReqTemplateParamValid#")
                {
                    var srtValidationParam = srtintparams.FirstOrDefault(
                        item => item.strParName == (srtintparam.strParName + "-recId"));

                    var queryConstraints = new List<ValidationListConstraint>();
                    // Only the first constraint is used. It filters the list field named by
                    // ConstraintFieldName with the current value of the parameter named by
                    // FormFieldName. When no parameter has that name, the query runs without a
                    // constraint.
                    if (srtintparam.validationConstraints != null && srtintparam.validationConstraints.Count > 0)
                    {
                        var queryConstraint = srtintparam.validationConstraints[0];
                        var queryParam = srtintparams.FirstOrDefault(item => item.strName == queryConstraint.FormFieldName);
                        if (queryParam != null)
                        {
                            queryConstraints.Add(new ValidationListConstraint
                            {
                                queryFieldName = queryConstraint.ConstraintFieldName,
                                value = queryParam.strParValue
                            });
                        }
                    }
                    // The first query passes the typed value as the search text and returns at
                    // most 50 rows.
                    var queryValidParams = SCValidationListController.QueryValidParameterValues(
                        srtintparam.strRecId,
                        srtintparam.strValidationListRecId,
                        "",
                        srtintparam.strParValue,
                        null,
                        null,
                        queryConstraints,
                        50,
                        null,
                        contextResponse.context);
                    // The fallback runs only for a non-empty value with no hits. It searches with
                    // no text and passes the value in the list argument, again limited to 50 rows.
                    if (queryValidParams.Count == 0 && !string.IsNullOrEmpty(srtintparam.strParValue))
                    {
                        // a stored value, which the query by display value does not match
                        queryValidParams = SCValidationListController.QueryValidParameterValues(srtintparam.strRecId, srtintparam.strValidationListRecId, "", null,
                            null, null, queryConstraints, 50, new List<string> { srtintparam.strParValue }, contextResponse.context);
                    }
                    // A single returned row is taken as the match even if its display text
                    // differs. With several rows, only a case-insensitive exact display match
                    // counts, so "york" picks "York" over "New York" when both come back, and
                    // picks nothing when neither matches exactly.
                    var queryValidParam = queryValidParams.Count == 1 ? queryValidParams[0] : queryValidParams.FirstOrDefault(row => string.Equals((string)row[2], srtintparam.strParValue, StringComparison.OrdinalIgnoreCase));
                    if (queryValidParam != null)
                    {
                        srtValidationParam.strParValue = (string)queryValidParam[0];
                        if (srtintparam.strParValue != (string)queryValidParam[1])
                        {
                            srtintparam.strParValue = (string)queryValidParam[1];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills parameters whose auto-fill expression copies a field from the record chosen in
        /// another, trigger, parameter. The trigger is the parameter named exactly
        /// strTriggerFields. Its strValidationListRecId is the related object type, and its
        /// "-recId" companion value is the related record id. Returns one message for each
        /// parameter whose trigger cannot be found, or the empty string.
        /// </summary>
        private string UpdateAutoFilledValues(
                string sessionKey,
                string tenantId,
                List<OBTATECInternalServiceReqParam> srtintparams)
        {
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            string relatedObjectField = "";
            StringBuilder failedUpdates = new StringBuilder("");

            foreach (var srtintparam in srtintparams)
            {
                if (!string.IsNullOrEmpty(srtintparam.strAutoFillExpression))
                {
                    var neededFields = new List<string>();
                    Match match = _rexRelatedFieldReference.Match(srtintparam.strAutoFillExpression);
                    if (match.Groups.Count == 3)
                    {
                        // For $([Employee]Email), relatedObjectField becomes "Email", the only
                        // field requested from the related record.
                        relatedObjectField = match.Groups[2].Value;
                        neededFields.Add(relatedObjectField);
                    }
                    var triggerField = srtintparam.strTriggerFields;
                    var triggerParam = srtintparams.FirstOrDefault(
                        item => item.strName == triggerField);
                    if (triggerParam != null)
                    {
                        var relatedBoType = triggerParam.strValidationListRecId;

                        var relatedRecId = srtintparams.FirstOrDefault(
                            item => item.strName == (triggerField + "-recId"))?.strParValue;

                        // relatedRecId is null when the trigger has no "-recId" companion. The
                        // parameter then keeps its value, and no message is added.
                        if (relatedRecId != null)
                        {
                            var fieldValues = ServiceReqController.GetBOFieldValues(relatedBoType, relatedRecId, neededFields, contextResponse.context);
                            // The result is indexed by the field name from the expression. When no
                            // values come back, the parameter keeps its current value.
                            if (fieldValues != null && fieldValues.Count > 0)
                            {
                                srtintparam.strParValue = (string)fieldValues[relatedObjectField];
                            }
                        }
                    }
                    else
                    {
                        failedUpdates.AppendFormat(
                            @"Error in processing autofill rule for parameter ""{0}"" with trigger field ""{1}"" in expression ""{2}"";",
                            srtintparam.strName, srtintparam.strTriggerFields, srtintparam.strAutoFillExpression);
                    }
                }
            }
            return failedUpdates.ToString();
        }

        /// <summary>
        /// Checks whether the user with loginId, not the session user, can see an offering. It
        /// looks up that user's employee and org unit, gathers the employee's location ids, and
        /// lists up to 500 offerings across all categories ("_All_") filtered by them. It then
        /// looks for an exact name match. Results are "UserNotFound" or "OfferingNotFound" with
        /// canAccess false, and an offering outside the 500 returned counts as not found.
        /// </summary>
        public OBTATECUserCanAccessReqOfferingResponse UserCanAccessRequestOffering(
            string sessionKey,
	        string tenantId,
            string loginId,
            string reqOfferingName
            )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:UserCanAccessRequestOffering");

            var response = new OBTATECUserCanAccessReqOfferingResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                string empId, orgUnit;
                FindEmployeeAndOrgUnitIds(sessionKey, tenantId, loginId, out empId, out orgUnit);
                if (empId != null)
                {
                    var locationIds = LocationController.GetLocationIdsByUserId(empId, false, contextResponse.context);

                    var listOffering = ServiceReqTemplateController.GetSubscriptionsList(
                        "_All_",
                        "",
                        500,
                        contextResponse.context,
                        orgUnit,
                        empId,
                        locationIds);

                    var reqOffering = listOffering.FirstOrDefault(item => item.strName == reqOfferingName);
                    if (reqOffering != null)
                    {
                        response.status = "Success";
                        response.canAccess = true;
                    }
                    else
                    {
                        response.status = "OfferingNotFound";
                        response.canAccess = false;
                    }
                }
                else
                {
                    response.status = "UserNotFound";
                    response.canAccess = false;
                }
            }
            else
            {
                response.status = contextResponse.contextStatus;
                response.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return response;
        }
        
        /// <summary>
        /// Looks up a login id in the current user table through Search, selecting
        /// OrgUnitLink_RecID. The first row's RecID becomes userId and its first selected value
        /// becomes orgUnit. Both are null when nothing is found, because Searchinternal leaves
        /// objList null on "NotFound". Several users with the same login resolve to the first row
        /// returned.
        /// </summary>
        private void FindEmployeeAndOrgUnitIds(string sessionKey,
                string tenantId,
                string loginId,
	            out string userId,
	            out string orgUnit
                )
        {
            DataLayer.ISessionContext context = null;
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);
            context = contextResponse.context;

            var userTableRef = CachedUserInfo.GetCurrentUserTable(context).TableRef;

            ObjectQueryDefinition queryDefinition = new ObjectQueryDefinition()
            {
                Select = new ObjectQueryDefinition.SelectClass()
                {
                    Fields = new List<ObjectQueryDefinition.FieldClass>()
                    {
                        new ObjectQueryDefinition.FieldClass()
                        {
                            Name = "OrgUnitLink_RecID",
                            Type = "Text"
                        }
                    }
                },
                From = new ObjectQueryDefinition.FromClass()
                {
                    Object = userTableRef
                },
                Where = new List<ObjectQueryDefinition.RuleClass>() {
                    new ObjectQueryDefinition.RuleClass() {
                        Join = "AND",
                        Field = "LoginID",
                        Condition = "=",
                        Value = loginId
                    }
                }
            };

            var queryResponse = Search(sessionKey, tenantId, queryDefinition);
            if (queryResponse.objList != null)
            {
                var obj = queryResponse.objList[0][0];
                userId = obj.RecID;
                orgUnit = (string)obj.FieldValues[0].Value;
            }
            else
            {
                userId = orgUnit = null;
            }
        }

        /// <summary>
        /// Submits a catalog request on behalf of the user with loginId and returns the created
        /// request's data. The order is fixed: build template parameters, overlay caller values,
        /// resolve validation lists, auto-fill, then check required values, unmatched list values
        /// and types. The first failing check returns its own status. The values are submitted
        /// keyed by par-&lt;recid&gt;, the request is fulfilled at once, and its data is read back
        /// with GetRequestData.
        /// </summary>
        public OBTATECSubmitRequestResponse SubmitRequest(
	        string sessionKey,
	        string tenantId,
	        string subscriptionId,
	        List<OBTATECServiceReqParam> srparameters,
            string loginId
            )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:SubmitRequest");
            var response = new OBTATECSubmitRequestResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    string empId, orgUnit;
                    FindEmployeeAndOrgUnitIds(sessionKey, tenantId, loginId, out empId, out orgUnit);
                    if (empId != null)
                    {
                        var packageResponse = GetPackageData(sessionKey, tenantId, subscriptionId);
                        if (packageResponse.status == "Success")
                        {

                            // Only parameters defined on the subscription are submitted. Caller
                            // values under any other name are dropped by
                            // UpdateInternalParamValues.
                            var srtParams = packageResponse.srSubscription.lstParameters;

                            var srtintParams = BuildInternalParams(srtParams);

                            UpdateInternalParamValues(srtintParams, srparameters);

                            // Must come before auto-fill, which reads the "-recId" companions this
                            // step fills.
                            UpdateValidationListValues(sessionKey, tenantId, srtintParams);

                            // Runs before the required check, so auto-filled values count as
                            // supplied.
                            var errorAutoFill = UpdateAutoFilledValues(sessionKey, tenantId, srtintParams);
                            if (errorAutoFill != string.Empty)
                            {
                                blockTimer.EndTimingAndWriteLog();
                                return (new OBTATECSubmitRequestResponse()
                                {
                                    status = "AutoFillError",
                                    exceptionReason = errorAutoFill
                                });
                            }

                            var rfValidation = RequiredParameterValidation(srtintParams);
                            if (rfValidation != string.Empty)
                            {
                                blockTimer.EndTimingAndWriteLog();
                                return (new OBTATECSubmitRequestResponse()
                                {
                                    status = "ReqParamsNotFilled",
                                    exceptionReason = rfValidation
                                });
                            }

                            // Relies on UpdateValidationListValues having left a companion empty
                            // when no list row matched.
                            var validatedDataConstraintMessage = ValidatedParamValidation(srtintParams);
                            if (validatedDataConstraintMessage != string.Empty)
                            {
                                blockTimer.EndTimingAndWriteLog();
                                return (new OBTATECSubmitRequestResponse()
                                {
                                    status = "ValidationValuesMismatch",
                                    exceptionReason = validatedDataConstraintMessage
                                });
                            }

                            // Runs last because it rewrites phone and SSN values to digits in
                            // place. Those rewritten values are the ones copied into data below.
                            var paramTypeValidation = ParamTypeValidation(srtintParams);
                            if (paramTypeValidation != string.Empty)
                            {
                                blockTimer.EndTimingAndWriteLog();
                                return (new OBTATECSubmitRequestResponse()
                                {
                                    status = "ParameterTypeMismatch",
                                    exceptionReason = paramTypeValidation
                                });
                            }

                            // Keys are strParName, so par-ABC and par-ABC-recId both go in. A
                            // repeated key keeps the last value written.
                            var data = new Dictionary<string, object>();
                            foreach (var srtintparam in srtintParams)
                            {
                                data[srtintparam.strParName] = srtintparam.strParValue;
                            }

                            HEAT.ServiceCatalog.Models.ServiceReq.ServiceRequestResult result;
                            using (IConnection connection = new Connection(contextResponse.context))
                            {
                                // The call receives the CreatExecuteAction, GetSmtpConfig and
                                // GetAttachmentContent callbacks, plus a lambda that reads the
                                // tenant's DL attachment configuration. They are handed to the
                                // controller and not called here.
                                result = ServiceReqController.SubmitRequestForUser(
                                    subscriptionId, //This should be the subscription ID always
                                    null,
                                    data,
                                    new List<String[]>(),
                                    new List<String[]>(),
                                    empId,
                                    orgUnit,
                                    null,
                                    null,
                                    null,
                                    true,
                                    false,
                                    connection,
                                    contextResponse.context,
                                    CreatExecuteAction,
                                    () =>
                                    {
                                        return ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(contextResponse.context.ApplicationID());
                                    },
                                    appId => { return GetSmtpConfig(appId); },
                                    (context, attachmentId, attachmentName, contentType) => { return GetAttachmentContent(context, attachmentId, attachmentName, contentType); });
                            }
                            // On failure the method returns at once with the controller's
                            // ErrorText, and nothing is fulfilled.
                            if (!result.IsSuccess)
                            {
                                return (new OBTATECSubmitRequestResponse()
                                {
                                    status = "SubmitRequestFailed",
                                    exceptionReason = result.ErrorText
                                });
                            }
                            else
                            {
                                //Need to make sure we fulfil the request right away to trigger the process
                                FulfillmentController.Fulfill(result.ServiceRequests[0].strRequestRecId, contextResponse.context, CreatExecuteAction, appId => { return GetSmtpConfig(appId); }, (context, attachmentId, attachmentName, contentType) => { return GetAttachmentContent(context, attachmentId, attachmentName, contentType); }, false);

                                // ServiceRequests[0] is used for both fulfilment and the
                                // read-back. GetRequestData takes the request number and resolves
                                // it to a record id through another search.
                                var reqData = GetRequestData(sessionKey, tenantId, result.ServiceRequests[0].strRequestNum);
                                if (reqData.status == "Success")
                                {
                                    response.status = "Success";
                                    response.reqData = reqData.reqData;
                                }
                                else
                                {
                                    response.status = "Error";
                                    // When no reason was set, the status string takes its place,
                                    // for example "NotFound".
                                    response.exceptionReason = reqData.exceptionReason ?? reqData.status;
                                }
                            }
                        }
                        else if (packageResponse.status == "Error")
                        {
                            response.status = packageResponse.status;
                            response.exceptionReason = packageResponse.exceptionReason;
                        }
                        else
                        {
                            // GetPackageData's "NotFound" ends up here as "OfferingNotFound".
                            response.status = "OfferingNotFound";
                        }
                    }
                    else
                    {
                        response.status = "UserNotFound";
                    }
                }
                catch (System.Web.Services.Protocols.SoapException se)
                {
                    response.status = "Error";
                    response.exceptionReason = se.Message;
                }
            }
            else
            {
                response.status = contextResponse.contextStatus;
                response.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return response;
        }

        /// <summary>
        /// Finds the RecId of the ServiceReq whose ServiceReqNumber equals srNumber, using Search.
        /// Returns null when Search reports nothing, and otherwise the first row's RecID.
        /// </summary>
        string GetServiceReqId(string sessionKey,
            string tenantId, 
            string srNumber)
        {
            ObjectQueryDefinition queryDefinition = new ObjectQueryDefinition();
            queryDefinition.Select = new ObjectQueryDefinition.SelectClass()
            {
                Fields = new List<ObjectQueryDefinition.FieldClass>()
                {
                    new ObjectQueryDefinition.FieldClass()
                    {
                        Name = "RecId",
                        Type = "Text"
                    }
                }
            };
            queryDefinition.From = new ObjectQueryDefinition.FromClass()
            {
                Object = "ServiceReq"
            };
            queryDefinition.Where = new List<ObjectQueryDefinition.RuleClass>() {
                new ObjectQueryDefinition.RuleClass() {
                    Join = "AND",
                    Field = "ServiceReqNumber",
                    Condition = "=",
                    Value = srNumber
                }
            };
            string srId;
            var searchResponse = this.Search(sessionKey, tenantId, queryDefinition);
            if (searchResponse.objList != null)
            {
                srId = searchResponse.objList[0][0].RecID;
            }
            else
            {
                srId = null;
            }

            return srId;
        }

        /// <summary>
        /// Returns the full data of a request given its number. Input that does not parse as an
        /// Int32, such as "SR-12", gives "NotFound" without a search. A parsed number is resolved
        /// with GetServiceReqId. The record is then loaded with the employee and user ids of the
        /// session's own user, read through RetrieveUserInfo.
        /// </summary>
        public OBTATECGetRequestDataResponse GetRequestData(
            string sessionKey,
	        string tenantId,
            string strReqNumber
            )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetRequestData");

            var reqDataResponse = new OBTATECGetRequestDataResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    Int32 reqNum;
                    if (Int32.TryParse(strReqNumber, out reqNum))
                    {
                        var srId = GetServiceReqId(sessionKey, tenantId, strReqNumber); 
                        if (srId != null)
                        {
                            using (var connection = new Connection(contextResponse.context))
                            {
                                string userRecId;
                                string employeeRecId;
                                UserInfoController.RetrieveUserInfo(out userRecId, out employeeRecId, contextResponse.context);
                                var sr = ServiceReqController.GetServiceRequestData(srId, connection, employeeRecId, userRecId, contextResponse.context);
                                reqDataResponse.status = "Success";
                                reqDataResponse.reqData = new OBTATECServiceReqRequest(sr);
                            }
                        }
                        else
                        {
                            reqDataResponse.status = "NotFound";
                        }
                    }
                    else
                    {
                        reqDataResponse.status = "NotFound";
                    }            
                }
                catch (System.Web.Services.Protocols.SoapException se)
                {
                    reqDataResponse.status = "Error";
                    reqDataResponse.exceptionReason = se.Message;
                }
            }
            else
            {
                reqDataResponse.status = contextResponse.contextStatus;
                reqDataResponse.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return reqDataResponse;
        }
        #endregion

        #region Service Request
        /// <summary>
        /// Lists up to 1000 allowed values for one parameter of a named offering, each as record
        /// id, stored value and display value (row columns 0, 1 and 2). subStrMatch is passed as
        /// the search text. When depvalItem is given, it must name the form field of the
        /// parameter's first validation constraint, and its value then filters the list; otherwise
        /// the method returns "ConstraintParamNotFound". Both kinds of offering lookup failure
        /// report "OfferingNotFound".
        /// </summary>
        public OBTATECFetchSRValListDataResponse FetchServiceReqValidationListData(
       string sessionKey,
        string tenantId,
        string offeringName,
        string paramName,
        OBTATECDepValItem depvalItem = null,
        // may contain substring to match in the value query
        string subStrMatch = ""
       )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:FetchServiceReqValidationListData");

            var response = new OBTATECFetchSRValListDataResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    var getSubIdResponse = GetSubscriptionId(sessionKey, tenantId, offeringName);

                    if (getSubIdResponse.status == "Success")
                    {
                        var subscrId = getSubIdResponse.subscriptionId;

                        if (GetPackageData(sessionKey, tenantId, subscrId).status == "Success")
                        {
                           // Parameter names are compared exactly and case-sensitively, and the
                           // first match is used.
                           var param = GetPackageData(sessionKey, tenantId, subscrId).srSubscription.lstParameters.FirstOrDefault(
                               item => item.strName == paramName);

                            if (param != null)
                            {
                                List<ValidationListConstraint> queryConstraints = null;
                                if (depvalItem != null)
                                {
                                    if (param.validationConstraints != null && param.validationConstraints.Count > 0 && param.validationConstraints[0].FormFieldName == depvalItem.strParName)
                                    {
                                        queryConstraints = new List<ValidationListConstraint>()
                                        {
                                            new ValidationListConstraint()
                                            {
                                                queryFieldName = param.validationConstraints[0].ConstraintFieldName,
                                                value = depvalItem.strParValue
                                            }
                                        };
                                    }
                                    else
                                    {
                                        response.status = "ConstraintParamNotFound";
                                        blockTimer.EndTimingAndWriteLog();
                                        return response;
                                    }
                                }
                                var queryValidParams = SCValidationListController.QueryValidParameterValues(
                                    param.strRecId,
                                    param.strValidationListRecId,
                                    "",
                                    subStrMatch,
                                    null,
                                    null,
                                    queryConstraints,
                                    1000,
                                    null,
                                    contextResponse.context);

                                var validationListItems = new List<OBTATECValListValue>();
                                foreach (var item in queryValidParams)
                                {
                                    validationListItems.Add(new OBTATECValListValue() { strRecId = (string)item[0], strStoredValue = (string)item[1], strDisplayValue = (string)item[2] });
                                }

                                if (validationListItems.Count > 0)
                                {
                                    response.status = "Success";
                                    response.validationValuesList = validationListItems;
                                }
                                else
                                {
                                    response.status = "ValidationRecordsNotFound";
                                }
                            }
                            else
                            {
                                response.status = "ParameterNotFound";
                            }
                        }
                        else
                        {
                            response.status = "OfferingNotFound";
                        }
                    }
                    else
                    {
                        response.status = "OfferingNotFound";
                    }
                }
                catch (System.Web.Services.Protocols.SoapException se)
                {
                    response.status = "Error";
                    response.exceptionReason = se.Message;
                }
            }
            else
            {
                response.status = contextResponse.contextStatus;
                response.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return response;
        }
        #endregion

        #region Search
        /// <summary>
        /// Default entry point: encrypted fields are included, skip is 0 and no page-size cap is
        /// applied.
        /// </summary>
        public OBTATECIntegrationSearchResponse Search(
            String sessionKey,
            String tenantId,
            ObjectQueryDefinition query,
            String savedSearchId = null)
        {
            return this.Search(sessionKey, tenantId, query, savedSearchId, true);
        }

        /// <summary>
        /// Same as the default overload, except the caller decides whether encrypted fields are
        /// returned.
        /// </summary>
        public OBTATECIntegrationSearchResponse Search(
            String sessionKey,
            String tenantId,
            ObjectQueryDefinition query,
            String savedSearchId,
            bool includeEncryptedFields)
        {
            return Searchinternal(sessionKey, tenantId, query, savedSearchId, 0, false, includeEncryptedFields);
        }

        /// <summary>
        /// Runs an object query through ServiceAPICommon.Select, passing savedSearchId on, and
        /// cleans the rows for transport. With paginationSearch, skip is passed on and query.Top is
        /// capped at the DefaultMaxNumberOfRecordsRestAPI app setting, changing the caller's query
        /// object. With a cap of 100, Top 0 or 500 becomes 100 and Top 50 stays 50. Zero rows give
        /// "NotFound" and leave objList null, which FindEmployeeAndOrgUnitIds and GetServiceReqId
        /// rely on.
        /// </summary>
        OBTATECIntegrationSearchResponse Searchinternal(
            String sessionKey,
            String tenantId,
            ObjectQueryDefinition query,
            String savedSearchId = null,
            int skip = 0,
            bool paginationSearch = false,
            bool includeEncryptedFields = true)
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:Search");

            OBTATECIntegrationSearchResponse response = new OBTATECIntegrationSearchResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);
            List<List<WebServiceBusinessObject>> objList = null;
            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    if (paginationSearch)
                    {
                        int dtPageSize = Convert.ToInt32(ConfigurationManager.AppSettings["DefaultMaxNumberOfRecordsRestAPI"]);
                        if (query.Top == 0 || query.Top > dtPageSize)
                        {
                            query.Top = dtPageSize;
                        }
                        objList = ServiceAPICommon.Select(query, savedSearchId, contextResponse.context,
                            skip: skip,
                            includeEncryptedFields: includeEncryptedFields);
                    }
                    else
                    {
                        objList = ServiceAPICommon.Select(query, savedSearchId, contextResponse.context, includeEncryptedFields: includeEncryptedFields);
                    }
                    if (objList.Count == 0)
                    {
                        response.status = "NotFound";
                    }
                    else
                    {
                        //postprocessing to remove invalid xml data chars in string values
                        objList.ForEach(l => l.ForEach(bo => bo.FieldValues.ForEach(fv =>
                        {
                            // Only values whose runtime type is exactly string are cleaned, and
                            // each run of matched control characters becomes one space.
                            if (fv.Value != null && fv.Value.GetType() == typeof(String))
                            {
                                var fvStr = (string)fv.Value;
                                fv.Value = _rexInvalidCdataChars.Replace(fvStr, " ");
                            }
                            if (fv.Value != null && fv.Value.GetType() == typeof(DataLayer.Date))
                            {
                                // Date-only values become DateTime, combined with a
                                // default-constructed DataLayer.Time.
                                fv.Value = ((DataLayer.Date)fv.Value).ToDateTime(new DataLayer.Time());
                            }
                        })));

                        response.status = "Success";
                        response.objList = objList;
                    }
                    // Called for empty results too, with a count of 0. objList is non-null here
                    // because its Count was read above.
                    TrackMessageforsearch(objList.Count(), query, tenantId, contextResponse.context);
                }
                catch (System.Web.Services.Protocols.SoapException se)
                {
                    response.status = "Error";
                    response.exceptionReason = se.Message;
                }
            }
            else
            {
                response.status = contextResponse.contextStatus;
                response.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return response;
        }

        /// <summary>
        /// Paged variant: it skips the first skip rows and caps query.Top at the configured REST
        /// page size.
        /// </summary>
        public OBTATECIntegrationSearchResponse SearchByPage(
                String sessionKey,
                String tenantId,
                ObjectQueryDefinition query,
                String savedSearchId,
                int skip,
                bool includeEncryptedFields)
        {
            return Searchinternal(sessionKey, tenantId, query, savedSearchId, skip, true, includeEncryptedFields);
        }

        /// <summary>
        /// Sends a search counter only when the tenant has telemetry configuration and the query
        /// either has no where rules or its JSON contains "like" in any case. The whole JSON is
        /// searched, so a field name or value containing "like" also counts. An empty where list
        /// takes precedence, and the Where_Clause property tells the two cases apart.
        /// CountofRecords carries the row count.
        /// </summary>
        public void TrackMessageforsearch(double counter, ObjectQueryDefinition query, string tenantId, SessionContext context)
        {

            var tenantConfig = TelemetryAPI.GetTelemetryConfigCached(context.ApplicationID(), context.LoginID());

            if (tenantConfig != null)
            {
                string queryClause = query.toJSON();

                if (query.Where.Count == 0 || queryClause.Contains("like", StringComparison.OrdinalIgnoreCase))
                {
                    if (query.Where.Count == 0)
                    {
                        Dictionary<String, String> properties = new Dictionary<String, String>(){
                        { "Query", queryClause },
                        { "Where_Clause", "Empty_Where_Clause" }
                        };

                        Dictionary<String, Double> metrics = new Dictionary<String, Double> {
                        { "CountofRecords", counter }
                        };
                        OBTATECIntegrationController.logAccess.TelemetryInstance.TrackServerCounter("OBTATECIntegration: Search", tenantId, tenantId, properties, metrics);
                    }
                    else
                    {
                        Dictionary<String, String> properties = new Dictionary<String, String>(){
                        { "Query", queryClause },
                        { "Where_Clause", "WhereClause_Contains_Like" }
                        };

                        Dictionary<String, Double> metrics = new Dictionary<String, Double> {
                        { "CountofRecords", counter }
                        };
                        OBTATECIntegrationController.logAccess.TelemetryInstance.TrackServerCounter("OBTATECIntegration: Search", tenantId, tenantId, properties, metrics);

                    }
                }


            }


        }
        #endregion

        #region Connection methods
        /// <summary>
        /// Authenticates the user with an ticket and assumes a role for session.
        /// </summary>
        /// <param name="userName">User login id.</param>
        /// <param name="password">User password in plain</param>
        /// <param name="tenantId">Tenant name</param>
        /// <param name="role">Role Name</param>
        /// <returns>BRADALINConnectionResponse</returns>
        public OBTATECIntegrationConnectionResponse Connect(string userName, string password, string tenantId, string role)
        {
            // Authentication failures leave AuthenticateUser as SoapExceptions, not as a status,
            // so they propagate out of Connect unchanged.
            var returnResult = new OBTATECIntegrationConnectionResponse();
            var authRespones = AuthenticateUser(userName, password, tenantId);

            OBTATECIntegrationAuthorizationResponse authResp = null;

            if (authRespones.authenticationStatus == "Success")
            {
                var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
                DataLayer.SessionKey skey = DataLayer.SessionKey.Parse(authRespones.authenticationSessionKey);
                SessionInfo si = SessionInfo.Select(skey.TenantID, skey.SessionID, null);
                DataLayer.ISessionContext context = new SessionContext(si, httpContext);

                // The InternalServices login is not traced as a security login event, and it gets
                // no login-history entry below.
                if (si.LoginId != "InternalServices")
                {
                    SecurityTrace.Instance.TraceEvent(new AuthorizedSecurityEvent(context,
                    SecurityEventType.Login));
                }

                // Authorize user context specifically to a role
                authResp = SetRoleForUserSession(authRespones.authenticationSessionKey, tenantId, role);
                // SetRoleForUserSession returns a new session key bound to the role. It throws a
                // SoapException with code "InvalidRole" when the role cannot be set.
                if (authResp.authorizationStatus == "Success")
                {
                    returnResult.connectionStatus = "Success";
                    returnResult.sessionKey = authResp.authorizationSessionKey;

                    // The session is read again from the role-bound key, so the login history
                    // below records the assigned role through context.CurrentRole().
                    skey = DataLayer.SessionKey.Parse(authResp.authorizationSessionKey);
                    si = SessionInfo.Select(skey.TenantID, skey.SessionID, null);
                    context = new SessionContext(si, httpContext);

                    if (si.LoginId != "InternalServices")
                    {
                        // The login-history entry is written against the role-bound session. It is
                        // recorded as a web login from "OBTATECIntegration API" and uses the
                        // tenant's SecondaryKeyExpirationTimeoutMinutes.
                        SecurityHistoryController.OnLogin(ODB.GetConnectionParams(si.TenantId, si.SessionId), si.SessionId,
                            si.LoginId, string.Empty, LoginType.Web, context.CurrentRole(), Management.ManagementInstance.GetConfiguration(si.TenantId).SecondaryKeyExpirationTimeoutMinutes, null, si.TenantId, true, "OBTATECIntegration API");
                    }

                }
                else
                {
                    returnResult.connectionStatus = "InvalidRole";
                    returnResult.exceptionReason = authResp.exceptionReason;
                }
            }
            else
            {
                returnResult.connectionStatus = authRespones.authenticationStatus;
                returnResult.exceptionReason = authRespones.exceptionReason;
            }

            return returnResult;
        }

        /// <summary>
        /// Disconnect the caller from the connected session.
        /// </summary>
        /// <param name="sessionKey">Authenticated Session key</param>
        /// <param name="tenantId">Connected tenant</param>
        /// <returns>BRADALINConnectionResponse</returns>
        public OBTATECIntegrationConnectionResponse Disconnect(string sessionKey, string tenantId)
        {
            // Logs the session out. The returned response has no fields set.
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:Disconnect");

            OBTATECIntegrationConnectionResponse connResponse = new OBTATECIntegrationConnectionResponse();
            // GetContext throws for a session it cannot validate, so only a valid session reaches
            // Logout.
            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey).context;

            Session.Logout(context, true);

            blockTimer.EndTimingAndWriteLog();
            return connResponse;
        }

        /// <summary>
        /// Authenticate an user and return a session key in response.
        /// </summary>
        /// <param name="userName">User login id</param>
        /// <param name="password">User password in plain</param>
        /// <param name="tenantId">Tenant name</param>
        /// <returns>BRADALINAuthenticationResponse</returns>
        public OBTATECIntegrationAuthenticationResponse AuthenticateUser(string userName, string password, string tenantId)
        {
            // On success it returns status "Success" with the new session key.
            // ValidateSessionException, SSO-required failures and a null session are rethrown as
            // SoapExceptions by ThrowAuthException, with the reason as the code. Other exception
            // types propagate unchanged.
            OBTATECIntegrationAuthenticationResponse authResponse = new OBTATECIntegrationAuthenticationResponse();

            try
            {
                LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:AuthenticateUser");

                HEAT.Legacy.Authentication.Sso.SsoLogin ssoLogin;
                SessionInfo session = Management.ManagementInstance.AuthenticateUser(tenantId, userName, password, Context, out ssoLogin);
                // A null session with no exception is reported with code "SessionKeyIsNull".
                if(session == null)
                    ThrowAuthException(tenantId, userName, "SessionKeyIsNull");

                authResponse.authenticationStatus = nameof(AuthenticationStatus.Success);
                authResponse.authenticationSessionKey = session.GetSessionKey().ToString();

                blockTimer.EndTimingAndWriteLog();
                return authResponse;
            }
            catch (ValidateSessionException vse)
            {
                // The code is the name of the validation exception's ExceptionReason.
                ThrowAuthException(tenantId, userName, vse.ExceptionReason.ToString());
                throw;
            }
            catch (HEAT.Legacy.Authentication.Sso.SsoAuthRequiredException)
            {
                // SSO-only accounts get code "SSOLogin"; the text "SSOLoginNotSupported" only goes
                // to the debug log.
                ThrowAuthException(tenantId, userName, AuthenticationStatus.SSOLogin.ToString(), "SSOLoginNotSupported");
                throw;
            }
        }

        /// <summary>
        /// Writes a debug log entry, then always throws a SoapException whose message, code name
        /// and actor are all authStatusStr. For example, "SessionKeyIsNull" produces a
        /// SoapException with that code.
        /// </summary>
        static void ThrowAuthException(string tenantId, string userName, string authStatusStr, string statusForLog=null)
        {
            var logAccess = new ServiceManager.Logging.LogAccess();
            // statusForLog defaults to null, so the logged line can end with "status = " and
            // nothing after it.
            logAccess.LogDebug(ServiceManager.Logging.SubSystemID.API, new ServiceManager.Logging.LoggingContext(), "SessionKey is null, status = " + statusForLog);
            
            string s = authStatusStr;
            var reasonCode = new XmlQualifiedName(s);
            throw new System.Web.Services.Protocols.SoapException(s, reasonCode, s);
        }

        //used in API and AL
        public string AuthenticateAPI(string userName, string tenantId)
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:AuthenticateAPI");

            TenantDbAuth dbUserSessionCredentials = null;

            // Authentication is handed to the config service. A failure is returned, not thrown,
            // as a null or empty session key, and the status is written to the debug log.
            dbUserSessionCredentials = ServiceFactory.GetService<IConfigServiceAPI>().AuthenticateAPI(userName, tenantId);

            blockTimer.EndTimingAndWriteLog();

            if (string.IsNullOrEmpty(dbUserSessionCredentials.SessionKey))
            {
                var logAccess = new ServiceManager.Logging.LogAccess();
                logAccess.LogDebug(ServiceManager.Logging.SubSystemID.API, new ServiceManager.Logging.LoggingContext(), 
                    "SessionKey is null, status = " + dbUserSessionCredentials.AuthenticationStatus.ToString() + "\ntenantId = " + tenantId);
            }

            return dbUserSessionCredentials.SessionKey;
        }

        //used in API and AL
        public List<string> FindQuickActionByName(string tenantId, string sessionKey, string BOType, string quickActionName)
        {
            // Parameter order here is tenantId then sessionKey, the reverse of most methods in
            // this class.
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

           return WorkflowController.FindQuickActionByName(BOType, quickActionName, contextResponse.context);
              
        }

        /// <summary>
        /// Used when connected via API
        /// </summary>
        public string AuthenticateTenantAPIKey(string apiKey, string tenantId)
        {
            // Exchanges a tenant API key for a session key, passing the client IP and user agent
            // to the config service. A null tenantId is taken from the instance context or,
            // failing that, from the session cookie; when neither exists, null is passed on. As
            // with AuthenticateAPI, failure shows as a null or empty key plus a debug log entry.
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:AuthenticateAPIKey");

            System.Web.HttpRequest httpRequest = System.Web.HttpContext.Current.Request;
            var ipAddress = ServiceAPICommon.GetIpValue(httpRequest);
            var user_agent = httpRequest.UserAgent;
            TenantDbAuth dbUserSessionCredentials = null;

            if (tenantId == null)
            {
                var sessionContext = this.Context ?? IPCMService.GetSessionContextFromCookie();
                if (sessionContext != null)
                {
                    tenantId = sessionContext.ApplicationID();
                }
            }
            dbUserSessionCredentials =
                ServiceFactory.GetService<IConfigServiceAPI>()
                    .AuthenticateWithTenantAPIKey(apiKey, ipAddress, user_agent, tenantId);            
            blockTimer.EndTimingAndWriteLog();

            if (string.IsNullOrEmpty(dbUserSessionCredentials.SessionKey))
            {
                var logAccess = new ServiceManager.Logging.LogAccess();
                logAccess.LogDebug("NullSessionKey", ServiceManager.Logging.SubSystemID.API, ServiceManager.Logging.LoggingContext.FromParameters(dbUserSessionCredentials.TenantId, dbUserSessionCredentials.LoginId, null, dbUserSessionCredentials.SessionId),
                    "SessionKey is null, status = " + dbUserSessionCredentials.AuthenticationStatus.ToString());
            }
            return dbUserSessionCredentials.SessionKey;
        }

        //used in API 
        public OBTATECIntegrationGetRolesResponse GetRolesForUser(string sessionKey, string tenantId)
       {
            // Lists the role names available to the session's own user. roleList stays null when
            // the context status is not valid.
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetRolesForUser");

            List<DataLayer.NameDisplayPair> roleList = null;
            OBTATECIntegrationGetRolesResponse response = new OBTATECIntegrationGetRolesResponse();

            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            { 
                var newRoleList = DataLayer.Security.Authorization.GetCurrentUserRoleNames(contextResponse.context);
                roleList = new List<DataLayer.NameDisplayPair>();
                foreach (var item in newRoleList)
                {
                    roleList.Add(item);
                }
                response.status = "Success";
            }
            else
            {
                response.status = contextResponse.contextStatus;
                response.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
 
            response.roleList = roleList;
            return response;
        }

        //used in API 
        public OBTATECIntegrationAuthorizationResponse SetRoleForUserSession(string sessionKey, string tenantId, string roleName)
        {
            // Binds the session to roleName and returns the key of the role-bound session; Connect
            // gives this key, not the original, to its caller. A role that cannot be set throws a
            // SoapException with code "InvalidRole" instead of returning a status.
            OBTATECIntegrationAuthorizationResponse authResponse = new OBTATECIntegrationAuthorizationResponse();

            string authServiceSessionKey = string.Empty;

            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:SetRoleForUserSession");

            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                SessionKey sk;
                Boolean roleSet;
                sk = ServiceAPI.SessionManagement.SetRoleForUserSession(contextResponse.context, roleName, out roleSet);
                if (roleSet)
                {
                    authServiceSessionKey = sk.ToString();
                    authResponse.authorizationStatus = "Success";
                    authResponse.authorizationSessionKey = authServiceSessionKey;
                }
                else
                {
                    var reasonCode = new XmlQualifiedName("InvalidRole");
                    throw new System.Web.Services.Protocols.SoapException("InvalidRole", reasonCode, "InvalidRole");
                }        
            }
            else
            {
                authResponse.authorizationStatus = contextResponse.contextStatus;
                authResponse.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return authResponse;
        }
        
        /// <summary>
        /// True when any of the current user's role names equals roleName with an ordinal,
        /// case-sensitive comparison. An empty role list gives false.
        /// </summary>
        private static bool IsRoleValidForUser(DataLayer.ISessionContext context, string roleName)
        {
            foreach (var pair in DataLayer.Security.Authorization.GetCurrentUserRoleNames(context))
            {
                if (pair.Name == roleName)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Business object methods

#region V2 API methods
    /// <summary>
    /// Creates a record like CreateObject, but field values are applied in the order given by
    /// fieldsOrder (see SetUpdateFields). A new record id is reserved and registered as an insert
    /// before ProcessData fills and commits it. newObjectIds then maps that id to the saved
    /// record's id, which FindBusinessObject reads back. Any exception, including a missing
    /// mapping, becomes status "Error".
    /// </summary>
    public OBTATECIntegrationCreateBOResponse CreateObjectOrdered(
            string sessionKey,
            string tenantId,
            ObjectCommandData commandData,
            List<OBTATECIntegrationFieldOrder> fieldsOrder
           )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:CreateObjectOrdered");

            SaveAndActionResponse result = new SaveAndActionResponse();

            var createBOreturnResult = new OBTATECIntegrationCreateBOResponse();
            var findboResult = new OBTATECIntegrationFindBOResponse();

            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                var context = contextResponse.context;
                using (var t = new ObjectTransaction(context))
                {
                    try
                    {
                        // The insert op is keyed by this id, which is how SetUpdateFields finds it
                        // in t.Ops.
                        commandData.ObjectId = DataModel.GetNewRecordId();
                        t.AddInsert(true, commandData.ObjectType, commandData.ObjectId);

                        ProcessData(context, t, commandData, result, fieldsOrder, "Create");

                        commandData.ObjectId = result.newObjectIds[commandData.ObjectId];

                        createBOreturnResult.status = "Success";
                        createBOreturnResult.recId = commandData.ObjectId;
                        //should not fail at this point
                        findboResult = FindBusinessObject(sessionKey, tenantId, commandData.ObjectType, commandData.ObjectId);
                        // If the read-back fails, status stays "Success", recId is set and obj is
                        // left null.
                        if (findboResult.status == "Success")
                        {
                            createBOreturnResult.obj = findboResult.obj;
                        }
                    }
                    catch (Exception ex)
                    {
                        createBOreturnResult.status = "Error";
                        createBOreturnResult.exceptionReason = ex.Message;
                    }
                }
            }
            else
            {
                createBOreturnResult.status = contextResponse.contextStatus;
                createBOreturnResult.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return createBOreturnResult;
        }

        /// <summary>
        /// Same flow as CreateObjectOrdered, with fields applied in the order they were given.
        /// </summary>
        public OBTATECIntegrationCreateBOResponse CreateObject(
	        string sessionKey,
	        string tenantId,
	        ObjectCommandData commandData
           )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:CreateObject");
            
            SaveAndActionResponse result = new SaveAndActionResponse();
             
            var createBOreturnResult = new OBTATECIntegrationCreateBOResponse();
            var findboResult = new OBTATECIntegrationFindBOResponse();
              
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                var context = contextResponse.context;
                using (var t = new ObjectTransaction(context))
                {
                    try
                    {
                        commandData.ObjectId = DataModel.GetNewRecordId();
                        t.AddInsert(true, commandData.ObjectType, commandData.ObjectId);

                        ProcessData(context, t, commandData, result, "Create");

                        commandData.ObjectId = result.newObjectIds[commandData.ObjectId];

                        createBOreturnResult.status = "Success";
                        createBOreturnResult.recId = commandData.ObjectId;
                        //should not fail at this point
                        findboResult = FindBusinessObject(sessionKey, tenantId, commandData.ObjectType, commandData.ObjectId);
                        if (findboResult.status == "Success")
                        {
                            createBOreturnResult.obj = findboResult.obj;
                        }
                    }
                    catch (Exception ex)
                    {
                        createBOreturnResult.status = "Error";
                        createBOreturnResult.exceptionReason = ex.Message;
                    }
                }
            }
            else
            {
                createBOreturnResult.status = contextResponse.contextStatus;
                createBOreturnResult.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return createBOreturnResult;
        }

        /// <summary>
        /// Registers a delete for the given type and id, then commits through ProcessData in
        /// "Delete" mode. The tenant's attachment configuration is put on the transaction only when
        /// its SaveType is AmazonS3 or AzureBlob. Any exception becomes status "Error".
        /// </summary>
        public OBTATECIntegrationDeleteBOResponse DeleteObject(
	        string sessionKey,
        	string tenantId, 
	        ObjectCommandData commandData
           )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:DeleteObject");
            
            SaveAndActionResponse result = new SaveAndActionResponse();
              
            var returnResult = new OBTATECIntegrationDeleteBOResponse();
              
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                var context = contextResponse.context;
                var attachFile = ConfigServiceAPIExtensions.GetAttachmentsConfiguration(context.ApplicationID());
                using (var t = new ObjectTransaction(context))
                {
                    try
                    {
                        t.AddDelete(commandData.ObjectType, commandData.ObjectId);
                        if (attachFile != null)
                        {
                            if (attachFile.SaveType == "AmazonS3" || attachFile.SaveType == "AzureBlob")
                            {
                                t.AttachmentsConfiguration = attachFile;
                            }
                        }
                        ProcessData(context, t, commandData, result, "Delete");
                        returnResult.status = "Success";

                    }
                    catch (Exception ex)
                    {
                        returnResult.status = "Error";
                        returnResult.exceptionReason = ex.Message;
                    }
                }
            }
            else
            {
                returnResult.status = contextResponse.contextStatus;
                returnResult.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return returnResult;
        }

        /// <summary>
        /// Updates an existing record. ProcessData in "Update" mode checks that the record exists
        /// and throws otherwise, which becomes status "Error". The localized column names for all
        /// supported cultures are left out of the AddUpdate field list. The full field list still
        /// reaches ProcessData, where SetUpdateLocalizedFields merges those columns with their
        /// default-language field.
        /// </summary>
        public OBTATECIntegrationUpdateBOResponse UpdateObject(
            string sessionKey,
	        string tenantId, 
	        ObjectCommandData commandData
           )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:UpdateObject");
             
            SaveAndActionResponse result = new SaveAndActionResponse();
              
            var returnResult = new OBTATECIntegrationUpdateBOResponse();
            var findboResult = new OBTATECIntegrationFindBOResponse();

            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                var context = contextResponse.context;
                using (var t = new ObjectTransaction(context))
                {
                    try
                    {
                        // Extract localizable columns from command data to prevent 'not a valid moniker' exception
                        var localizableFields = LocalizationController.FindLocalizableFieldsByTable(commandData.ObjectType, context).ToList();

                        var localizableColumnNames = new List<string>();
                        var supportedCulturesForColumns = LocalizationController.GetSupportedCultures(true, context);
                        // For each localizable field, GetLocalizedColumnNames maps cultures to
                        // column names, and only the column names are collected.
                        localizableFields.ForEach(lf => localizableColumnNames.AddRange(LocalizationController.GetLocalizedColumnNames(lf, supportedCulturesForColumns).Select(kvp => kvp.Value)));
                        var updatedFields = commandData.Fields.Where(f => !localizableColumnNames.Contains(f.Name));
                        t.AddUpdate(commandData.ObjectType, commandData.ObjectId, updatedFields, s => s.Name, null);

                        ProcessData(context, t, commandData, result, "Update");

                        returnResult.status = "Success";
                        returnResult.recId = commandData.ObjectId;
                        //should not fail at this point
                        findboResult = FindBusinessObject(sessionKey, tenantId, commandData.ObjectType, commandData.ObjectId);
                        if (findboResult.status == "Success")
                        {
                            returnResult.obj = findboResult.obj;
                        }
                    }
                    catch (Exception e)
                    {
                        returnResult.status = "Error";
                        returnResult.exceptionReason = e.Message;
                    }
                }
            }
            else
            {
                returnResult.status = contextResponse.contextStatus;
                returnResult.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return returnResult;
        }

        /// <summary>
        /// Updates the first record that matches searchFields, or inserts a new one. The loop makes
        /// at most two passes, and attempt only advances when an insert fails with a duplicate-key
        /// or constraint violation. The retry searches again first, so a record that now exists is
        /// found and updated. A second such failure, or any other exception, is rethrown and
        /// reported as "Error".
        /// </summary>
        public OBTATECIntegrationUpsertBOResponse UpsertObject(
            string sessionKey,
	        string tenantId, 
	        ObjectCommandData commandData,
            string[] searchFields
           )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:UpsertObject");
             
            SaveAndActionResponse result = new SaveAndActionResponse();
              
            var returnResult = new OBTATECIntegrationUpsertBOResponse();
            var findboResult = new OBTATECIntegrationFindBOResponse();

            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                var context = contextResponse.context;
                try
                {
                    //upsert is done in two passes. 
                    //The first attempt uses caller transaction, and thus will not clear
                    //the pending values in the transaction, in case there are other SQL constraint exceptions in the caller's transaction
                    //the second attempt clears the transaction, but then can handle all constraint exceptions on its own
                    for (int attempt = 0; attempt < 2; )
                    {
                        // A non-empty result means the update path is taken; an empty one means
                        // insert.
                        var existingObject = ServiceAPICommon.FindExistingUniqueObject(commandData, searchFields, context);
                        if (existingObject.Count == 0)
                        {
                            using (var t = new ObjectTransaction(context))
                            {
                                //if this is not the first attempt...
                                // tell SaveBatch not to expect SQL constraint exceptions
                                //to other callers, since the first attempt handled them.
                                t.IsCallerHandlingSqlConstraintExceptions = (attempt == 0);

                                // A fresh id is reserved on each insert pass, because a failed
                                // pass resets commandData.ObjectId to null.
                                commandData.ObjectId = DataModel.GetNewRecordId();
                                t.AddInsert(true, commandData.ObjectType, commandData.ObjectId);

                                try
                                {
                                    ProcessData(context, t, commandData, result, "Upsert");
                                }
                                catch (Exception ex)
                                {
                                    
                                    if (ex is DuplicateKeyException || ex is ConstraintViolationException)
                                    {
                                        // Try to insert record again
                                        if (++attempt < 2)
                                        { 
                                            // object is not inserted -- reset ObjectId                                          
                                            commandData.ObjectId = null;                                           
                                            continue;
                                        }
                                    }
                                    throw;
                                }
                                // When newObjectIds is set, it maps the reserved id to the saved
                                // record's id; otherwise the reserved id is kept.
                                if (result.newObjectIds != null)
                                {
                                    commandData.ObjectId = result.newObjectIds[commandData.ObjectId];                                  
                                }
                                // break leaves the retry loop, and the using block still disposes
                                // the transaction.
                                break;
                            }
                        }
                        else
                        {
                            var localizableFields =
                                LocalizationController.FindLocalizableFieldsByTable(commandData.ObjectType, context).ToList();

                            var localizableColumnNames = new List<string>();

                            var supportedCulturesForColumns = LocalizationController.GetSupportedCultures(true, context);
                            localizableFields.ForEach(lf => localizableColumnNames.AddRange(LocalizationController.GetLocalizedColumnNames(lf,
                                supportedCulturesForColumns).Select(kvp => kvp.Value)));
                            var updatedFields = commandData.Fields.Where(f => !localizableColumnNames.Contains(f.Name));


                            using (var t = new ObjectTransaction(context))
                            {
                                // When several records match, only the first is updated.
                                commandData.ObjectId = existingObject.First().First().RecID;
                                t.AddUpdate(commandData.ObjectType, commandData.ObjectId, updatedFields, s => s.Name, null);

                                ProcessData(context, t, commandData, result, "Upsert");
                                break;
                            }
                        }
                    }

                    returnResult.status = "Success";
                    returnResult.recId = commandData.ObjectId;
                    //should not fail at this point
                    findboResult = FindBusinessObject(sessionKey, tenantId, commandData.ObjectType, commandData.ObjectId);
                    if (findboResult.status == "Success")
                    {
                        returnResult.obj = findboResult.obj;
                    }

                }
                catch (Exception e)
                {
                    returnResult.status = "Error";
                    returnResult.exceptionReason = e.Message;
                }

            }
            else
            {
                returnResult.status = contextResponse.contextStatus;
                returnResult.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return returnResult;
        }

        /// <summary>
        /// Stores a file as an attachment. Only the file-name part of commandData.fileName is kept,
        /// so "C:\docs\a.txt" becomes "a.txt". Its extension is checked against the tenant's
        /// allowed types before anything is written, and a restricted extension returns
        /// "RestrictedFileExtension".
        /// </summary>
        public OBTATECIntegrationAddAttachmentResponse AddAttachment(
            string sessionKey,
            string tenantId,
            ObjectAttachmentCommandData commandData)
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:AddAttachment");
            var returnresult = new OBTATECIntegrationAddAttachmentResponse();

            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                var context = contextResponse.context;
                var fileName = System.IO.Path.GetFileName(commandData.fileName);
                var attachmentEntity = new AttachmentOp(context, null, fileName);
                // The insert uses the tenant's DL attachment configuration and a new
                // ExecuteAction. Any exception from InsertAttachment becomes status "Error".
                var configD = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(context.ApplicationID());
                if (!AttachmentsController.ValidateAttachmentType(fileName, context))
                {
                    returnresult.status = "RestrictedFileExtension";
                    returnresult.exceptionReason = "The file that you attempted to upload has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload.";
                }
                else
                {
                    try
                    {
                        AttachmentsController.InsertAttachment(new ExecuteAction(), attachmentEntity, configD, commandData);
                        returnresult.status = "Success";
                    }
                    catch (Exception ex)
                    {
                        returnresult.status = "Error";
                        returnresult.exceptionReason = ex.Message;
                    }
                }
            }
            else
            {
                returnresult.status = contextResponse.contextStatus;
                returnresult.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return returnresult;
        }

        /// <summary>
        /// Fetches one record of boType by RecId with all fields and cleans string and date values
        /// the way Searchinternal does. Status starts as "NotFound" and becomes "Success" with the
        /// first row when any row comes back. An empty boType skips the query. ProcessData and the
        /// create, update and upsert methods use it as an existence check or read-back.
        /// </summary>
        public OBTATECIntegrationFindBOResponse FindBusinessObject(
            string sessionKey,
            string tenantId,
            string boType,
            string recId
            )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:FindBusinessObject");

            ObjectQueryDefinition queryDefinition = new ObjectQueryDefinition()
            {
                Select = new ObjectQueryDefinition.SelectClass()
                {
                    All = true
                },
                From = new ObjectQueryDefinition.FromClass()
                {
                    Object = boType
                },
                Where = new List<ObjectQueryDefinition.RuleClass>()
            };

            var whereClause = new ObjectQueryDefinition.RuleClass()
            {
                Condition = "=",
                Field = "RecId",
                Value = recId
            };

            queryDefinition.Where.Add(whereClause);

            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            var returnresult = new OBTATECIntegrationFindBOResponse();

            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    returnresult.status = "NotFound";
                    if (!String.IsNullOrEmpty(boType))
                    {
                        // This query has skip 0, no saved search and includes encrypted fields. It
                        // does not report telemetry.
                        List<List<WebServiceBusinessObject>> objList = ServiceAPICommon.Select(queryDefinition, contextResponse.context, skip:0, includeEncryptedFields: true);
                        //postprocessing to remove invalid xml data chars in string values
                        objList.ForEach(l => l.ForEach(bo => bo.FieldValues.ForEach(fv =>
                        {
                            if (fv.Value != null && fv.Value.GetType() == typeof(String))
                            {
                                var fvStr = (string)fv.Value;
                                fv.Value = _rexInvalidCdataChars.Replace(fvStr, " ");
                            }
                            if (fv.Value != null && fv.Value.GetType() == typeof(DataLayer.Date))
                            {
                                fv.Value = ((DataLayer.Date)fv.Value).ToDateTime(new DataLayer.Time());
                            }
                        })));

                        if (objList.Count > 0 && objList[0].Count > 0)
                        {
                            var fullListObj = objList[0][0];
                            returnresult = new OBTATECIntegrationFindBOResponse()
                            {
                                status = "Success",
                                obj = fullListObj
                            };
                        }
                    }
                }
                catch (System.Web.Services.Protocols.SoapException se)
                {
                    returnresult.status = "Error";
                    returnresult.exceptionReason = se.Message;
                }
            }
            else
            {
                returnresult.status = contextResponse.contextStatus;
                returnresult.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return returnresult;
        }

        
        // query a business object by Field Value Name.  If more than one object is returned, "MultipleResults" is the status
        public OBTATECIntegrationFindBOResponse FindSingleBusinessObjectByField(
            string sessionKey,
            string tenantId,
            string boType,
            string fieldName,
            string fieldValue
        )
        {
            // Builds an equality query on fieldName = fieldValue that selects all fields. The
            // field name goes into the query exactly as given.
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(this.Context, "OBTATECIntegration:FindSingleBusinessObjectByField");
            ObjectQueryDefinition queryDefinition = new ObjectQueryDefinition()
            {
                Select = new ObjectQueryDefinition.SelectClass()
                {
                    All = true
                },
                From = new ObjectQueryDefinition.FromClass()
                {
                    Object = boType
                },
                Where = new List<ObjectQueryDefinition.RuleClass>()
            };

            var whereClause = new ObjectQueryDefinition.RuleClass()
            {
                Condition = "=",
                Field = fieldName,
                Value = fieldValue
            };
            queryDefinition.Where.Add(whereClause);
            OBTATECIntegrationSessionContextResponse contextResponse = this.GetContext(tenantId, sessionKey);
            OBTATECIntegrationFindBOResponse findBOResponse = new OBTATECIntegrationFindBOResponse();
            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    List<List<WebServiceBusinessObject>> list = ServiceAPICommon.Select(queryDefinition, contextResponse.context, skip:0, includeEncryptedFields: true);
                    list.ForEach((l => l.ForEach((bo => bo.FieldValues.ForEach((fv => {
                        if (fv.Value != null && fv.Value.GetType() == typeof(string))
                        {
                            var fvAsString = (string)fv.Value;
                            fv.Value = (object)OBTATECIntegrationController._rexInvalidCdataChars.Replace(fvAsString, " ");
                        }
                        if (fv.Value != null && fv.Value.GetType() == typeof(DataLayer.Date))
                            fv.Value = (object)((DataLayer.Date)fv.Value).ToDateTime(new DataLayer.Time());
                    }))))));
                    // The outer list decides the status: empty gives "NotFound", more than one
                    // entry gives "MultipleResults", and a single entry gives "Success" only when
                    // it holds exactly one object.
                    if (list.Count == 0)
                        findBOResponse.status = "NotFound";
                    else if (list.Count == 1)
                    {
                        if (list[0].Count == 1)
                        {
                            WebServiceBusinessObject serviceBusinessObject = list[0][0];
                            findBOResponse.status = "Success";
                            findBOResponse.obj = serviceBusinessObject;
                        }
                    }
                    else
                        findBOResponse.status = "MultipleResults";
                }
                catch (System.Web.Services.Protocols.SoapException ex)
                {
                    findBOResponse.status = "Error";
                    findBOResponse.exceptionReason = ex.Message;
                }
            }
            else
            {
                findBOResponse.status = contextResponse.contextStatus;
                findBOResponse.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();
            return findBOResponse;
        }

        // query a business object by Field Value Name.  Multiple objects may be returned
        public OBTATECIntegrationSearchResponse FindMultipleBusinessObjectsByField(
            string sessionKey,
            string tenantId,
            string boType,
            string fieldName,
            string fieldValue
        )
        {
            // Same query as FindSingleBusinessObjectByField, but every row is returned, cleaned
            // like the other lookups, or "NotFound" when the result list is empty.
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(this.Context, "OBTATECIntegration:FindMultipleBusinessObjectsByField");
            ObjectQueryDefinition queryDefinition = new ObjectQueryDefinition()
            {
                Select = new ObjectQueryDefinition.SelectClass()
                {
                    All = true
                },
                From = new ObjectQueryDefinition.FromClass()
                {
                    Object = boType
                },
                Where = new List<ObjectQueryDefinition.RuleClass>()
            };

            var whereClause = new ObjectQueryDefinition.RuleClass()
            {
                Condition = "=",
                Field = fieldName,
                Value = fieldValue
            };
            queryDefinition.Where.Add(whereClause);
            OBTATECIntegrationSessionContextResponse contextResponse = this.GetContext(tenantId, sessionKey);
            OBTATECIntegrationSearchResponse findBOResponse = new OBTATECIntegrationSearchResponse();
            if (contextResponse.contextStatus == "ValidContext")
            {
                try
                {
                    List<List<WebServiceBusinessObject>> list = ServiceAPICommon.Select(queryDefinition, contextResponse.context, skip:0, includeEncryptedFields: true);
                    if (list.Count == 0)
                    {
                        findBOResponse.status = "NotFound";
                    }
                    else
                    {
                        list.ForEach((l => l.ForEach((bo => bo.FieldValues.ForEach((fv => {
                            if (fv.Value != null && fv.Value.GetType() == typeof(string))
                            {
                                var fvAsString = (string)fv.Value;
                                fv.Value = (object)OBTATECIntegrationController._rexInvalidCdataChars.Replace(fvAsString, " ");
                            }
                            if (fv.Value != null && fv.Value.GetType() == typeof(DataLayer.Date))
                                fv.Value = (object)((DataLayer.Date)fv.Value).ToDateTime(new DataLayer.Time());
                        }))))));
                        findBOResponse.status = "Success";
                        findBOResponse.objList = list;
                    }
                }
                catch (System.Web.Services.Protocols.SoapException ex)
                {
                    findBOResponse.status = "Error";
                    findBOResponse.exceptionReason = ex.Message;
                }
            }
            else
            {
                findBOResponse.status = contextResponse.contextStatus;
                findBOResponse.exceptionReason = contextResponse.exceptionReason;
            }
            blockTimer.EndTimingAndWriteLog();
            return findBOResponse;
        }

        /// <summary>
        /// Returns the XML schema of one business object, with fields filtered by
        /// ShouldIncludeFieldInXML. An unknown name throws "Object not found". The string is the
        /// document's InnerXml, so it begins with the XML declaration.
        /// </summary>
        public string GetSchemaForObject(
             string sessionKey,
	         string tenantId,
	         string objectName
            )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetSchemaForObject");

            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey).context;

            ITableMetaData tmd = ReadOnly.Get<ITableMetaData>(objectName, context);
            if (tmd == null)
            {
                throw new Exception("Object not found");
            }
            string returnXml = TableMetadataToXml(tmd, context, true).InnerXml;

            blockTimer.EndTimingAndWriteLog();

            return returnXml;
        }

        /// <summary>
        /// Same as GetSchemaForObject, but every field is listed, hidden and system fields
        /// included, in both the Fields and LinkedObjects sections.
        /// </summary>
        public string GetAllSchemaForObject(
             string sessionKey,
	     string tenantId,
	     string objectName
            )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetSchemaForObject");

            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey).context;

            ITableMetaData tmd = ReadOnly.Get<ITableMetaData>(objectName, context);
            if (tmd == null)
            {
                throw new Exception("Object not found");
            }
            string returnXml = TableMetadataToXml(tmd, context, false).InnerXml;

            blockTimer.EndTimingAndWriteLog();

            return returnXml;
        }

        /// <summary>
        /// Returns the TableRef of each table brief that GetAllBrief yields for the session. A
        /// connection is held open while the list is built.
        /// </summary>
        public List<string> GetAllAllowedObjectNames(
         string sessionKey,
	     string tenantId
        )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetAllAllowedObjectNames");

            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey).context;

            using (var t = new Connection(context))
            {
                var sm = ReadOnly.GetAllBrief<ITableMetaDataBrief>(context);
                var retval = new List<string>();

                foreach (var tableMeta in sm)
                {
                    retval.Add(tableMeta.TableRef);
                }

                blockTimer.EndTimingAndWriteLog();

                return retval;
            }
        }
        #endregion

        #region Role Assignment methods

        /// <summary>
        /// Replaces the user's role links with exactly one role. The ids from GetListOfRolesForUser
        /// are unlinked first, each committed separately, and then roleRecId is linked. Returns "1"
        /// when the link ran with status "OK", and "0" otherwise or when nothing was added.
        /// </summary>
        public string SetSingleRoleAssignment(
                 string sessionKey,
	             string tenantId,
	             string userRecId,
	             string roleRecId
                )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:SetSingleRoleAssignment");

            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey).context;
            //remove prior assignments
            var listOfExistingRolesForUser = GetListOfRolesForUser(context, userRecId);

            DeleteRolesForUser(listOfExistingRolesForUser, context, userRecId);

            //set new assignments
            List<String> newRolesForUser = new List<String>();
            newRolesForUser.Add(roleRecId);

            var rudResponse = AddRolesForUser(newRolesForUser, context, userRecId);

            blockTimer.EndTimingAndWriteLog();

            return ((rudResponse.Count > 0) ? rudResponse[0] : 0).ToString();
        }

        /// <summary>
        /// Links each id in roleRecIds to the user, removing the existing links first when
        /// clearExistingAssignments is true. Returns one entry per role: 1 when its link ran with
        /// status "OK", else 0. Two successful roles give [1, 1].
        /// </summary>
        public List<int> SetRoleAssignments(
                 string sessionKey,
                 string tenantId,
                 string userRecId,
                 List<string> roleRecIds,
	             bool clearExistingAssignments)
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:SetSingleRoleAssignment");

            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey).context;
            List<int> rudResponse = null;
            using (var connection = new Connection(context))
            { 
                if (clearExistingAssignments == true)
                {
                    //remove prior assignments
                    var listOfExistingRolesForUser = GetListOfRolesForUser(context, userRecId);
                    DeleteRolesForUser(listOfExistingRolesForUser, context, userRecId);
                }
                rudResponse = AddRolesForUser(roleRecIds, context, userRecId);
            
            }

            blockTimer.EndTimingAndWriteLog();

            return rudResponse;
        }

        #endregion

        #region Meta data reverse index
        /// <summary>
        /// Authenticates with the given credentials; failures throw inside the try and come back as
        /// status "Error". It then clears and rebuilds the metadata reverse index over one
        /// connection, passing ObjectMatchingController.AddObjectMatchings to BuildIndex as a
        /// callback. It reports the index errors, their count, the record count after the rebuild,
        /// and the block time in milliseconds divided by 1000.
        /// </summary>
        public OBTATECIntegrationRebuildMRIResponse RebuildMetaDataIndex(string userName, string password, string tenantId)
        {
            OBTATECIntegrationRebuildMRIResponse response = new OBTATECIntegrationRebuildMRIResponse();
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:AuthenticateUser");

            try
            {
                HEAT.Legacy.Authentication.Sso.SsoLogin ssoLogin;

                SessionInfo session = Management.ManagementInstance.AuthenticateUser(tenantId, userName, password, Context, out ssoLogin);
                if (session == null)
                    ThrowAuthException(tenantId, userName, "SessionKeyIsNull");

                var contextResponse = GetContext(tenantId, session.GetSessionKey().ToString());

                using (var connection = new Connection(contextResponse.context))
                {
                    var context = new MetaDataReverseIndexContext(contextResponse.context, connection);
                    // Clearing first means the record count reflects only entries written by this
                    // build.
                    MetaDataReverseIndex.ClearIndex(context);
                    MetaDataReverseIndex.BuildIndex(context, HEAT.ObjectMatching.Controllers.ObjectMatchingController.AddObjectMatchings);

                    
                    response.IndexErrors = context.Errors;
                    response.ErrorCount = context.Errors.Count();
                    response.RecordCount = MetaDataReverseIndex.GetRecordCount(connection);
                }
                response.Status = "OK";
            }
            catch (Exception e)
            {
                response.Status = "Error";
                response.ExceptionMsg = e.Message;
            }

            blockTimer.EndTimingAndWriteLog();

            response.TimeTaken = blockTimer.BlockMS / 1000;

            return response;            
        }
        #endregion

        #region Private or protected Helper methods
        /// <summary>
        /// Builds &lt;BusinessObject&gt; with &lt;TableName&gt;, a &lt;Fields&gt; list and a
        /// &lt;LinkedObjects&gt; list. Each &lt;Field&gt; carries name, display name, type, length,
        /// HideFromUI, System, IsValidated and an IsLinked attribute. A real link adds &lt;Link&gt;
        /// with the linked table reference, and a field with _RecID and _Category siblings gets an
        /// empty &lt;Link&gt;. LinkedObjects lists the linked table's field names for each
        /// non-empty &lt;Link&gt;, filtered the same way when filterIncludedFields is true. A
        /// linked table that cannot be found throws.
        /// </summary>
        private XmlDocument TableMetadataToXml(ITableMetaData tmd, DataLayer.ISessionContext context, bool filterIncludedFields)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement rootElement = doc.CreateElement("BusinessObject");
            doc.InsertBefore(xmldecl, doc.DocumentElement);
            doc.AppendChild(rootElement);

            XmlElement tableName = doc.CreateElement("TableName");
            tableName.InnerText = tmd.TableName;
            rootElement.AppendChild(tableName);

            XmlElement fieldsRoot = doc.CreateElement("Fields");
            rootElement.AppendChild(fieldsRoot);

            foreach (var pair in tmd.Fields)
            {
                IFieldMetaData fmd = pair.Value;

                //filter fields based on parameter
                if (!filterIncludedFields || (filterIncludedFields && ShouldIncludeFieldInXML(fmd)))
                {

                    XmlElement fieldElement = doc.CreateElement("Field");
                    AddElement(doc, fieldElement, "FieldName", fmd.FieldName);
                    AddElement(doc, fieldElement, "DisplayName", fmd.DisplayName);
                    AddElement(doc, fieldElement, "DataType", fmd.DataType.ToString());
                    AddElement(doc, fieldElement, "Length", fmd.Length.ToString());
                    AddElement(doc, fieldElement, "HideFromUI", fmd.HideFromUI.ToString());
                    AddElement(doc, fieldElement, "System", fmd.System.ToString());
                    // IsValidated is "true" exactly when the table's ValidatedFields has this
                    // field name as a key.
                    if (tmd.ValidatedFields.ContainsKey(fmd.FieldName))
                    {
                        AddElement(doc, fieldElement, "IsValidated", "true");
                    }
                    else
                    {
                        AddElement(doc, fieldElement, "IsValidated", "false");
                    }

                    if (fmd.Link != null)
                    {
                        string tableRef = fmd.Link.LinkTableRef;
                        XmlElement linkElement = doc.CreateElement("Link");
                        linkElement.InnerText = tableRef;
                        fieldElement.AppendChild(linkElement);
                        //setting an attribute helps consumers to remember to query 
                        //the "LinkedObjects" node -- the additional field information might not be integral
                        fieldElement.SetAttribute("IsLinked", "true");
                    }

                    else if (SubPropertyLinkTypeCheck(fmd.FieldName, tmd.Fields) == true)
                    {
                        // Parent of a _RecID/_Category pair (see SubPropertyLinkTypeCheck). Its
                        // empty Link text keeps it out of LinkedObjects.
                        XmlElement linkElement = doc.CreateElement("Link");
                        linkElement.InnerText = string.Empty;
                        fieldElement.AppendChild(linkElement);
                        fieldElement.SetAttribute("IsLinked", "true");
                    }
                    else
                    {
                        fieldElement.SetAttribute("IsLinked", "false");
                    }

                    fieldsRoot.AppendChild(fieldElement);
                }
            }

            using (var connection = new Connection(context))
            {   //add linked objects element
                // The XPath selects fields that received a <Link> child, including the empty ones
                // that the check below skips.
                XmlNodeList fieldList = doc.SelectNodes("/BusinessObject/Fields/Field[Link]");
                XmlElement linkedObjects = doc.CreateElement("LinkedObjects");
                foreach (XmlNode fieldElement in fieldList)
                {
                    var fieldName = fieldElement.SelectSingleNode("FieldName").InnerText;
                    var tableRef = fieldElement.SelectSingleNode("Link").InnerText;
                    if (!string.IsNullOrEmpty(tableRef))
                    {
                        var linktmd = ReadOnly.Get<ITableMetaData>(tableRef, context);
                        if (linktmd == null)
                        {
                            throw new Exception("link Object definition not found");
                        }
                        XmlElement linkRoot = doc.CreateElement("Link");
                        linkRoot.SetAttribute("Name", fieldName);

                        foreach (var pair in linktmd.Fields)
                        {
                            IFieldMetaData fmd = pair.Value;
                            //filter fields based on parameter
                            if (!filterIncludedFields || (filterIncludedFields && ShouldIncludeFieldInXML(fmd)))
                            {
                                XmlElement currentField = doc.CreateElement("Field");
                                currentField.SetAttribute("name", fmd.FieldName);
                                linkRoot.AppendChild(currentField);
                            }
                        }
                        linkedObjects.AppendChild(linkRoot);
                    }
                }
                rootElement.AppendChild(linkedObjects);
            }
            return doc;
        }

        /// <summary>
        /// True when the field list holds both "&lt;name&gt;_RecID" and "&lt;name&gt;_Category",
        /// for example Owner_RecID and Owner_Category for Owner. Names compare case-sensitively,
        /// and the scan stops as soon as both have been seen.
        /// </summary>
        private bool SubPropertyLinkTypeCheck(string potentialParentFieldName, IEnumerable<KeyValuePair<string,IFieldMetaData>> objectFieldMetaData)
        {
            bool foundLinkRecId = false;
            bool foundLinkCategory = false;
            var runtimeFields = objectFieldMetaData.Select(kvp => kvp.Value);
            foreach (var rf in runtimeFields)
            {
                var currName = rf.FieldName;
                if (currName == potentialParentFieldName + "_RecID")
                {
                    foundLinkRecId = true;
                }
                 if (currName == potentialParentFieldName + "_Category")
                {
                    foundLinkCategory = true;
                }               
                if (foundLinkRecId & foundLinkCategory)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends a child element whose text is set through InnerText, so markup characters are
        /// escaped when the document is written, and returns the element.
        /// </summary>
        private XmlElement AddElement(XmlDocument xd, XmlNode parentNode, string nodeName, string nodeValue)
        {
            XmlElement tempElement = xd.CreateElement(nodeName);
            tempElement.InnerText = nodeValue;
            parentNode.AppendChild(tempElement);
            return tempElement;
        }

        /// <summary>
        /// The hidden test comes first, so a hidden field that has a link is included even if it is
        /// also a system field.
        /// </summary>
        private bool ShouldIncludeFieldInXML(IFieldMetaData fmd)
        {
            //if it's hidden, it should be included only if it's a link field
            if (fmd.HideFromUI)
            {
                if (fmd.Link != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            //system fields should not be included
            else if (fmd.System)
            {
                return false;
            }
            //all else should be included
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Used in getobjectschemawithlinks in server to truncate long file names
        /// </summary>
        protected static string TruncateDirectoryName(string filename)
        {
            // Only the directory part is returned, so "dir\file.txt" yields "dir".
            string dirName = Path.GetDirectoryName(filename);

            const int maxDirSize = 100;
            const int ddSize = 10;
            const int fileNameChars = 80;

            // A directory of 100 characters or more keeps its first 10 and last 80 characters
            // joined by "...". A 120-character directory becomes 10 + 3 + 80 = 93 characters, and
            // shorter ones are returned unchanged.
            if (dirName.Length >= maxDirSize)
            {
                dirName = dirName.Substring(0, ddSize) + "..." + dirName.Substring(dirName.Length - fileNameChars);
            }

            return dirName;
        }

        /// <summary>
        /// Overload without field ordering, used by every method here except CreateObjectOrdered.
        /// </summary>
        protected void ProcessData(DataLayer.ISessionContext context, ObjectTransaction t, ObjectCommandData commandData, SaveAndActionResponse result,
            String mode)
        {
            ProcessData(context, t, commandData, result, null, mode);
        }

        /// <summary>
        /// Finishes a transaction that already holds the insert, update or delete op for
        /// commandData.ObjectId. It sets the field values, adds link or unlink ops for each
        /// LinkToExistent entry, then executes, commits and fills result. A link entry names the
        /// related type directly or through a relationship name. It names the related records by
        /// id, which must exist, or by search criteria, in which case every matching record is
        /// linked. Entries with neither add nothing.
        /// </summary>
        protected void ProcessData(DataLayer.ISessionContext context, ObjectTransaction t, ObjectCommandData commandData, SaveAndActionResponse result,
            List<OBTATECIntegrationFieldOrder> fieldsOrder ,String mode)
        {
            var errors = result.errors;


            string objId = commandData.ObjectId;
            string objType = commandData.ObjectType;

            //Return fail because record does not exist
            if (mode == "Update")
            {
                // Existence is checked through FindBusinessObject, which validates the session
                // again and queries all fields of the record.
                if (FindBusinessObject(context.SessionKey(), context.ApplicationID(), objType, objId).status != "Success")
                {
                    throw new Exception("Record '" + objId + "' cannot be found in the business object '" + objType + "'");
                }
            }

            // dataValues stays empty; BuildResponse receives it for the main op through GetF0.
            Dictionary<String, Object> dataValues = new Dictionary<String, Object>();

            ITableMetaData table = ReadOnly.Get<ITableMetaData>(commandData.ObjectType, context);

            // Field values are placed on the op before any link ops are added.
            SetUpdateFields(context, table, t, objId, commandData.Fields, result, fieldsOrder);

            //Handle Creation of Linked Objects
            if (commandData.LinkToExistent != null)
            {
                foreach (LinkEntry tmpLinkEntry in commandData.LinkToExistent)
                {
                    string tmpObjType = string.Empty;
                    if (!string.IsNullOrEmpty(tmpLinkEntry.RelatedObjectType))
                    {
                        tmpObjType = tmpLinkEntry.RelatedObjectType;
                    }
                    else if (!string.IsNullOrEmpty(tmpLinkEntry.RelationshipName))
                    {
                        string relatedObjectType;
                        string relationshipTableRef;
                        // Resolving by relationship name also fills tmpLinkEntry.Relation, which
                        // the link and unlink ops below pass as the relationship table.
                        if (TableExtension.FindRelationshipByDesignerName(context, commandData.ObjectType, tmpLinkEntry.RelationshipName, out relatedObjectType, out relationshipTableRef))
                        {
                            tmpObjType = relatedObjectType;
                            tmpLinkEntry.Relation = relationshipTableRef;
                        }
                        else
                        {
                            throw new System.Web.Services.Protocols.SoapException(
                                 string.Format(S._S("Cannot find business object {0} relationship by name: {1}"), commandData.ObjectType, tmpLinkEntry.RelationshipName),
                                new XmlQualifiedName("BusinessObjectNotFound"));
                        }
                    }
                    else
                    {
                        throw new System.Web.Services.Protocols.SoapException(
                                 S._S("Either RelatedObjectType, either RelationshipName should be specified when linking objects"),
                                new XmlQualifiedName("NoRelationship"));
                    }


                    // RelatedObjectId wins over SearchCriteria when both are present.
                    if (!String.IsNullOrEmpty(tmpLinkEntry.RelatedObjectId) && tmpLinkEntry.RelatedObjectId.Length > 0)
                    {
                        if (ReadOnly.Get<ITableMetaData>(tmpObjType, context) == null)
                        {
                            throw new Exception("Related business object '" + tmpObjType + "' not found");
                        }

                        if (FindBusinessObject(context.SessionKey(), context.ApplicationID(), tmpObjType, tmpLinkEntry.RelatedObjectId).status != "Success")
                        {
                            throw new Exception("Record '" + tmpLinkEntry.RelatedObjectId + "' cannot be found in the related business object '" + tmpObjType + "'");
                        }
                        // Action "unlink" in any case removes the link. "link", any other text or
                        // no action at all adds one.
                        if (tmpLinkEntry.Action != null && tmpLinkEntry.Action.ToLower() == "link")
                        {
                            t.AddLink(true, tmpObjType, tmpLinkEntry.RelatedObjectId, commandData.ObjectType, objId, tmpLinkEntry.Relation);
                        }
                        else if (tmpLinkEntry.Action != null && tmpLinkEntry.Action.ToLower() == "unlink")
                        {
                            t.AddUnlink(true, tmpObjType, tmpLinkEntry.RelatedObjectId, commandData.ObjectType, objId, tmpLinkEntry.Relation);
                        }
                        else
                        {
                            t.AddLink(true, tmpObjType, tmpLinkEntry.RelatedObjectId, commandData.ObjectType, objId, tmpLinkEntry.Relation);
                        }

                    }
                    else if (tmpLinkEntry.SearchCriteria != null && tmpLinkEntry.SearchCriteria.Count > 0)
                    {
                        using (var connection = new Connection(context))
                        {
                            ObjectQuery query = new ObjectQuery(context, connection);

                            query.AddTable(tmpObjType);
                            // Only the related table's primary key is selected; each row's key
                            // becomes the id of a record to link.
                            QueryField keyField = query.AddField(tmpObjType, query.FirstTable.Table.PrimaryKeyFieldRef, null);

                            foreach (var search in tmpLinkEntry.SearchCriteria)
                            {
                                // Parse function if the search criteria value is a function
                                if (search.FieldValue.StartsWith("$function_"))
                                {
                                    // Values starting with $function_ are parsed from
                                    // FieldValueDisplay, while other value expressions are parsed
                                    // from FieldValue. Either way, the criterion's FieldValue is
                                    // overwritten in place.
                                    search.FieldValue = SearchConditionParser.ParseFieldValueFunction(search.FieldValueDisplay, context);
                                }
                                else if (SearchConditionParser.IsValueExpression(search.FieldValue))
                                {
                                    search.FieldValue = SearchConditionParser.ParseFieldValueFunction(search.FieldValue, context);
                                }

                                // A criterion with no object defaults to the related type being
                                // linked.
                                if (string.IsNullOrEmpty(search.ObjectId))
                                {
                                    search.ObjectId = tmpObjType;
                                }

                                // Criteria on another object get a "[<table>.]" prefix, with recId
                                // as the empty string, unless the field name already starts with
                                // "[".
                                if (search.ObjectId != tmpObjType
                                    && !search.FieldName.StartsWith("["))
                                {
                                    string recId = "";
                                    string tableName = SearchConditionParser.ParseTableName(search.ObjectId);
                                    search.FieldName = "[" + tableName + "." + recId + "]" + search.FieldName;
                                }
                            }

                            // A null expression means no filter, and then every record of the
                            // related type is linked.
                            Expression<Func<Record, bool>> where = SearchConditionParser.BuildSearchInfoWhere(tmpLinkEntry.SearchCriteria, query.FirstTable, null, null, context);

                            if (where != null)
                            {
                                query.AddWhere(where);
                            }

                            foreach (var r in query)
                            {
                                t.AddLink(true, tmpObjType, r.of[keyField].GetValue().ToString(), commandData.ObjectType, objId, tmpLinkEntry.Relation);
                            }
                        }
                    }
                }
            }
            // Execute all ops in transaction and process results to be returned.
            ObjectSave.ExecuteAndCommit(t, errors, new ExecuteAction());

            // GetF0 returns the empty dataValues for the main object's op and null for every other
            // op.
            Func<string, IDictionary<string, object>> GetF0 = opId => opId == objId
                ? dataValues
                : null;
            // BuildResponse writes the transaction's outcome into result, which the calling
            // methods then read.
            SaveBatch.BuildResponse(t, GetF0, result, null);
        }

        /// <summary>
        /// Records the field values on the existing op for objectId and sets them on the
        /// transaction. Without fieldsOrder the fields keep their order. With it, fields named
        /// there come first, sorted by Index, followed by the rest in their original order. Fields
        /// A, B, C with order C=1, A=2 become C, A, B; names in fieldsOrder that are absent from
        /// fields are ignored.
        /// </summary>
        protected void SetUpdateFields(DataLayer.ISessionContext context, ITableMetaData table, ObjectTransaction t, String objectId,
            IEnumerable<ObjectCommandDataFieldValue> fields, SaveAndActionResponse result, IEnumerable<OBTATECIntegrationFieldOrder> fieldsOrder)
        {
            List<ObjectCommandDataFieldValue> outFields = new List<ObjectCommandDataFieldValue>();
            if (fieldsOrder == null || fieldsOrder.Count() == 0)
            {
                outFields = fields.ToList();
            }
            else
            {
                var fieldsAndOrder = fields.Join(fieldsOrder,
                    f => f.Name,
                    fo => fo.FieldName,
                    (f, fo) => new { f, fo });

                var orderedFieldsAndOrder = fieldsAndOrder.OrderBy(a => a.fo.Index);

                outFields = orderedFieldsAndOrder.Select(a => a.f).ToList();
                outFields.AddRange(fields.Where(f => !fieldsOrder.Any(fo => fo.FieldName == f.Name)));
            }

            // t.Ops must already hold an op for objectId, added by AddInsert, AddUpdate or
            // AddDelete before ProcessData runs.
            ObjectTransaction.ObjectOp objOp = t.Ops[objectId];
            foreach (ObjectCommandDataFieldValue field in outFields)
            {
                // All raw values are recorded here, including localized columns that
                // SetUpdateLocalizedFields removes next.
                objOp.DataFieldValues.Add(field.Name, field.Value);
            }

            // Removes merged localized entries from outFields, so the loop below sets only the
            // fields that remain.
            SetUpdateLocalizedFields(t, objectId, table.TableRef, outFields, result, context);

            foreach (ObjectCommandDataFieldValue field in outFields)
            {
                SetUpdateField(table, t, objectId, field, result);
            }
        }

        /// <summary>
        /// For each localizable field of the table that appears in fields, gathers its
        /// default-language value and any per-culture columns also present into one
        /// FieldTranslation. It sets that on the transaction and removes all of those entries from
        /// fields. If no culture column comes with the default field, nothing is merged and the
        /// field stays in the list. A culture column sent without its default field also stays in
        /// the list.
        /// </summary>
        protected void SetUpdateLocalizedFields(ObjectTransaction transaction, string objectId, string tableRef, List<ObjectCommandDataFieldValue> fields, SaveAndActionResponse response, ISessionContext context)
        {
            #region Localized Fields
            foreach (var fieldRef in LocalizationController.FindLocalizableFieldsByTable(tableRef, context))
            {
                //We should consider the default language field first and if not set revert to localized fields
                var defaultLanguageField = fields.FirstOrDefault(of => of.Name == fieldRef);

                if (defaultLanguageField != null)
                {
                    bool mergedWithLocalizedFields = false;

                    var localizedField = new FieldTranslation()
                    {
                        FieldName = defaultLanguageField.Name
                    };

                    // The default-language value is tagged with the session's default language
                    // pack. Culture columns get the language pack mapped from their culture key.
                    localizedField.Translations.Add(new Translation()
                    {
                        Culture = context.DefaultLanguagePack(),
                        Value = defaultLanguageField.Value
                    });

                    foreach (var localizedFieldRef in LocalizationController.GetLocalizedColumnNames(fieldRef, LocalizationController.GetSupportedCultures(true, context)))
                    {
                        var localizedFieldODI = fields.FirstOrDefault(of => of.Name == localizedFieldRef.Value);

                        if (localizedFieldODI != null)
                        {
                            fields.Remove(localizedFieldODI);
                            localizedField.Translations.Add(new Translation()
                            {
                                Culture = Global.Localization.GetLanguagePackByCulture(localizedFieldRef.Key),
                                Value = localizedFieldODI.Value
                            });

                            mergedWithLocalizedFields = true;
                        }
                    }

                    if (mergedWithLocalizedFields)
                    {
                        fields.Remove(defaultLanguageField);
                        transaction.SetUpdateLocalizedField(false, objectId, localizedField, response.errors);
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Binary data is set as it is. Otherwise the field must exist in the table, or an
        /// exception naming field and table is thrown. Its value is converted to the field's data
        /// type, with a delegate for the session's default currency. DateRange fields and null
        /// metadata entries pass the value through unconverted.
        /// </summary>
        protected void SetUpdateField(ITableMetaData table, ObjectTransaction t, String objectId, ObjectCommandDataFieldValue field, SaveAndActionResponse result)
        {
            if (field.BinaryData != null)
            {
                t.SetUpdateField(true, objectId, field.Name, field.BinaryData, result.errors);
            }
            else
            {
                object val = field.Value;

                if (table.Fields.ContainsKey(field.Name))
                {
                    if (table.Fields[field.Name] != null && table.Fields[field.Name].DataType != DBDataType.DateRange)
                    {
                        val = DBDataTypeConversion.ConvertValueToType(table.Fields[field.Name].DataType, field.Value, () => CurrencyController.DefaultCurrencyDelegate(t.SessionContext), t.SessionContext);
                    }

                    t.SetUpdateField(true, objectId, field.Name, val, result.errors);
                }
                else
                {
                    throw new Exception("Field '" + field.Name + "' does not exist in the business object '" + table.TableRef + "'");
                }
            }
        }
        #region Core Role functionality duplication
        //Duplicated from Admin Tool
        void DeleteRolesForUser(List<string> roleList, DataLayer.ISessionContext context, string userRecId)
        {
            // An empty list does nothing. Otherwise each role link is removed, executed and
            // committed in turn on one transaction. Removals already committed stay in place if a
            // later one fails with the plain "error" exception.
            if (roleList.Count > 0)
            {
                string userTableRef = CachedUserInfo.GetCurrentUserTable(context).TableRef;

                using (var t = new ObjectTransaction(context))
                {
                    foreach (string newRoleRecId in roleList)
                    {
                        //remove role association from user
                        t.AddUnlink(true, userTableRef, userRecId, "Bradalin_def_role#", newRoleRecId, "");
                        
                        // A plain ExecuteAction is used, and a fresh response per role collects
                        // that role's errors.
                        IExecuteAction nullExecuteAction = new global::DataLayer.ExecuteAction();
                        SaveAndActionResponse response = new SaveAndActionResponse();

                        t.Execute(response.errors, nullExecuteAction, response);
                        if (response.errors.HasErrors())
                        {
                            throw new Exception(@"error");
                        }
                        t.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Duplicated from Admin Tool UserController for API
        /// </summary>
        List<int> AddRolesForUser(List<string> newRolesForUser, DataLayer.ISessionContext context, string userRecId)
        {
            // Links each role to the user one at a time on a shared transaction, committing after
            // each. A role whose execution reports errors throws a plain "error" exception, and
            // roles committed before it stay linked. The result has one entry per role in input
            // order: 1 for response status "OK", otherwise 0.
            List<int> addRoleResponse = new List<int>();

            string userTableRef = CachedUserInfo.GetCurrentUserTable(context).TableRef;
            using (var t = new ObjectTransaction(context))
            {
                foreach (string newRoleRecId in newRolesForUser)
                {
                    //add role association to user
                    t.AddLink(true, userTableRef, userRecId, "Bradalin_def_role#", newRoleRecId, "");
                    IExecuteAction nullExecuteAction = new global::DataLayer.ExecuteAction();
                    SaveAndActionResponse response = new SaveAndActionResponse();

                    t.Execute(response.errors, nullExecuteAction, response);
                    if (response.errors.HasErrors())
                    {
                        throw new Exception(@"error");
                    }

                    if (response.status == "OK")
                    {
                        addRoleResponse.Add(1);
                    }
                    else
                    {
                        addRoleResponse.Add(0);
                    }
                    t.Commit();
                }
            }
            return addRoleResponse;
        }
        #endregion

        #endregion

        #region New API Methods


        /// <summary>
        /// Returns up to 1000 recent users with a login as name/display pairs. Callers without
        /// admin-tool rights get status "Error". nameStartsWith filters by display-name prefix,
        /// comparing upper-cased text, so "jo" matches "John Smith"; null or empty returns all.
        /// </summary>
        public OBTATECGetUsersResponse GetUsers(
            string sessionKey,
            string tenantId,
            string nameStartsWith
            )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetUsers");

            var response = new OBTATECGetUsersResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);
            if (contextResponse.contextStatus == "ValidContext")
            {
                var context = contextResponse.context;
                try
                {

                    if (!DataLayer.Security.Authorization.CanRunAdminTool(context))
                    {
                        throw new Exception(S._S("You do not have administrative privileges!"));
                    }

                    var listUsers = AppDesignCtrl.GetRecentUsersWithLogin(1000, context).Select(p => new DataLayer.NameDisplayPair() { Name = p[0], DisplayName = p[1] });

                    response.usersList = string.IsNullOrEmpty(nameStartsWith) ? listUsers.ToList() :
                    listUsers.Where(p => p.DisplayName.ToUpper().StartsWith(nameStartsWith.ToUpper())).ToList();

                    response.status = "Success";
                }
                catch (Exception ex)
                {
                    response.status = "Error";
                    response.exceptionReason = ex.Message;
                }
            }
            else
            {
                response.status = contextResponse.contextStatus;
                response.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return response;
        }

        /// <summary>
        /// Returns all role names in the given language pack. A non-empty roleStartsWith keeps only
        /// display names starting with it, compared after upper-casing both sides.
        /// </summary>
        public OBTATECGetRolesResponse GetRoles(string sessionKey,
            string tenantId,
            string roleStartsWith,
            string languagePack
            )
        {
            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:GetRoles");

            var response = new OBTATECGetRolesResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);
            if (contextResponse.contextStatus == "ValidContext")
            {

                var context = contextResponse.context;
                try
                {
                    response.rolesList = string.IsNullOrEmpty(roleStartsWith) ? DataLayer.Security.Authorization.GetAllRoleNames(context, languagePack) :
                        DataLayer.Security.Authorization.GetAllRoleNames(context, languagePack).Where(p => p.DisplayName.ToUpper().StartsWith(roleStartsWith.ToUpper())).ToList();

                    response.status = "Success";
                }
                catch (Exception ex)
                {
                    response.status = "Error";
                    response.exceptionReason = ex.Message;
                }
            }
            else
            {
                response.status = contextResponse.contextStatus;
                response.exceptionReason = contextResponse.exceptionReason;
            }

            blockTimer.EndTimingAndWriteLog();

            return response;
        }

        /// <summary>
        /// Queues the named integration to run now, for callers with admin-tool rights, and returns
        /// its queue id. On any failure, integrationQueueId is the empty string and status is
        /// "Error".
        /// </summary>
        public OBTATECIntegrationScheduleNowResponse IntegrationScheduleNow(
            string sessionKey,
	        string tenantId,
	        string integrationName)
        {

            LogHelperBlockTimer blockTimer = new LogHelperBlockTimer(Context, "OBTATECIntegration:IntegrationScheduleNow");

            var returnresult = new OBTATECIntegrationScheduleNowResponse();

            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);

            if (contextResponse.contextStatus == "ValidContext")
            {
                var context = contextResponse.context;
                try
                {
                    if (!DataLayer.Security.Authorization.CanRunAdminTool(context))
                    {
                        throw new Exception(S._S("You do not have administrative privileges!"));
                    }

                    var queueId = IntegrationController.ScheduleNow(integrationName, context);
                    returnresult.status = "Success";
                    returnresult.integrationQueueId = queueId;
                    returnresult.exceptionReason = string.Empty;

                }
                catch (Exception ex)
                {
                    returnresult.status = "Error";
                    returnresult.exceptionReason = ex.Message;
                    returnresult.integrationQueueId = string.Empty;
                }
            }
            else
            {
                returnresult.status = contextResponse.contextStatus;
                returnresult.exceptionReason = contextResponse.exceptionReason;
                returnresult.integrationQueueId = string.Empty;
            }

            blockTimer.EndTimingAndWriteLog();

            return returnresult;
        }
        #endregion

        /// <summary>
        /// Factory passed to SubmitRequestForUser and Fulfill; each call gives a new ExecuteAction.
        /// </summary>
        static DataLayer.IExecuteAction CreatExecuteAction()
        {
            return new global::DataLayer.ExecuteAction();
        }
        /// <summary>
        /// Callback for request submission and fulfilment. It reads an attachment's bytes in the
        /// requested content type.
        /// </summary>
        static byte[] GetAttachmentContent(DataLayer.ISessionContext context, string attachmentId, string attachmentName, string contentType)
        {
            var attachFile = new AttachmentSend(context, attachmentId, attachmentName);
            return attachFile.Read(contentType);
        }

        /// <summary>
        /// Callback that returns the SMTP settings for an application id from the management
        /// instance.
        /// </summary>
        static DALSATIA.Email.SmtpConfig GetSmtpConfig(string appId)
        {
            return Management.ManagementInstance.GetSmtpConfig(appId);
        }
        #endregion

        #endregion
    }
}
