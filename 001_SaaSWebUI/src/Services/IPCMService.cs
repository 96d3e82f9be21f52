/*
 * Exposes SOAP and script-callable web methods for external integrations: login and logout, record
 * search, create, update, upsert and delete, attachments, schema and role queries, report upload,
 * token calls and contract-data sends. Almost every web method creates a fresh
 * IPCMServiceController around the inherited SessionContext, forwards its arguments and returns
 * the controller's result unchanged, so no controller state carries over between requests.
 * Failures are logged through one shared static logger under the IntegrationController subsystem
 * and then rethrown with their original stack. A few methods do the work here instead:
 * GetGlobalConstantByName scans the tenant's constants, PublishReport calls the report helper
 * directly, and SynchronizeObjects finds a session from the key or the sid cookie before starting
 * a script.
 */
using SaaS.WebUI.Action;
using SaaS.WebUI.Exceptions;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Script.Services;
using ServiceManager.Logging;
using DataLayer;
using SaaS.WebUI.SSO;
using System.Linq;
using SaaS.WebUI.Management;
using System.Web;
using SaaS.WebUI.Report;
using SaaS.WebUI.Context;
using DataLayer.CSMAnalytics;
using ServiceManager.Shared.Configuration;
using ServiceManager.AppServer;
using ServiceManager.Telemetry.Contract;
using ServiceManager.DataLayer.Contract;
using DataLayer.Identity;
using DataLayer.Scripts;
using SaaS.WebUI.MetaObject;

namespace SaaS.WebUI.Services
{
    using System;
    using System.Web.Services;
    using SaaS.WebUI.Common.BO;

