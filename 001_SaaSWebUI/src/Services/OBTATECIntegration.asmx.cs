using System;
using System.Collections.Generic;
using System.Xml;
using System.Web;
using System.Web.Services;
using SaaS.WebUI.Exceptions;
using Throttling.Inbound.SoapExtensions;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.MetaObject;
using DataLayer;
using DataLayer.Security;
using CentralConfig.Contract;
using System.Web.Services.Protocols;
using System.Web.Script.Services;
using ServiceManager.Logging;
using System.Linq;

namespace SaaS.WebUI.Services
{

    [WebService(Namespace="SaaS.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ScriptService]
    public class OBTATECIntegration : ServiceAPIBase
    {

        private const string IncludeEncryptedFieldsFeatureName = "IncludeEncryptedFields";

        private ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        internal void HandleConnectionException(ValidateSessionException exception)
        {

            if (exception.ExceptionReason == AuthenticationStatus.SessionExpired)
            {
                XmlQualifiedName qualifiedName = new XmlQualifiedName("SessionExpired");
                throw new SoapException(exception.Message, qualifiedName, "SessionExpired", exception);
            }
            else if (exception.ExceptionReason == AuthenticationStatus.BadTenant)
            {
                XmlQualifiedName qualifiedName = new XmlQualifiedName("TenantNotFound");
                throw new SoapException(exception.Message, qualifiedName, "TenantNotFound", exception);
            }
            else if (exception.ExceptionReason == AuthenticationStatus.TenantInMaintenance)
            {
                XmlQualifiedName qualifiedName = new XmlQualifiedName("TenantInMaintenance");
                throw new SoapException(exception.Message, qualifiedName, "TenantInMaintenance", exception);
            }
        }

        [WebMethod(Description = "Return list of categories in the Service Catalog")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECGetCategoriesResponse GetCategories(string sessionKey, string tenantId)
        {

            OBTATECGetCategoriesResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetCategories(sessionKey, tenantId);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Fetch all available service catalog templates
        /// </summary>
        /// <param name="sessionKey">Authentication Session Key</param>
        /// <returns></returns>
        [WebMethod(Description = "Return full list of Request Offerings")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECGetTemplatesResponse GetAllTemplates(string sessionKey, string tenantId)
        {
            OBTATECGetTemplatesResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetAllTemplates(sessionKey, tenantId);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Fetch service catalog templates based on a template category
        /// </summary>
        /// <param name="sessionKey">Authentication Session Key</param>
        /// <param name="categoryid">category that is to be constrained for the search</param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of Request Offerings, based on the specified category id")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECGetTemplatesResponse GetCategoryTemplates(string sessionKey, string tenantId, string categoryid, string searchString, int? maxCount)
        {
            OBTATECGetTemplatesResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetCategoryTemplates(sessionKey, tenantId, categoryid, searchString, maxCount);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Return the Service Catalog Offering Id, when provided with the service name
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="tenantId"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        [WebMethod(Description = "Return the Id of the Request Offering, based on the supplied name")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECGetSubscriptionIdResponse GetSubscriptionId(string sessionKey, string tenantId, string name)
        {
            OBTATECGetSubscriptionIdResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetSubscriptionId(sessionKey, tenantId, name);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Fetch the service catalog package structure
        /// </summary>
        /// <param name="sessionKey">Authentication Session Key</param>
        /// <param name="strSubscrRecId">Subscriptin RecId</param>
        /// <returns></returns>
        [WebMethod(Description = "Return the contents of the specified Request Offering")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECGetPackageDataResponse GetPackageData(string sessionKey, string tenantId, string strSubscrRecId)
        {
            OBTATECGetPackageDataResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetPackageData(sessionKey, tenantId, strSubscrRecId);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Check to see if user has rights to create a Request for the given Request Offering
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="tenantId"></param>
        /// <param name="loginId"></param>
        /// <param name="reqOfferingName"></param>
        /// <returns></returns>
        [WebMethod(Description = "Check to see if the given user can access a specific Request Offering")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECUserCanAccessReqOfferingResponse UserCanAccessRequestOffering(string sessionKey, string tenantId, string loginId, string reqOfferingName)
        {
            OBTATECUserCanAccessReqOfferingResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.UserCanAccessRequestOffering(sessionKey, tenantId, loginId, reqOfferingName);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Submit a Service Request
        /// </summary>
        /// <param name="sessionKey">Authentication Session Key</param>
        /// <param name="tenantId">Tenant's context</param>
        /// <param name="subscriptionId">Subscription RecId</param>
        /// <param name="srparameters">Service Request Parameters</param>
        /// <param name="loginId">The user's login Id</param>
        /// <returns></returns>
        [WebMethod(Description = "Submit the Service Request")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECSubmitRequestResponse SubmitRequest(string sessionKey, string tenantId, string subscriptionId, List<OBTATECServiceReqParam> srparameters, string loginId)
        {


            OBTATECSubmitRequestResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.SubmitRequest(sessionKey, tenantId, subscriptionId, srparameters, loginId);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Fetch the details of the Service Request
        /// </summary>
        /// <param name="sessionKey">Authentication Session Key</param>
        /// <param name="tenantId">Tenant ID</param>
        /// <param name="strReqNumber">Service Request Id</param>
        /// <returns></returns>
        [WebMethod(Description = "Get the Service Request details")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECGetRequestDataResponse GetRequestData(string sessionKey, string tenantId, string strReqNumber)
        {
                    OBTATECGetRequestDataResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetRequestData(sessionKey, tenantId, strReqNumber);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);

                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Fetch the Request Form Validation List for the given Offering and Name
        /// </summary>
        /// <param name="sessionKey">Authentication Session Key</param>
        /// <param name="tenantId">Tenant ID</param>
        /// <param name="offeringName">The Request Offering name</param>
        /// <param name="paramName">Request Form Field Name</param>
        /// <returns></returns>
        [WebMethod(Description = "Fetch the allowed values for the drop-down list parameter")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECFetchSRValListDataResponse FetchServiceReqValidationListData(string sessionKey, string tenantId, string offeringName, string paramName, OBTATECDepValItem depvalItem, string subStrMatch)
        {
            OBTATECFetchSRValListDataResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.FetchServiceReqValidationListData(sessionKey, tenantId, offeringName, paramName, depvalItem, subStrMatch);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        #region Generic methods

        /// <summary>
        /// Search for an existing business object record
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="query">an ObjectQueryDefinition which expresses the search criteria, <br/>for identifying the business object record</param>
        /// <returns>An OBTATECIntegrationSearchResponse object, with the matching business objects <br/>returned via the objList field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the business object record, using the specified search criteria</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>query: </b>an ObjectQueryDefinition which expresses the search criteria, for identifying the business object record</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationSearchResponse object, with the matching business objects returned via the objList field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationSearchResponse Search(string sessionKey, string tenantId, ObjectQueryDefinition query)
        {
            OBTATECIntegrationSearchResponse reply = null;

            try
            {
                bool shouldIncludeEncryptedFields = ShouldIncludeEncryptedFields(GetContext(sessionKey));

                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.Search(sessionKey, tenantId, query, null, shouldIncludeEncryptedFields);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the business object record, using the specified search criteria</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>query: </b>an ObjectQueryDefinition which expresses the search criteria, for identifying the business object record</dd><dd><b>Skip: </b> integer value which indicates the number of records that need to be skippped from top from the result set(i.e simillar to offset parameter) </dd><dd><b>query.Top: </b> this parameter is part of ObjectQueryDefinition,Top value is considered as page size parameter, if top is not specified then by default returns 100 records </dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationSearchResponse object, with the matching business objects returned via the objList field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationSearchResponse PaginationSearch(string sessionKey, string tenantId, ObjectQueryDefinition query, int skip)
        {
            OBTATECIntegrationSearchResponse reply = null;

            try
            {
                bool shouldIncludeEncryptedFields = ShouldIncludeEncryptedFields(GetContext(sessionKey));

                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.SearchByPage(sessionKey, tenantId, query, null, skip, shouldIncludeEncryptedFields);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Search for an existing business object record
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="query">an ObjectQueryDefinition which expresses the search criteria, <br/>for identifying the business object record</param>
        /// <param name="savedSearchId">the id of the savedsearch </param>
        /// <returns>An OBTATECIntegrationSearchResponse object, with the matching business objects <br/>returned via the objList field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the business object record, using the specified search criteria</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>query: </b>an ObjectQueryDefinition which expresses the search criteria, for identifying the business object record</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationSearchResponse object, with the matching business objects returned via the objList field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationSearchResponse SearchBySavedSearch(string sessionKey, string tenantId, ObjectQueryDefinition query, string savedSearchId = null)
        {
            OBTATECIntegrationSearchResponse reply = null;

            try
            {
                bool shouldIncludeEncryptedFields = ShouldIncludeEncryptedFields(GetContext(sessionKey));

                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.Search(sessionKey, tenantId, query, savedSearchId, shouldIncludeEncryptedFields);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Performs authentication with the given user name and tenant ID
        /// </summary>
        /// <param name="userName">LoginID of the User</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="role"></param>
        /// <returns>An OBTATECIntegrationConnectionResponse object, with the session key <br/>returned via the sessionKey field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>authenticates a user with the given tenant id and password</dd><dt><i><b>Parameters</b></i></dt><dd><b>userName: </b>LoginID of the User</dd><dd><b>password: </b>User Password</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>role: </b>name of the role desired</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationConnectionResponse object, with the session key returned via the sessionKey field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 2)]
        public OBTATECIntegrationConnectionResponse Connect(string userName, string password, string tenantId, string role)
        {

            OBTATECIntegrationConnectionResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.Connect(userName, password, tenantId, role);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Performs disconnection for the given session key
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <returns>An OBTATECIntegrationConnectionResponse object, with the appropriate status</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>disconnects the user from the tenant</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationConnectionResponse object, with the appropriate status</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationConnectionResponse Disconnect(string sessionKey, string tenantId)
        {
            OBTATECIntegrationConnectionResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.Disconnect(sessionKey, tenantId);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Authenticates a user with the given tenant id and password
        /// </summary>
        /// <param name="userName">LoginID of the User</param>
        /// <param name="password">User Password</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <returns>valid session key on success, or throws an exception on failure</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>authenticates a user with the given tenant id and password</dd><dt><i><b>Parameters</b></i></dt><dd><b>userName: </b>LoginID of the User</dd><dd><b>password: </b>User Password</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dt><i><b>Return value</b></i></dt><dd>valid session key on success, or throws an exception on failure</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 2)]
        public OBTATECIntegrationAuthenticationResponse AuthenticateUser(string userName, string password, string tenantId)
        {
            OBTATECIntegrationAuthenticationResponse reply = new OBTATECIntegrationController(SessionContext).AuthenticateUser(userName, password, tenantId);
            SecurityAssert(reply.authenticationSessionKey);
            return reply;
        }

        /// <summary>
        /// Authenticate web service call for the given user name and tenant.
        /// </summary>
        /// <param name="userName">UserName used for searching in sys_user table (not login id)</param>
        /// <param name="tenantId">TenantId</param>
        /// <returns></returns>
        public string AuthenticateAPI(string userName, string tenantId)
        {
            return new OBTATECIntegrationController(SessionContext).AuthenticateAPI(userName, tenantId);
        }

        /// <summary>
        /// Finds Quick Actions by name.
        /// </summary>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="sessionKey">session key</param>
        /// <param name="BOType">BOType for which the quick action is defined</param>
        /// <param name="quickActionName">Quick Action definition name</param>
        /// <returns></returns>
        [WebMethod(Description = "Return QuickActions by Name")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 0)]
        public List<String> FindQuickActionByName(string tenantId, string sessionKey, string BOType, string quickActionName)
        {

            try
            {
                return new OBTATECIntegrationController(SessionContext).FindQuickActionByName(tenantId, sessionKey, BOType, quickActionName);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Performs authentication for the API call, with the given tenant ID.
        /// </summary>
        /// <param name="apiKey">tenant API-key</param>
        /// <param name="tenantId">tenant id or null</param>
        /// <returns>session key on success, "Failure: " + error message on exception</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>authenticates with the given API-key and tenant id</dd><dt><i><b>Parameters</b></i></dt><dd><b>apiKey: </b>tenant API-key</dd><dd><b>tenantId: </b>tenant id or null</dd><dt><i><b>Return value</b></i></dt><dd>valid session key on success, or throws an exception on failure</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public string AuthenticateTenantAPIKey(string apiKey, string tenantId)
        {
            string result = "";
            try
            {
                result = new OBTATECIntegrationController(SessionContext).AuthenticateTenantAPIKey(apiKey, tenantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId), ex);
                result = "Failure: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Authenticate web service call using API key
        /// </summary>
        /// <param name="apiKey">tenant API-key</param>
        /// <returns></returns>
        public string AuthenticateAPIKey(string apiKey)
        {
            return new OBTATECIntegrationController(SessionContext).AuthenticateTenantAPIKey(apiKey, null);
        }

        /// <summary>
        /// Retrieves the list of roles which are associated with the currently logged-in user
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <returns>An OBTATECIntegrationGetRolesResponse object, with the list of roles for the user <br/>returned via the roleList field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the list of roles which are associated with the given user</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationGetRolesResponse object, with the list of roles for the user <br/>returned via the roleList field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationGetRolesResponse GetRolesForUser(string sessionKey, string tenantId)
        {
            OBTATECIntegrationGetRolesResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetRolesForUser(sessionKey, tenantId);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Performs roles-based authenticating with a specific role, previously fetched with <br/>
        /// a successful call to GetRolesForUser() method.<br/>
        /// Returns a new session key.
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="roleName">name of the role desired</param>
        /// <returns>a new session-key string, or an empty string on error</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>authenticates the user with respect to a given role, and returns a new session-key for use in later operations</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>roleName: </b>name of the role desired</dd><dt><i><b>Return value</b></i></dt><dd>a new session-key string, or an empty string on error</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationAuthorizationResponse SetRoleForUserSession(string sessionKey, string tenantId, string roleName)
        {
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                return controller.SetRoleForUserSession(sessionKey, tenantId, roleName);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }
        /// <summary>
        /// Creates a new business object record
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="commandData">The ObjectCommandData object, which stores information regarding the type, fields, <br/>and links to related business object records</param>
        /// <returns>An OBTATECIntegrationCreateBOResponse object, with the newly created business object returned via the obj field in the response object, if successful</returns>
        public OBTATECIntegrationCreateBOResponse CreateObjectOrdered(string sessionKey, string tenantId, DataLayer.ObjectCommandData commandData, List<OBTATECIntegrationFieldOrder> fieldsOrder)
        {
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                return controller.CreateObjectOrdered(sessionKey, tenantId, commandData, fieldsOrder);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }


        /// <summary> 
        /// Creates a new business object record
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="commandData">The ObjectCommandData object, which stores information regarding the type, fields, <br/>and links to related business object records</param>
        /// <returns>An OBTATECIntegrationCreateBOResponse object, with the newly created business object returned via the obj field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>creates a new business object record, and optionally links to existing related business object records</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>commandData: </b>The ObjectCommandData object, which stores information regarding the type, fields, <br/>and links to related business object records</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationCreateBOResponse object, with the newly created business object returned via the obj field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationCreateBOResponse CreateObject(string sessionKey, string tenantId, DataLayer.ObjectCommandData commandData)
        {
            OBTATECIntegrationCreateBOResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.CreateObject(sessionKey, tenantId, commandData);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Deletes an existing business object record
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="commandData">the ObjectCommandData object, which stores information regarding the recid and type  <br/>of the business object record to delete</param>
        /// <returns>An OBTATECIntegrationDeleteBOResponse object</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>deletes an existing business object record</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>commandData: </b>the ObjectCommandData object, which stores information regarding the recid and type  <br/>of the business object record to delete</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationDeleteBOResponse object</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationDeleteBOResponse DeleteObject(string sessionKey, string tenantId, DataLayer.ObjectCommandData commandData)
        {
            OBTATECIntegrationDeleteBOResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.DeleteObject(sessionKey, tenantId, commandData);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Updates an existing business object record
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="commandData">the ObjectCommandData object, which stores information regarding the type, fields, <br/>and links to related business object records</param>
        /// <returns>An OBTATECIntegrationUpdateBOResponse object, with the updated business object returned via the obj field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>updates an existing business object record, and optionally links / unlinks to existing related business object records</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>commandData: </b>the ObjectCommandData object, which stores information regarding the type, fields, <br/>and links to related business object records</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationUpdateBOResponse object, with the updated business object returned via the obj field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationUpdateBOResponse UpdateObject(string sessionKey, string tenantId, DataLayer.ObjectCommandData commandData)
        {
            OBTATECIntegrationUpdateBOResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.UpdateObject(sessionKey, tenantId, commandData);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Creates a new business object record or updates an existing one and optionally links to existing related business objects
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="commandData">The ObjectCommandData object, which stores information regarding the type, fields, <br/>and links to related business object records</param>
        /// <param name="searchFields">array of field names used to search for an existing object. If null, unique fields are used</param>
        /// <returns>An OBTATECIntegrationUpsertBOResponse object, with the newly created business object returned via the obj field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>creates or updates a business object record, and optionally links to existing related business object records. Race condition safe.</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>commandData: </b>The ObjectCommandData object, which stores information regarding the type, fields, <br/>and links to related business object records</dd><dd><b>searchFields: </b>array of field names used to search for an existing object. If null, unique fields are used</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationUpsertBOResponse object, with the newly created business object returned via the obj field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationUpsertBOResponse UpsertObject(string sessionKey, string tenantId, DataLayer.ObjectCommandData commandData, string[] searchFields)
        {
            OBTATECIntegrationUpsertBOResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.UpsertObject(sessionKey, tenantId, commandData, searchFields);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }


        /// <summary>
        /// Adds an attachment to an existing business object record
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="commandData">an ObjectAttachmentCommandData object, which stores the RecId of the <br/>parent business object record, its type, name of the file to be attached, and the actual <br/>fileData as a byte array</param>
        /// <returns>An OBTATECIntegrationAddAttachmentResponse object</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>adds an attachment to an existing business object record</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>commandData: </b>an ObjectAttachmentCommandData object, which stores the RecId of the <br/>parent business object record, its type, name of the file to be attached, and the actual <br/>fileData as a byte array</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationAddAttachmentResponse object</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationAddAttachmentResponse AddAttachment(string sessionKey, string tenantId, DataLayer.ObjectAttachmentCommandData commandData)
        {
            OBTATECIntegrationAddAttachmentResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.AddAttachment(sessionKey, tenantId, commandData);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Retrieves the attachment for an existing business object record
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="commandData">an ObjectAttachmentCommandData object, which stores the RecId of the <br/>parent business object record, its type, name of the file to be attached, and the actual <br/>fileData as a byte array</param>
        /// <returns>An OBTATECIntegrationReadAttachmentResponse object, with the attachment data <br/>returned via the attachmentData byte array in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the attachment for an existing business object record, as a byte array</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>commandData: </b>an ObjectAttachmentCommandData object, which stores the RecId of the <br/>parent business object record, its type, name of the file to be attached, and the actual <br/>fileData as a byte array</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationReadAttachmentResponse object, with the attachment data returned via the attachmentData byte array in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationReadAttachmentResponse ReadAttachment(string sessionKey, string tenantId, DataLayer.ObjectAttachmentCommandData commandData)
        {
            OBTATECIntegrationReadAttachmentResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.ReadAttachment(sessionKey, tenantId, commandData);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Retrieves a business object record, based on the specified RecId value
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="boType">The name of the business object (e.g. "Incident"). It is not necessary to use <br/>  the Object Reference Notation here.</param>
        /// <param name="recId">RecId of the record for the business object</param>
        /// <returns>An OBTATECIntegrationFindBOResponse object, with the matching business object <br/>returned via the obj field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the business object record, based on the specified RecId value</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>boType: </b>The name of the business object (e.g. ""Incident""). It is not necessary to use <br/>  the Object Reference Notation here.</dd><dd><b>recId: </b>RecId of the record for the business object<dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationFindBOResponse object, with the matching business object returned via the obj field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationFindBOResponse FindBusinessObject(string sessionKey, string tenantId, string boType, string recId)
        {
            OBTATECIntegrationFindBOResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.FindBusinessObject(sessionKey, tenantId, boType, recId);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Retrieves a business object record, based on the specified field name and field value
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="boType">The name of the business object (e.g. "Incident"). It is not necessary to use <br/>  the Object Reference Notation here.</param>
        /// <param name="fieldName">name of the field to match</param>
        /// <param name="fieldValue">value of the field to match</param>
        /// <returns>An OBTATECIntegrationFindBOResponse object, with the matching business object <br/>returned via the obj field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the business object record, based on the specified RecId value</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>boType: </b>The name of the business object (e.g. ""Incident""). It is not necessary to use <br/>  the Object Reference Notation here.</dd><dd><b>recId: </b>RecId of the record for the business object<dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationFindBOResponse object, with the matching business object returned via the obj field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationFindBOResponse FindSingleBusinessObjectByField(string sessionKey, string tenantId, string boType, string fieldName, string fieldValue)
        {
            OBTATECIntegrationFindBOResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.FindSingleBusinessObjectByField(sessionKey, tenantId, boType, fieldName, fieldValue);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }


        /// <summary>
        /// Retrieves business objects records, based on the specified field name and field value.
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="boType">The name of the business object (e.g. "Incident"). It is not necessary to use <br/>  the Object Reference Notation here.</param>
        /// <param name="fieldName">name of the field to match</param>
        /// <param name="fieldValue">value of the field to match</param>
        /// <returns>An OBTATECIntegrationSearchResponse object, with the matching business objects <br/>returned via the objList field in the response object, if successful</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the business object record, based on the specified RecId value</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>boType: </b>The name of the business object (e.g. ""Incident""). It is not necessary to use <br/>  the Object Reference Notation here.</dd><dd><b>recId: </b>RecId of the record for the business object<dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationSearchResponse object, with the matching business objects returned via the objList field in the response object, if successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationSearchResponse FindMultipleBusinessObjectsByField(string sessionKey, string tenantId, string boType, string fieldName, string fieldValue)
        {
            OBTATECIntegrationSearchResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.FindMultipleBusinessObjectsByField(sessionKey, tenantId, boType, fieldName, fieldValue);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Retrieves the schema for a business object, and returns it as a string
        /// The method will filter out system fields such as RecId
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="objectName">Name of the business object, in object reference notation (e.g. "Incident#")</param>
        /// <returns>the schema for the specified business object, as an XML string</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the schema for a business object, as an XML string. <br/>This web method will screen out system fields such as RecId.</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>objectName: </b>Name of the business object, in object reference notation (e.g. ""Incident#"")</dd><dt><i><b>Return value</b></i></dt><dd>the schema for the specified business object, as an XML string</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public string GetSchemaForObject(string sessionKey, string tenantId, string objectName)
        {
            string reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(GetContext(sessionKey));
                reply = controller.GetSchemaForObject(sessionKey, tenantId, objectName);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Retrieves the full schema for a business object (containing all system fields, like RecId), and returns it as a string
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <param name="objectName">Name of the business object, in object reference notation (e.g. "Incident#")</param>
        /// <returns>the schema for the specified business object, as an XML string</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the full schema for a business object (including fields such as RecId), as an XML string</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dd><b>objectName: </b>Name of the business object, in object reference notation (e.g. ""Incident#"")</dd><dt><i><b>Return value</b></i></dt><dd>the schema for the specified business object, as an XML string</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public string GetAllSchemaForObject(string sessionKey, string tenantId, string objectName)
        {
            string reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetAllSchemaForObject(sessionKey, tenantId, objectName);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Retrieves the list of names of all business objects
        /// </summary>
        /// <param name="sessionKey">current session key string</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <returns>an array of string values, corresponding to the names of the business objects</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the list of names of all business objects, available in the tenant</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>current session key string</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dt><i><b>Return value</b></i></dt><dd>an array of string values, corresponding to the names of the business objects in the tenant</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public List<string> GetAllAllowedObjectNames(string sessionKey, string tenantId)
        {
            var sessionContext = GetContext(sessionKey);

            DateTime startTime;
            var logPerfEnabled = ServiceManager.Logging.Central.Logger.Instance.IsPerformanceLogEnabled(sessionContext.ApplicationID(), out startTime);

            List<string> reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(sessionContext);
                reply = controller.GetAllAllowedObjectNames(sessionKey, tenantId);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            if (logPerfEnabled)
            {
                var payload = String.Format("tenantId = {0}", tenantId);
                var sessionContextCore = SaaS.WebUI.Context.ContextConverter.Convert(sessionContext);
                ServiceManager.Logging.Central.Logger.Instance.LogPerformance(
                    sessionContextCore, HttpContext.Current.Request.UserHostAddress, startTime,
                    "ObtaTecIntg.GetAllAllowedObNames", "", payload);
            }

            return reply;
        }

        public string SetSingleRoleAssignment(string sessionKey, string tenantId, string userRecId, string roleRecId)
        {
            string reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.SetSingleRoleAssignment(sessionKey, tenantId, userRecId, roleRecId);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }

            return reply;
        }

        public List<int> SetRoleAssignments(string sessionKey, string tenantId, string userRecId, List<string> roleRecIds, bool clearExistingAssignments)
        {
            List<int> reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.SetRoleAssignments(sessionKey, tenantId, userRecId, roleRecIds, clearExistingAssignments);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Return the list of saved searches associated with the objectId
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="tenantId"></param>
        /// <param name="objectId"></param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of saved searches")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECGetSavedSearchesResponse GetSavedSearches(string sessionKey, string tenantId, string objectId, Int32? maxCount)
        {
            OBTATECGetSavedSearchesResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetSavedSearches(sessionKey, tenantId, objectId, maxCount);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }
            return reply;
        }

        /// <summary>
        /// Return the list of user names
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="tenantId"></param>
        /// <param name="nameStartsWith"></param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of user names")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECGetUsersResponse GetUserNames(string sessionKey, string tenantId, string nameStartsWith)
        {
            OBTATECGetUsersResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetUsers(sessionKey, tenantId, nameStartsWith);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// Return the list of Roles
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <param name="tenantId"></param>
        /// <param name="nameStartsWith"></param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of roles")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECGetRolesResponse GetRoles(string sessionKey, string tenantId, string nameStartsWith, string languagePack)
        {
            OBTATECGetRolesResponse reply = null;
            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.GetRoles(sessionKey, tenantId, nameStartsWith, languagePack);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        /// <summary>
        /// This method is used to ReBuild MetaData Reverse Index
        /// </summary>
        /// <param name="userName">LoginID of the User</param>
        /// <param name="password">User Password</param>
        /// <param name="tenantId">ID of the tenant in question</param>
        /// <returns>Returns list of errors encountered</returns>
        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>repopulates the MetaData Reverse Index for the given tenant</dd><dt><i><b>Parameters</b></i></dt><dd><b>userName: </b>LoginID of the User</dd><dd><b>password: </b>User Password</dd><dd><b>tenantId: </b>ID of the tenant in question</dd><dt><i><b>Return value</b></i></dt><dd>list of errors encountered</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 2)]
        public OBTATECIntegrationRebuildMRIResponse RebuildMetaDataIndex(string userName, string password, string tenantId)
        {
            OBTATECIntegrationRebuildMRIResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.RebuildMetaDataIndex(userName, password, tenantId);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId), ex);
                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        [WebMethod(Description = @"<dl><dt><i><b>Summary</b></i></dt><dd>Run an Integration Job</dd><dt><i><b>Parameters</b></i></dt><dd><b>sessionKey: </b>The session key</dd><dd><b>tenantId: </b>The tenant ID (tenant URL)</dd><dd><b>integrationName: </b>The Integration definition name</dd><dt><i><b>Return value</b></i></dt><dd>An OBTATECIntegrationScheduleNowResponse object</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        [ThrottlingSoapExtension(IndexTenantIdParameter = 1)]
        public OBTATECIntegrationScheduleNowResponse IntegrationScheduleNow(string sessionKey, string tenantId, string integrationName)
        {
            OBTATECIntegrationScheduleNowResponse reply = null;

            try
            {
                OBTATECIntegrationController controller = new OBTATECIntegrationController(SessionContext);
                reply = controller.IntegrationScheduleNow(sessionKey, tenantId, integrationName);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogError(SubSystemID.OBTATEC_INTEGRATIONS, GetLoggingContext(tenantId, sessionKey), ex);

                HandleConnectionException(ex);
                throw;
            }

            return reply;
        }

        #endregion




        /**
         * Method SecurityAssert - Resolves the session from the given session id or the session cookie and,
         * when HTTPS is enforced for authentication, ends a non-HTTPS request with 403 Forbidden.
         * sessionId - Session Id; taken from the session cookie when empty
         */
        private void SecurityAssert(string sessionId = null)
        {
            try
            {
                var httpContext = SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);

                if (string.IsNullOrEmpty(sessionId))
                {
                    sessionId = HEAT.ServiceHelpers.Security.SecurityHelper.GetSidCookie(httpContext)?.Value;
                }

                SessionKey sessionKey = SessionKey.Parse(sessionId);

                var context = new SaaS.WebUI.SessionContext(SessionInfo.Get(sessionKey.TenantID, sessionKey.SessionID), httpContext);

                bool.TryParse(GlobalConstants.getGlobalConstantByName("EnableEnforceHttpsOBTATECAuthentication", context, false)?.Value, out bool enableEnforceHTTPSForAuthentication);

                if (enableEnforceHTTPSForAuthentication && !HttpContext.Current.Request.Url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    this.Context.Response.Status = "403 Forbidden";
                    this.Context.Response.StatusCode = 403;
                    this.Context.Response.End();
                }
            }
            catch (Exception)
            {
            }
        }

        #region BRADALIN SaaS SR Item Payload feature flag

        // Feature flag for enhanced payload, including encrypted fields for the SaaS-BRADALIN Service Item Payload.
        private static bool ShouldIncludeEncryptedFields(ISessionContext context)
        {
            string tenantId = context.ApplicationID();
            var includeEncryptedFieldsFeature = GetCachedIncludeEncryptedFieldsFeature(tenantId);
            if (includeEncryptedFieldsFeature != null)
            {
                return includeEncryptedFieldsFeature.state == TenantFeatureState.Enabled;
            }

            var configService = ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>();
            var tenantFeatures = configService.GetTenantFeatures(tenantId);

            if (tenantFeatures == null || tenantFeatures.Length == 0)
            {
                return false;
            }

            includeEncryptedFieldsFeature = tenantFeatures.FirstOrDefault(f => f.FeatureName.Equals(IncludeEncryptedFieldsFeatureName));
            if (includeEncryptedFieldsFeature != null)
            {
                CacheIncludeEncryptedFieldsFeature(tenantId, includeEncryptedFieldsFeature);
            }

            if (includeEncryptedFieldsFeature == null)
            {
                return false;
            }

            return includeEncryptedFieldsFeature.state == TenantFeatureState.Enabled;
        }

        private static CentralConfig.Contract.FeatureForTenant GetCachedIncludeEncryptedFieldsFeature(string tenantId)
        {
            string key = CreateIncludeEncryptedFieldsCacheKey(tenantId);
            if (HEAT.Cache.HeatCacheController.Cache.TryGetValue(key, out CentralConfig.Contract.FeatureForTenant value))
            {
                return value;
            }

            return null;
        }

        private static void CacheIncludeEncryptedFieldsFeature(string tenantId, CentralConfig.Contract.FeatureForTenant includeEncryptedFieldsFeature)
        {
            string key = CreateIncludeEncryptedFieldsCacheKey(tenantId);
            HEAT.Cache.HeatCacheController.Cache.Insert(key, includeEncryptedFieldsFeature, s_includeEncryptedFieldsCacheConfig);
        }

        private static string CreateIncludeEncryptedFieldsCacheKey(string tenantId)
        {
            return tenantId + ":TenantFeature:" + IncludeEncryptedFieldsFeatureName;
        }

        private static HEAT.Cache.Configuration.ICacheConfiguration s_includeEncryptedFieldsCacheConfig = new HEAT.Cache.Configuration.DefaultCacheConfiguration(TimeSpan.FromMinutes(5.0), false);

        #endregion

    }
}