    /// <summary>
    /// The attributes publish the class under the SaaS.Services XML namespace, declare Basic
    /// Profile 1.1 conformance and let script clients call the methods as well as SOAP clients.
    /// SessionContext, GetContext and GetLoggingContext come from ServiceAPIBase, and the methods
    /// below pass the tenant id and session key straight to them.
    /// </summary>
    [WebService(Namespace = "SaaS.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ScriptService]
    public class IPCMService : SaaS.WebUI.ServiceAPI.ServiceAPIBase
    {
        /// <summary>
        /// Static, so one logger instance serves every request on every thread. Each catch block
        /// below writes to it before rethrowing, so an error is recorded at this layer whatever the
        /// caller later does with the exception.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Returns the controller's nested list as it is. How records are grouped into the inner
        /// lists is decided inside IPCMServiceController.Search, not here. The session key goes
        /// both to the controller and to the logging context, so a failed search is logged with
        /// tenant and session details.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the business object record, using the specified search criteria</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>query: </b>an ObjectQueryDefinition which expresses the search criteria, for identifying the business object record</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>a list of list of WebServiceBusinessObjects</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public List<List<ServiceManager.AppServer.Contract.WebServiceBusinessObject>> Search(string sessionKey, string tenantId, ObjectQueryDefinition query)
        {
            // The try block exists only for logging. The catch rethrows with a bare throw rather
            // than throw ex, which keeps the original stack trace on the exception that leaves the
            // method. The same pattern repeats in most methods below.
            try
            {
               
                // A new controller is built for each call and bound to this request's
                // SessionContext. The session key and tenant id are still passed explicitly, so
                // the controller gets both the context and the raw values.
                List<List<ServiceManager.AppServer.Contract.WebServiceBusinessObject>> businessObjects = new SaaS.WebUI.Services.IPCMServiceController(SessionContext).Search(sessionKey, tenantId, query);

                return businessObjects;
            }
            catch (Exception ex)
            {
                // The entry carries both the tenant and the session key, so it can be tied to the
                // failing session. The exception itself is neither wrapped nor changed.
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Same shape as Search, but routed to the controller's SearchContact. Nothing in this
        /// method checks the object type named in the query, so any limit to contact types happens
        /// beyond this call.
        /// </summary>
        [WebMethod(Description =
           "<dl><dt><i><b>Summary</b></i></dt><dd>This method is only for searching contact contract and it's sub types to retrieves the business object record, using the specified search criteria</dd>" +
           "<dt><i><b>Parameters</b></i></dt>" +
           "<dd><b>sessionKey: </b>current session key string</dd>" +
           "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
           "<dd><b>query: </b>an ObjectQueryDefinition which expresses the search criteria, for identifying the Composite business object record based on Identity Store existance</dd>" +
           "<dt><i><b>Return value</b></i></dt>" +
           "<dd>a list of list of WebServiceBusinessObjects</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public List<List<ServiceManager.AppServer.Contract.WebServiceBusinessObject>> SearchContact(string sessionKey, string tenantId, ObjectQueryDefinition query)
        {
            try
            {

                List<List<ServiceManager.AppServer.Contract.WebServiceBusinessObject>> businessObjects = new SaaS.WebUI.Services.IPCMServiceController(SessionContext).SearchContact(sessionKey, tenantId, query);

                return businessObjects;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// This is the only web method in the class without the ExceptionHandlingSoapExtension
        /// attribute. Its logging context is built from the tenant id alone, even though a session
        /// key is supplied.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>disconnects the user from the tenant</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>String message indicating the result of the session logout</dd></dl>")]
        public String Disconnect(String sessionKey, String tenantId)
        {
            try
            {
                // The controller's message string describing the logout result is handed back
                // unchanged.
                string retVal = new SaaS.WebUI.Services.IPCMServiceController(SessionContext).Disconnect(sessionKey, tenantId);
                return retVal;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId), ex);
                throw;
            }
        }

        /// <summary>
        /// Produces the session key that the other methods take as sessionKey. A client logs in
        /// here first, passes that key with every later call, and ends with Disconnect. The logging
        /// context uses only the tenant id because no session exists yet if this call fails.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>authenticates a user with the given tenant id and password</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>userName: </b>LoginID of the User</dd>" +
            "<dd><b>password: </b>User Password</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>valid session key on success, or throws an exception on failure</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public String AuthenticateUser(String userName, String password, String tenantId)
        {
            try
            {
                string sessionKey = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).AuthenticateUser(userName, password, tenantId);
                return sessionKey;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId), ex);
                throw;
            }
        }

        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public String AuthenticateAPI(String userName, String tenantId)
        {
            try
            {
                return "";
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId), ex);
                throw;
            }
        }

        /// <summary>
        /// Another way to get a session key: a user name, a tenant id and a client authentication
        /// key replace the password. Checking the key is left to the controller. As with the other
        /// login calls, failures are logged with the tenant only.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public String AuthenticateByClientAuthenticationKeyAPI(String userName, String tenantId, String clientAuthenticationKey)
        {
            try
            {
                string sessionKey = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).AuthenticateByClientAuthenticationKeyAPI(userName, tenantId, clientAuthenticationKey);
                return sessionKey;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId), ex);
                throw;
            }
        }

        /// <summary>
        /// Has no try/catch, so a failure here is not written to this class's logger. The exception
        /// simply propagates out of the controller.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public string CheckSessionKey(string sessionKey)
        {
            return new IPCMServiceController(this.SessionContext).CheckSessionKey(sessionKey);
        }

        /// <summary>
        /// Note the parameter order. tenantId comes before sessionKey here and in
        /// GetAllQuickActionsByType, the reverse of most other methods, and it is passed to the
        /// controller in that same order.
        /// </summary>
        [WebMethod(Description = "Return QuickActions by Name")]
        [ExceptionHandlingSoapExtension]
        public List<String> FindQuickActionByName(string tenantId, string sessionKey, string BOType, string quickActionName)
        {
            try
            {
                List<String> QuickActionsName = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).FindQuickActionByName(tenantId, sessionKey, BOType, quickActionName);
                return QuickActionsName;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns AllActionListItem entries for the given object type and action type. The
        /// filtering is done by the controller, and this method only logs and rethrows on failure.
        /// </summary>
        [WebMethod(Description = "Return All QuickActions by ObjectType and ActionType")]
        [ExceptionHandlingSoapExtension]
        public List<AllActionListItem> GetAllQuickActionsByType(string tenantId, string sessionKey, string BOType, string actionType)
        {
            try
            {

                List<AllActionListItem> AllActions = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).GetAllQuickActionsByType(tenantId, sessionKey, BOType, actionType);

                return AllActions;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// The only method here that uses OBTATECIntegrationController instead of
        /// IPCMServiceController. It has no local try/catch, so failures are not logged by this
        /// class. The attribute text allows tenantId to be null, and the value is forwarded as
        /// received.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>authenticates with the given API-key and tenant id</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>apiKey: </b>tenant API-key</dd>" +
            "<dd><b>tenantId: </b>tenant id or null</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>valid session key on success, or throws an exception on failure</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public String AuthenticateTenantAPIKey(String apiKey, String tenantId)
        {
            return new OBTATECIntegrationController(SessionContext).AuthenticateTenantAPIKey(apiKey, tenantId);
        }

        /// <summary>
        /// Takes only the API key, with no tenant id, and returns the controller's session key.
        /// Like CheckSessionKey, it does no local logging.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public String AuthenticateAPIKey(String apiKey)
        {
            return new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).AuthenticateAPIKey(apiKey);
        }

        /// <summary>
        /// Returns a bool rather than a session key, so callers get only a yes or no from the
        /// controller. Exceptions are logged with the tenant only and rethrown.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public bool AuthenticateReportUser(string userName, string password, string tenantId)
        {
            try
            {

                bool retVal = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).AuthenticateReportUser(userName, password, tenantId);
                return retVal;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId), ex);
                throw;
            }
        }

        /// <summary>
        /// userName is forwarded untouched alongside the session key, and this method does not
        /// relate the two. The NameDisplayPair list comes straight from the controller.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the list of roles which are associated with the given user</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>userName: </b>name of the user</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>a list of NameDisplayPair objects - the Name property is for the ID of the role, <br/>whereas the DisplayName property is for the DisplayName for the role</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public List<DataLayer.NameDisplayPair> GetRolesForUser(string sessionKey, string tenantId, String userName)
        {
            try
            {
                List<DataLayer.NameDisplayPair> roleNameDisplayPair = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).GetRolesForUser(sessionKey, tenantId, userName);

                return roleNameDisplayPair;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns a new session key from the controller, and the attribute text tells callers to
        /// use it for later operations. An empty string signals an error there, while exceptions
        /// still take the log-and-rethrow path below.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>authenticates the user with respect to a given role, and returns a new session-key for use in later operations</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>roleName: </b>name of the role desired</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>a new session-key string, or an empty string on error</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public string SetRoleForUserSession(string sessionKey, string tenantId, String roleName)
        {
            try
            {
                string newSessionKey = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).SetRoleForUserSession(sessionKey, tenantId, roleName);

                return newSessionKey;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other lookups, this one does not use the controller. It loads every global
        /// constant for the tenant's context and returns the value of the first constant whose Name
        /// matches.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>Returns the value of global constant</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>name: </b>name of the global constant</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>returns the value of global constant</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public string GetGlobalConstantByName(string sessionKey, string tenantId, String name)
        {
            try
            {
                // GetContext turns the tenant id and session key into a session context. The whole
                // list is turned into an array before the scan, so every constant is loaded even
                // when the first one matches.
                DataLayer.GlobalConstant[] gloabalConstants = DataLayer.GlobalConstants.getAllGlobalConstants(GetContext(tenantId, sessionKey)).ToArray();
                foreach (DataLayer.GlobalConstant item in gloabalConstants)
                {
                    // String == is ordinal and case-sensitive. With constants named Rate and
                    // Limit, asking for rate finds nothing. If two constants share a name, the one
                    // that comes first in the returned order wins.
                    if (item.Name == name)
                    {
                        return item.Value.ToString();
                    }
                }
                // A missing name gives an empty string, not an exception. Callers therefore cannot
                // tell a missing constant from one whose value prints as empty.
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// A variant of CreateObject that also takes a list of FieldOrder entries. It returns the
        /// controller's IPCMServiceResponse instead of a bare RecID, and how the order is applied
        /// is up to the controller.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public IPCMServiceResponse CreateObjectOrdered(string sessionKey, string tenantId, ObjectCommandData commandData, List<FieldOrder> fieldsOrder)
        {
            try
            {

                IPCMServiceResponse response = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).CreateObjectOrdered(sessionKey, tenantId, commandData, fieldsOrder);
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the RecID string of the new record as produced by the controller. Any links to
        /// related records described in commandData are handled in the same controller call.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>creates a new business object record, and optionally links to existing related business object records</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>commandData: </b>The ObjectCommandData object, which stores information regarding the type, fields, " +
                "<br/>and links to related business object records</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>the RecID of the newly created business object record upon success</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public String CreateObject(string sessionKey, string tenantId, ObjectCommandData commandData)
        {
            try
            {

                var recId = new IPCMServiceController(this.SessionContext).CreateObject(sessionKey, tenantId, commandData);
                return recId;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns nothing. Success shows only as the absence of an exception, and a failure is
        /// logged and rethrown.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public void DeleteObject(string sessionKey, string tenantId, ObjectCommandData commandData)
        {
            try
            {
                new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).DeleteObject(sessionKey, tenantId, commandData);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Field-level problems come back in the returned IPCMServiceResponse, as the attribute
        /// text describes. Callers must check that response even when no exception is thrown, while
        /// exceptions still take the usual log-and-rethrow path.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>updates an existing business object record, and optionally links / unlinks to existing related business object records</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>commandData: </b>the ObjectCommandData object, which stores information regarding the type, fields, " +
                "<br/>and links to related business object records</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>an IPCMServiceResponse object - the ErrorMessage field contains any errors encountered " +
                "<br/>as part of the update record operation, such as validation list mismatches, field not " +
                "<br/>present in the business object, etc.</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public IPCMServiceResponse UpdateObject(string sessionKey, string tenantId, ObjectCommandData commandData)
        {
            try
            {
                IPCMServiceResponse resp = new IPCMServiceController(this.SessionContext).UpdateObject(sessionKey, tenantId, commandData);
                return resp;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// searchFields is passed through as received, including null. The attribute text says null
        /// means the object's unique fields are used to find an existing record. The race handling
        /// that text mentions is not done in this method.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>creates or updates a business object record, and optionally links to existing related business object records. Race condition safe.</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>commandData: </b>The ObjectCommandData object, which stores information regarding the type, fields, " +
                "<br/>and links to related business object records</dd>" +
            "<dd><b>searchFields: </b>array of field names used to search for an existing object. If null, unique fields are used</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>the RecID of the newly created or existing business object record upon success</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public string UpsertObject(string sessionKey, string tenantId, ObjectCommandData commandData, String[] searchFields)
        {
            try
            {
                var recId = new IPCMServiceController(SessionContext).UpsertObject(sessionKey, tenantId, commandData, searchFields);
                return recId;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns nothing. A caller that needs the new attachment's id afterwards should use
        /// AddAttachmentAndGetId, which takes the same input.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>adds an attachment to an existing business object record</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>commandData: </b>an ObjectAttachmentCommandData object, which stores the RecId of the " +
                "<br/>parent business object record, its type, name of the file to be attached, and the actual " +
                "<br/>fileData as a byte array</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>none</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public void AddAttachment(string sessionKey, string tenantId, ObjectAttachmentCommandData commandData)
        {
            try
            {
                new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).AddAttachment(sessionKey, tenantId, commandData);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Same input as AddAttachment but returns the attachment id from the controller. The
        /// return is made directly from inside the try, so the catch still logs any failure.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>adds an attachment to an existing business object record</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>commandData: </b>an ObjectAttachmentCommandData object, which stores the RecId of the " +
                "<br/>parent business object record, its type, name of the file to be attached, and the actual " +
                "<br/>fileData as a byte array</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>attachment id</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public string AddAttachmentAndGetId(string sessionKey, string tenantId, ObjectAttachmentCommandData commandData)
        {
            try
            {
                return new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).AddAttachmentAndGetId(sessionKey, tenantId, commandData);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the raw bytes from the controller. The same ObjectAttachmentCommandData type
        /// used for adding attachments identifies the attachment here.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the attachment for an existing business object record, as a byte array</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>commandData: </b>an ObjectAttachmentCommandData object, which stores the RecId of the " +
                "<br/>parent business object record, its type, name of the file to be attached, and the actual " +
                "<br/>fileData as a byte array</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>a byte array, containing the attachment contents</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public byte[] ReadAttachment(string sessionKey, string tenantId, ObjectAttachmentCommandData commandData)
        {
            try
            {
                byte[] contents = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).ReadAttachment(sessionKey, tenantId, commandData);
                return contents;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// lastModDateTime is passed through so the controller can compare it with the record's
        /// version. The returned _FindBOResponse, built by the controller, reports whether the
        /// record differs and carries the object when retrieval succeeds.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the business object record, based on the specified RecId value</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>boType: </b>The name of the business object (e.g. \"Incident\"). It is not necessary to use " +
            "<br/>  the Object Reference Notation here.</dd>" +
            "<dd><b>recId: </b>RecId of the record for the business object<dd>" +
            "<dd><b>lastModDateTime: </b>timestamp of the object version the client is not interested in - " +
            "<br/>typically can specify the current date and time (i.e. DateTime.Now) for this parameter</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>a _FindBOResponse object. The status field contains either \"modified\" or \"no modified\", " +
            "<br/>to indicate whether the API client has the same version as the server, and the obj field " +
            "<br/>contains the WebServiceBusinessObject, if the retrieval is successful</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public _FindBOResponse FindBusinessObject(string sessionKey, string tenantId, String boType, String recId, DateTime lastModDateTime)
        {
            try
            {

                var resp = new SaaS.WebUI.Services.IPCMServiceController(this.SessionContext).FindBusinessObject(sessionKey, tenantId, boType, recId, lastModDateTime);
                return resp;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the controller's XML schema string. GetAllSchemaForObject calls a different
        /// controller method and, according to its description, keeps the system fields that this
        /// one leaves out.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the schema for a business object, as an XML string. " +
            "<br/>This web method will screen out system fields such as RecId.</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>objectName: </b>Name of the business object, in object reference notation (e.g. \"Incident#\")</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>the schema for the specified business object, as an XML string</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public string GetSchemaForObject(string sessionKey, string tenantId, String objectName)
        {
            try
            {
                return new IPCMServiceController(this.SessionContext).GetSchemaForObject(sessionKey, tenantId, objectName);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Takes the same arguments as GetSchemaForObject, but a separate controller method
        /// produces the full schema.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the full schema for a business object (including fields such as RecId), as an XML string</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>objectName: </b>Name of the business object, in object reference notation (e.g. \"Incident#\")</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>the schema for the specified business object, as an XML string</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public string GetAllSchemaForObject(string sessionKey, string tenantId, String objectName)
        {
            try
            {

                return new IPCMServiceController(this.SessionContext).GetAllSchemaForObject(sessionKey, tenantId, objectName);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the object names the controller allows for this session and tenant, with no
        /// filtering or sorting here.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>retrieves the list of names of all business objects, available in the tenant</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>an array of string values, corresponding to the names of the business objects in the tenant</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public List<string> GetAllAllowedObjectNames(string sessionKey, string tenantId)
        {
            try
            {
                return new IPCMServiceController(this.SessionContext).GetAllAllowedObjectNames(sessionKey, tenantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// The web method name differs from the controller method it calls,
        /// GetBusinessObjectBriefDefs. Renaming the web method changes what clients must call,
        /// while the controller name can change on its own.
        /// </summary>
        [WebMethod(Description = "returns list of business objects and relationships with very brief info like name, tableRef")]
        [ExceptionHandlingSoapExtension]
        public List<BusinessObjectBriefDef> GetAllAllowedObjectBriefDefs(string sessionKey, string tenantId)
        {
            try
            {
                return new IPCMServiceController(this.SessionContext).GetBusinessObjectBriefDefs(sessionKey, tenantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Lets the caller name the users table reference explicitly. SetSingleRoleAssignment below
        /// makes the same controller call but takes the table reference from the session's identity
        /// store. The 0 or 1 string result comes from the controller.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>associates the specified user with the indicated role</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>userRecId: </b>RecId of the user</dd>" +
            "<dd><b>roleRecId: </b>RecId of the role, to be associated with the user</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>either a string value of \"0\" or \"1\" - a value of \"1\" indicates the role can be linked to the user, " +
                "<br/>otherwise a value of \"0\" is returned</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public String SetSingleRoleAssignmentByTableRef(string sessionKey, string tenantId,
            String usersTableRef, String userRecId, String roleRecId)
        {
            try
            {
                var resp = new IPCMServiceController(this.SessionContext).SetSingleRoleAssignment(sessionKey, tenantId, usersTableRef, userRecId, roleRecId);
                return resp;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>associates the specified user with the indicated role</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>ID of the tenant in question</dd>" +
            "<dd><b>userRecId: </b>RecId of the user</dd>" +
            "<dd><b>roleRecId: </b>RecId of the role, to be associated with the user</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>either a string value of \"0\" or \"1\" - a value of \"1\" indicates the role can be linked to the user, " +
                "<br/>otherwise a value of \"0\" is returned</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public String SetSingleRoleAssignment(string sessionKey, string tenantId, String userRecId, String roleRecId)
        {
            try
            {
                // GetSessionContext validates the key again and builds a second session context
                // only to read CurrentUserTableRef from an IdentityStore. The controller itself
                // still receives this.SessionContext.
                IdentityStore store = new IdentityStore(GetSessionContext(sessionKey));
                var resp = new IPCMServiceController(this.SessionContext).SetSingleRoleAssignment(sessionKey, tenantId, store.CurrentUserTableRef, userRecId, roleRecId);
                return resp;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Bulk form: a list of role RecIDs is applied to one user. clearExistingAssignments is
        /// forwarded, so the controller decides whether current roles are removed first, and the
        /// list of integers it returns is passed back as it is.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public List<Int32> SetRoleAssignmentsByTableRef(string sessionKey, string tenantId,
            String usersTableRef, String userRecId, List<String> roleRecIds, bool clearExistingAssignments)
        {
            try
            {
                List<Int32> resp = new IPCMServiceController(this.SessionContext).SetRoleAssignments(sessionKey, tenantId, usersTableRef, userRecId, roleRecIds, clearExistingAssignments);
                return resp;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public List<Int32> SetRoleAssignments(string sessionKey, string tenantId,
            String userRecId, List<String> roleRecIds, bool clearExistingAssignments)
        {
            try
            {
                // Same as SetRoleAssignmentsByTableRef, except the users table reference comes
                // from an IdentityStore over a freshly validated session context, as in
                // SetSingleRoleAssignment.
                IdentityStore store = new IdentityStore(GetSessionContext(sessionKey));
                List<Int32> resp = new IPCMServiceController(this.SessionContext).SetRoleAssignments(sessionKey, tenantId, store.CurrentUserTableRef, userRecId, roleRecIds, clearExistingAssignments);
                return resp;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public String AddReport(string sessionKey, string tenantId, String reportId, byte[] report)
        {
            try
            {
                // The as cast yields null when SessionContext does not implement
                // ISessionContextEx. In that case no transaction id is set and the report is still
                // added.
                DataLayer.ISessionContextEx sessionContext = this.SessionContext as DataLayer.ISessionContextEx;
                if(sessionContext != null)
                {
                    // Done before the controller call, so the id is already in the context while
                    // the report is added.
                    ChangeLogger.SetTxIdInSessionContext(sessionContext);
                }

                var result = new IPCMServiceController(this.SessionContext).AddReport(sessionKey, tenantId, reportId, report);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }

        }

        /// <summary>
        /// Same order as AddReport: the transaction id goes into the context, when the context
        /// supports it, before the controller unlocks the report named by reportName and reportId.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public String UnlockReport(string sessionKey, string tenantId, String reportName, String reportId)
        {
            try
            {
                ISessionContextEx sessionContext = this.SessionContext as ISessionContextEx;
                if (sessionContext != null)
                {
                    ChangeLogger.SetTxIdInSessionContext(sessionContext);
                }

                var result = new IPCMServiceController(this.SessionContext).UnlockReport(sessionKey, tenantId, reportName, reportId);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }
        /// <summary>
        /// Returns the controller's BRADALINCertificate for the given certificate name, with
        /// log-and-rethrow on failure.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public BRADALINCertificate GetCertificateData(string sessionKey, string tenantId, String certificateName)
        {
            try
            {
                var result = new IPCMServiceController(this.SessionContext).GetCertificateData(sessionKey, tenantId, certificateName);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }
        /// <summary>
        /// The controller returns a list of WiFiConfiguration entries for the one settings record
        /// named by settingsRecId.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public List<WiFiConfiguration> GetWiFiConfiguration(string sessionKey, string tenantId, String settingsRecId)
        {
            try
            {
                var result = new IPCMServiceController(this.SessionContext).GetWiFiConfiguration(sessionKey, tenantId, settingsRecId);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// The only web method here without a tenantId parameter. The tenant comes from whichever
        /// session context is resolved, so the error log passes null for the tenant.
        /// </summary>
        [WebMethod()]
        [ExceptionHandlingSoapExtension]
        public void SynchronizeObjects(string sessionKey, string boDesignerName, string scriptArgs)
        {
            try
            {
                // The context is chosen in this order. First the request's SessionContext if it is
                // set. Otherwise the sid cookie when sessionKey is null, empty or whitespace.
                // Otherwise the key after trimming, so " abc " is validated as "abc". The cookie
                // route can yield null.
                ISessionContext context = this.SessionContext ?? (string.IsNullOrWhiteSpace(sessionKey)
                    ? GetSessionContextFromCookie() : GetSessionContext(sessionKey.Trim()));
                // The script is looked up by the designer name first. The arguments arrive as one
                // string and are turned into a dictionary by ScriptActionHostAPI.ToDictionary
                // before being passed on.
                string scriptId = ScriptUtility.GetScriptId(context, boDesignerName);
                // The wait time comes from ScriptUtility.GetScriptWaitTime, not from the caller.
                ScriptUtility.SynchronizeDataAsync(context, scriptId,
                        ScriptActionHostAPI.ToDictionary(scriptArgs),
                        ScriptUtility.GetScriptWaitTime());
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(null, sessionKey), ex);
                throw;
            }

        }

        /// <summary>
        /// Reads the sid cookie of the current HTTP request through SecurityHelper, so it depends
        /// on HttpContext.Current being present. It returns a validated session context, or null
        /// when there is no usable cookie.
        /// </summary>
        public static ISessionContext GetSessionContextFromCookie()
        {
            var sidCookie = HEAT.ServiceHelpers.Security.SecurityHelper.GetSidCookie(ContextConverter.Convert(System.Web.HttpContext.Current));

            // A missing cookie and an empty value both lead to null rather than an exception. Only
            // a non-empty value goes on to validation.
            if (sidCookie != null && !String.IsNullOrEmpty(sidCookie.Value))
                return GetSessionContext(sidCookie.Value);

            return null;
        }
        /// <summary>
        /// Validates the key through ManagementInstance.ValidateSession and wraps the login data,
        /// together with the converted current HTTP context, in a new SessionContext. Each call
        /// validates again, so methods that call this and also use this.SessionContext check the
        /// same key twice per request.
        /// </summary>
        private static ISessionContext GetSessionContext(string sessionKey)
        {
            var oldContext = ContextConverter.Convert(HttpContext.Current);
            var loginData = ManagementInstance.ValidateSession(sessionKey, true, null);
            return new SessionContext(loginData, oldContext);
        }

        /// <summary>
        /// Note the argument order. The web method takes operationType before recId, but the
        /// controller receives recId first and then operationType, so keep that swap when editing.
        /// A separately validated session context is passed as the last argument.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>send inserted or updated CI#Contract related data to service bus Queue of SpendIntelligence</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>current tenantid string</dd>" +
            "<dd><b>recId: </b>recID of the CI#Contract which is inserted or updated</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>none</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public void SendContractDataToSB(string sessionKey, string tenantId, string operationType, string recId)
        {
            try
            {
                // Start and End debug entries bracket the controller call. A Start with no
                // matching End in the log marks a call that threw, and the catch then adds the
                // error entry.
                _logger.LogDebug(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "Start : Invoking SendContractDataToSB | OperationType :" + operationType + ", RecId :" + recId + ", TenantId: " + tenantId);

                new IPCMServiceController(this.SessionContext).SendContractDataToSB(sessionKey, tenantId, recId, operationType, GetSessionContext(sessionKey));
                _logger.LogDebug(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "End : Invoking SendContractDataToSB | OperationType :" + operationType + ", RecId :" + recId + ", TenantId: " + tenantId);

            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Same flow as SendContractDataToSB, including the swap of recId and operationType when
        /// calling the controller and the freshly validated session context passed last.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>send inserted or updated contract line item related data to service bus Queue of SpendIntelligence</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>current tenantid string</dd>" +
            "<dd><b>recId: </b>recID of the CI#Contract which is inserted or updated</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>none</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public void SendContractLineItemDataToSB(string sessionKey, string tenantId, string operationType, string recId)
        {
            try
            {
                _logger.LogDebug(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "Start : Invoking SendContractLineItemDataToSB  | OperationType :" + operationType + ", RecId :" + recId + ", TenantId: " + tenantId);

                new IPCMServiceController(this.SessionContext).SendContractLineItemDataToSB(sessionKey, tenantId, recId, operationType, GetSessionContext(sessionKey));
                _logger.LogDebug(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "End : Invoking SendContractLineItemDataToSB  | OperationType :" + operationType + ", RecId :" + recId + ", TenantId: " + tenantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        /// <summary>
        /// Same flow and argument swap as the two methods above. recId is still forwarded even
        /// though the description speaks of sending all contract data.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>send all CI#Contract related data to service bus Queue of SpendIntelligence</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>current tenantid string</dd>" +
            "<dd><b>recId: </b>recID of the CI#Contract which is inserted or updated</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>none</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public void SendFullLoadContractDataToSB(string sessionKey, string tenantId, string operationType, string recId)
        {
            try
            {
                _logger.LogDebug(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "Start : Invoking SendFullLoadContractDataToSB | OperationType :" + operationType + ", RecId :" + recId + ", TenantId: " + tenantId);

                new IPCMServiceController(this.SessionContext).SendFullLoadContractDataToSB(sessionKey, tenantId, recId, operationType, GetSessionContext(sessionKey));
                _logger.LogDebug(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "End : Invoking SendFullLoadContractDataToSB | OperationType :" + operationType + ", RecId :" + recId + ", TenantId: " + tenantId);

            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }

        
        /// <summary>
        /// tenantId only feeds the log entries. The controller gets the session key and a freshly
        /// validated context. The debug entries are tagged with an ErrorCode value turned into
        /// text, as in the other token methods below.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>Refresh Token from Neurons</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>Device Registration data from Neurons</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public DeviceRegistration RegisterDeviceforToken(string sessionKey, string tenantId)
        {
            try
            {
                _logger.LogDebug(ServiceManager.Logging.ErrorCode.SpendSuiteIntegrationKeyVaultFlowFinished.ToString(), SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "Start : Invoking RegisterDeviceforToken | TenantId: " + tenantId);

                var result = new IPCMServiceController(this.SessionContext).RegisterDeviceforToken(sessionKey, GetSessionContext(sessionKey));
                _logger.LogDebug(ServiceManager.Logging.ErrorCode.SpendSuiteIntegrationKeyVaultFlowFinished.ToString(), SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "End : Invoking RegisterDeviceforToken | TenantId: " + tenantId);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }
        /// <summary>
        /// Returns nothing. Whatever token the controller gets stays on the server side, and the
        /// caller learns of a failure only through an exception.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>Get JWT from Neurons</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>current tenantid string</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>none</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public void GetTokenfromNeurons(string sessionKey, string tenantId)
        {
            try
            {
                _logger.LogDebug(ServiceManager.Logging.ErrorCode.SpendSuiteIntegrationKeyVaultFlowFinished.ToString(), SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "Start : Invoking GetTokenfromNeurons | TenantId: " + tenantId);

                new IPCMServiceController(this.SessionContext).GetTokenfromNeurons(sessionKey, GetSessionContext(sessionKey));
                _logger.LogDebug(ServiceManager.Logging.ErrorCode.SpendSuiteIntegrationKeyVaultFlowFinished.ToString(), SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "End : Invoking GetTokenfromNeurons | TenantId: " + tenantId);

            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }


        /// <summary>
        /// Same shape as the method above, but calls the controller's refresh method. tenantId
        /// again only feeds logging.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>Get new JWT from Neurons using refresh Token</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionKey: </b>current session key string</dd>" +
            "<dd><b>tenantId: </b>current tenantid string</dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>none</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public void RefreshTokenfromNeurons(string sessionKey, string tenantId)
        {
            try
            {
                _logger.LogDebug(ServiceManager.Logging.ErrorCode.SpendSuiteIntegrationKeyVaultFlowFinished.ToString(), SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "Start : Invoking GetTokenfromNeurons | TenantId: " + tenantId);

                new IPCMServiceController(this.SessionContext).RefreshTokenfromNeurons(sessionKey, GetSessionContext(sessionKey));
                _logger.LogDebug(ServiceManager.Logging.ErrorCode.SpendSuiteIntegrationKeyVaultFlowFinished.ToString(), SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey)
                    , "End : Invoking GetTokenfromNeurons | TenantId: " + tenantId);

            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionKey), ex);
                throw;
            }
        }
        
        /// <summary>
        /// The parameter is spelled sessionkey here. The context is resolved before the existence
        /// check, and only the report helper is used, not the controller.
        /// </summary>
        [WebMethod(Description =
            "<dl><dt><i><b>Summary</b></i></dt><dd>Publish SSRS Report from report migration ui.</dd>" +
            "<dt><i><b>Parameters</b></i></dt>" +
            "<dd><b>sessionkey: </b>current session key string</dd>" +
            "<dd><b>reportData: </b>report data in bytes</dd>" +
            "<dd><b>fileName: </b>file name for publish</dd>" +
            "<dd><b>dataSource: </b>datasource for report</dd>" +
            "<dd><b>forcePublish: </b>force publish string value</dd>" +
            "<dd><b>tenantId: </b>tenantId for publish report </dd>" +
            "<dt><i><b>Return value</b></i></dt>" +
            "<dd>publish report</dd></dl>")]
        [ExceptionHandlingSoapExtension]
        public bool PublishReport(string sessionkey, byte[] reportData, string fileName, string dataSource, bool forcePublish, string tenantId)
        {
            try
            {
                // HttpContext.Current is read once and handed to both helper calls.
                HttpContext httpContext = HttpContext.Current;
                ISessionContext context = GetContext(tenantId, sessionkey);

                // With forcePublish false and a report of that file name already present, the
                // method returns false without publishing. With forcePublish true, the &&
                // short-circuits, the existence check is skipped and the report is always
                // published.
                if (!forcePublish && ReportHelper.IsItemExists(httpContext, fileName, ServiceManager.SSRS.RptProvisioning.ReportServices.ItemTypeEnum.Report))
                {
                    return false;
                }
                else
                {
                    // true is returned only after PublishReportResults completes. A failure there
                    // goes to the catch and is rethrown, so false always means the report already
                    // existed, never a failed publish.
                    ReportHelper.PublishReportResults(httpContext, context, reportData, fileName, dataSource);
                    return true;
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.IntegrationController, GetLoggingContext(tenantId, sessionkey), ex);
                throw;
            }
        }
    }
}
