/*
 * Exposes a session-keyed service surface over the data layer: authentication and session calls,
 * searches, create/update/upsert/delete of business objects, attachments, schema export as XML,
 * role assignment, and a device-code token flow against an external token endpoint. Most public
 * methods take a session key and tenant id and turn them into a SessionContext through GetContext,
 * which throws a SoapException when the session does not validate. Writes go through a
 * DataLayer.ObjectTransaction: the caller queues an insert, update or delete, then ProcessData
 * applies field values through SetUpdateFields, queues link and unlink operations, commits and
 * builds the response. Many methods wrap their work in a LogHelperBlockTimer that is started on
 * entry and ended with EndTimingAndWriteLog before returning. The token methods post form-encoded
 * requests with RestSharp, block on the result and deserialize the body with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

using CentralConfig.Contract;

using BrideRa.Integration.Adapter;
using BrideRa.Integration.Adapter.Manager;
using BrideRa.Integration.Adapter.Model;
using BrideRa.Integration.Adapter.UnoServiceAccessToken;

using HEAT.BrandingSettings;
using HEAT.Form;
using HEAT.Legacy.Authentication.Sso;

using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

using RestSharp;

using SaaS.Shared;
using SaaS.WebUI.Action;
using SaaS.WebUI.BPE;
using SaaS.WebUI.Context;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.LogHelper;
using SaaS.WebUI.MetaObject;
using SaaS.WebUI.RestAPI.Extensions;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.ServiceAPIExtensions;

using ServiceManager.AppServer.Contract;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using ServiceManager.ServiceCatalog.SharedModels;

using ReadOnlyMeta = MetaDataDefinition.Revisions.R1.ReadOnly;
using IPCMServiceResponse = SaaS.WebUI.Common.BO.IPCMServiceResponse;
using FieldOrder = SaaS.WebUI.Common.BO.FieldOrder;
using _FindBOResponse = SaaS.WebUI.Common.BO._FindBOResponse;
using BusinessObjectBriefDef = SaaS.WebUI.Common.BO.BusinessObjectBriefDef;
using RelationshipBriefDef = SaaS.WebUI.Common.BO.RelationshipBriefDef;
using ExecuteAction = DataLayer.ExecuteAction;

namespace SaaS.WebUI.Services
{
    public partial class IPCMServiceController
    {
        /// <summary>
        /// One logger instance shared by every controller instance, since it is static.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Holds one optional flag plus a helper that builds the cache key used to store this
        /// config per tenant and type.
        /// </summary>
        public class SpendIntelligenceConfig
        {
            public bool? OutGoingMessage;

            /// <summary>
            /// The key joins tenant and type around a fixed middle part, for example tenantId "t1"
            /// and type "x" give "t1|SpendIntelligenceConfig|x"; a null argument formats as an
            /// empty segment.
            /// </summary>
            public static string CreateConfigCacheItemKey(string tenantId, string type)
            {
                return string.Format("{0}|SpendIntelligenceConfig|{1}", tenantId, type);
            }
        }

        /// <summary>
        /// Matches runs of control characters in the listed ranges, which leaves tab, line feed,
        /// carriage return and U+0085 untouched; Search and FindBusinessObject replace each matched
        /// run with a single space so string values can be serialized into XML text or CDATA.
        /// </summary>
        private static Regex _rexInvalidCdataChars =
            new Regex("[\\u0001-\\u0008\\u000B-\\u000C\\u000E-\\u001F\\u007F-\\u0084\\u0086-\\u009F]+");

        /// <summary>
        /// The session context used for logging timers and for IdentityStore; it starts as the
        /// constructor argument and SearchContact replaces it with the context built from the
        /// caller's session key.
        /// </summary>
        private DataLayer.ISessionContext Context { get; set; }

        public IPCMServiceController(DataLayer.ISessionContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Backing field for IdentityStore; stays null until the property is first read.
        /// </summary>
        private DataLayer.IdentityStore _identityStore;

        /// <summary>
        /// Created lazily with whatever Context holds at first access and then reused, so
        /// SearchContact assigns Context before it reads this property.
        /// </summary>
        private DataLayer.IdentityStore IdentityStore
        {
            get { return _identityStore ??= new (Context); }
        }

        /// <summary>
        /// Validates the session key and wraps the resulting session info together with the
        /// converted current HTTP context; tenantId plays no part in the lookup, the session key
        /// alone decides the session.
        /// </summary>
        protected SessionContext GetContext(string tenantId, string sessionKey)
        {
            DataLayer.SessionInfo sesInfo = Management.ManagementInstance.ValidateSession(sessionKey, true, null);
            // A null session info means the key did not validate, and the caller gets a SOAP fault
            // with code "RoleNotAssigned" instead of a context.
            if (sesInfo == null)
            {
                XmlQualifiedName faultCodeLocation = new ("RoleNotAssigned");
                throw new SoapException(S._S(@"Role is not assigned to Your session !"), faultCodeLocation);
            }
            // HttpContext.Current is read here, so this method depends on being called on a thread
            // that carries the web request.
            var httpContext = ContextConverter.Convert(HttpContext.Current);
            SessionContext ctx = new SessionContext(sesInfo, httpContext);
            return ctx;
        }


        /// <summary>
        /// Built with nameof, so the constant always matches the EmailBody member name of
        /// EmailJournal after a rename.
        /// </summary>
        const string JOURNALEMAIL_EMAILBODY = nameof(EmailJournal.EmailBody);

        /// <summary>
        /// Convenience overload that includes encrypted fields in the results.
        /// </summary>
        public List<List<WebServiceBusinessObject>> Search(string sessionKey, string tenantId,
            ObjectQueryDefinition query)
        {
            return Search(sessionKey, tenantId, query, true);
        }

        /// <summary>
        /// Runs the query through ServiceAPICommon.Select and then normalizes every returned field
        /// value in place before handing the rows back; the result is a list of rows, each row a
        /// list of business objects.
        /// </summary>
        public List<List<WebServiceBusinessObject>> Search(string sessionKey, string tenantId,
            ObjectQueryDefinition query, bool includeEncryptedFields)
        {
            // The timer is ended just before the return, so the logged time covers the select and
            // the normalization pass.
            LogHelperBlockTimer timer = new (Context, "IPCMService:Search");
            List<List<WebServiceBusinessObject>> rows = ServiceAPICommon.Select(query, GetContext(tenantId, sessionKey),
                null, 0, includeEncryptedFields);
            // Walks rows, then objects, then field values; each value is checked by its exact
            // runtime type, so subclasses of these types are left as they are.
            rows.ForEach(delegate(List<WebServiceBusinessObject> l)
            {
                l.ForEach(delegate(WebServiceBusinessObject bo)
                {
                    bo.FieldValues.ForEach(delegate(WebServiceFieldValue fv)
                    {
                        if (fv.Value != null && fv.Value.GetType() == typeof(System.String))
                        {
                            fv.Value = _rexInvalidCdataChars.Replace((string)fv.Value, " ");
                        }

                        // DataLayer.Date values are widened to a DateTime at 00:00:00 so callers
                        // receive a standard date-time type.
                        if (fv.Value != null && fv.Value.GetType() == typeof(DataLayer.Date))
                        {
                            fv.Value = ((DataLayer.Date)fv.Value).ToDateTime(new DataLayer.Time(0, 0, 0));
                        }
                    });
                });
            });
            timer.EndTimingAndWriteLog();
            return rows;
        }

        /// <summary>
        /// Searches contacts; when an identity store exists it first queries a composite contact
        /// object to learn which concrete types hold matches, then reruns the query once per
        /// concrete type with field names mapped to that type and concatenates the results.
        /// </summary>
        public List<List<WebServiceBusinessObject>> SearchContact(string sessionKey, string tenantId,
            ObjectQueryDefinition query)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:SearchContact");
            // Replacing Context here means the metadata lookups and IdentityStore below run under
            // the caller's session rather than the constructor's context.
            Context = GetContext(tenantId, sessionKey);
            List<List<WebServiceBusinessObject>> rows = new List<List<WebServiceBusinessObject>>();

            // Without an identity store the query is passed straight to Search and its rows are
            // returned unchanged.
            if (IdentityStore.Exists)
            {
                // Metadata of the composite contact table, used later as the common side when
                // mapping field names onto each concrete type.
                ReadOnlyMeta.ITableMetaData commonTableMetaData =
                    DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>("Bradalin_CompositeContract_Contact#", Context, null);

                // CompositeType is forced into the select list because its value in each result
                // row names the concrete table to query next.
                if (query.Select.Fields.Find(f => f.Name == "CompositeType") == null)
                {
                    query.Select.Fields.Add(new ObjectQueryDefinition.FieldClass
                    {
                        Name = "CompositeType"
                    });
                }

                // The first pass runs against the composite object rather than the object named by
                // the caller; this mutates the caller's query object.
                query.From.Object = "Bradalin_CompositeContract_Contact";

                XmlQualifiedName exPeCode = new XmlQualifiedName("TenantNotFound");
                // The first pass reuses Search, so its string and date values are already
                // normalized.
                List<List<WebServiceBusinessObject>> rx = Search(sessionKey, tenantId, query);

                // Collects each distinct CompositeType value in order of first appearance, for
                // example rows of types A, B, A give the list A, B, so each concrete table is
                // queried exactly once.
                List<string> distinctCompositeTypes = new List<string>();
                if (rx != null && rx.Count > 0)
                {
                    foreach (List<WebServiceBusinessObject> row in rx)
                    {
                        foreach (WebServiceBusinessObject boz in row)
                        {
                            if (boz != null)
                            {
                                WebServiceFieldValue vfz =
                                    boz.FieldValues.Find(delegate(WebServiceFieldValue r) { return r.Name == "CompositeType"; });
                                if (vfz != null && !distinctCompositeTypes.Contains(vfz.Value.ToString()))
                                {
                                    distinctCompositeTypes.Add(vfz.Value.ToString());
                                }
                            }
                        }
                    }
                }

                // Snapshots of the original where-field names and select fields are taken before
                // the loop because the loop rewrites query.Where and query.Select on every pass.
                List<string> originalWhereFields = query.Where?.Select(wfield => wfield.Field).ToList() ?? new List<string>();
                // A copy of the select list, which by now includes CompositeType, restored at the
                // start of each pass.
                List<ObjectQueryDefinition.FieldClass> originalSelectFields =
                    new List<ObjectQueryDefinition.FieldClass>(query.Select.Fields);

                // One query per concrete type; results are appended in the order the types were
                // first seen.
                foreach (string tableRef in distinctCompositeTypes)
                {
                    ReadOnlyMeta.ITableMetaData compositeTableMetaData =
                        DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>(tableRef + "#", Context, null);

                    List<string> fieldNames =
                        new List<string>(originalWhereFields);

                    // Maps each original where-field name to the matching field name on the
                    // concrete type, looked up by the snapshot names so every pass starts from the
                    // caller's names and not from the previous pass's mapping.
                    Dictionary<string, string> compositeFieldList =
                        DataLayer.TableExtension.GetCompositeConcreteTypeMatchedFieldNamesPair(compositeTableMetaData,
                            fieldNames, commonTableMetaData);
                    // Where clauses are rewritten by position, so the i-th rule gets the mapped
                    // name of the i-th original field; a name missing from the map makes the
                    // dictionary indexer throw.
                    for (int i = 0; i < originalWhereFields.Count; i++)
                    {
                        query.Where[i].Field = compositeFieldList[originalWhereFields[i]];
                    }
                    // The select list is reset from the snapshot and then trimmed to fields the
                    // concrete table actually defines, for example with fields Name, Phone,
                    // CompositeType and a table lacking Phone the query selects Name and
                    // CompositeType.
                    query.Select.Fields.Clear();
                    query.Select.Fields.AddRange(originalSelectFields);
                    query.Select.Fields.RemoveAll(f => !compositeTableMetaData.Fields.ContainsKey(f.Name));
                    query.From.Object = tableRef;

                    // Empty or null results from a concrete type are skipped, so only rows that
                    // exist reach the combined list.
                    List<List<WebServiceBusinessObject>> rawResults = Search(sessionKey, tenantId, query);
                    if (rawResults != null && rawResults.Count > 0)
                    {
                        rows.AddRange(rawResults);
                    }
                }
            }
            else
            {
                // Plain search path used when no identity store exists.
                rows = Search(sessionKey, tenantId, query);
            }

            return rows;
        }


        /// <summary>
        /// Authenticates a user name and password for a tenant and returns the resulting session
        /// key; a failed login does not throw here, it returns a null or empty key and logs the
        /// status at debug level.
        /// </summary>
        public string AuthenticateUser(string userName, string password, string tenantId)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:AuthenticateUser");
            TenantDbAuth authRef = AuthenticationUtilities.AuthenticateUserInternal(userName, password, tenantId);
            timer.EndTimingAndWriteLog();
            // The authentication status is only logged, so callers must treat an empty return
            // value as failure.
            if (string.IsNullOrEmpty(authRef.SessionKey))
            {
                _logger.LogDebug(
                    SubSystemID.WEB_UI_AUTHENTICATE_AND_CALL,
                    new LoggingContext(),
                    string.Concat(
                        "SessionKey is null, ",
                        "status = ", authRef.AuthenticationStatus.ToString(), "\n",
                        "tenantId = ", tenantId
                    )
                );
            }

            return authRef.SessionKey;
        }


        /// <summary>
        /// Validates the session, builds a session context when possible and logs the session out,
        /// returning whatever Session.Logout returns.
        /// </summary>
        public string Disconnect(string sessionKey, string tenantId)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:Disconnect");
            DataLayer.SessionInfo sesInfo = null;
            SessionContext context = null;

            sesInfo = Management.ManagementInstance.ValidateSession(sessionKey, true, null);
            if (sesInfo == null)
            {
                XmlQualifiedName faultCodeLocation = new XmlQualifiedName("RoleNotAssigned");
                throw new SoapException(S._S(@"Role is not assigned to Your session !"), faultCodeLocation);
            }

            // A failure while building the context is logged and swallowed, so Logout is then
            // called with a null context.
            if (sesInfo != null)
            {
                try
                {
                    var httpContext = ContextConverter.Convert(HttpContext.Current);
                    context = new SessionContext(sesInfo, httpContext);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Exception in Disconnect : ", ex);
                }
            }

            timer.EndTimingAndWriteLog();
            // The timer is ended before logout, so logout time is not part of the logged duration.
            return Session.Logout(context, true);
        }

        /// <summary>
        /// Authenticates a user name for a tenant through the config service without a password and
        /// returns the session key; an empty key is logged with the request's logging context and
        /// returned as is.
        /// </summary>
        public string AuthenticateAPI(string userName, string tenantId)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:AuthenticateAPI");
            TenantDbAuth authRef = ServiceFactory.GetService<IConfigServiceAPI>().AuthenticateAPI(userName, tenantId);
            timer.EndTimingAndWriteLog();
            if (string.IsNullOrEmpty(authRef.SessionKey))
            {
                var httpContext = ContextConverter.Convert(HttpContext.Current);
                _logger.LogDebug(
                    null,
                    SubSystemID.WEB_UI_AUTHENTICATE_AND_CALL,
                    LoggingContext.FromHttpContext(httpContext),
                    null,
                    userName,
                    string.Concat(
                        "SessionKey is null, ",
                        "status = ", authRef.AuthenticationStatus.ToString(), "\n",
                        "tenantId = ", tenantId
                    )
                );
            }

            return authRef.SessionKey;
        }

        /// <summary>
        /// Authenticates by user name and client authentication key; tenantId is not passed to the
        /// config service and only appears in the log message.
        /// </summary>
        public string AuthenticateByClientAuthenticationKeyAPI(string userName, string tenantId, string clientAuthenticationKey)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:AuthenticateByClientAuthenticationKeyAPI");
            TenantDbAuth authRef = ServiceFactory.GetService<IConfigServiceAPI>().AuthenticateByClientAuthenticationKeyAPI(userName, clientAuthenticationKey);
            timer.EndTimingAndWriteLog();
            if (string.IsNullOrEmpty(authRef.SessionKey))
            {
                _logger.LogDebug(SubSystemID.WEB_UI_AUTHENTICATE_AND_CALL.ToString(), new Exception(
                    string.Concat(
                        "SessionKey is null, ",
                        "status = ", authRef.AuthenticationStatus.ToString(), "\n",
                        "tenantId = ", tenantId
                    )
                ));

                // Unlike the other authenticate methods, a non-success status becomes a SOAP
                // client fault whose message is the enum member name of the status; an empty key
                // with a Success status is still returned.
                if (authRef.AuthenticationStatus != DataLayer.Security.AuthenticationStatus.Success)
                {
                    throw new SoapException(
                        Enum.GetName(authRef.AuthenticationStatus.GetType(), authRef.AuthenticationStatus),
                        SoapException.ClientFaultCode);
                }
            }

            return authRef.SessionKey;
        }

        /// <summary>
        /// Checks a session key with the config service and, on success, returns a CRLF-separated
        /// text of login id, an optional SIP user name and the two IPCM keys of the session; any
        /// failure ends in a thrown exception.
        /// </summary>
        public string CheckSessionKey(string sessionKey)
        {
            bool result = false;
            TenantDbAuth authRef = null;

            // check the authentication key.
            if (!string.IsNullOrEmpty(sessionKey))
            {
                // GetCredentials is only called for a non-empty key; an empty key leaves result
                // false and goes to the exception below after logging.
                authRef = ServiceFactory.GetService<IConfigServiceAPI>().GetCredentials(sessionKey);
                result = authRef.AuthenticationStatus == DataLayer.Security.AuthenticationStatus.Success;
            }

            else
            {
                _logger.LogDebug(
                    SubSystemID.WEB_UI_AUTHENTICATE_AND_CALL,
                    LoggingContext.FromParameters(authRef?.TenantId, authRef?.LoginId, null, authRef?.SessionId),
                    new Exception("SessionKey is null"),
                    null,
                    null
                );
            }

            // Only a Success status reaches the session lookup, which selects the session info
            // with connection parameters taken from the credentials.
            if (result)
            {
                DataLayer.SessionInfo sesInfo = DataLayer.SessionInfo.Select(authRef.TenantId, authRef.SessionId,
                    new DataLayer.ConnectionParams(authRef.ProviderName, authRef.ConnectionString,
                        authRef.UseServerTimeZone, authRef.TenantId));

                string sipUserName = null;
                StringBuilder returnObject;
                bool sipUserNameEnabled;
                // The SIP user name is added only when a context exists, its application id is
                // non-empty and the SIPUserNameEnabled global constant parses as a boolean true; a
                // missing or unparsable constant counts as disabled. Each GetContext call here
                // validates the session again.
                if ((GetContext(authRef.TenantId, sessionKey) == null) ||
                    GetContext(authRef.TenantId, sessionKey).ApplicationID() == "" ||
                    !Boolean.TryParse(
                        DataLayer.GlobalConstants.getGlobalConstantByName("SIPUserNameEnabled",
                            GetContext(authRef.TenantId, sessionKey))?.Value, out sipUserNameEnabled))
                {
                    sipUserNameEnabled = false;
                }

                if (sipUserNameEnabled)
                {
                    sipUserName = SessionController.GetSipUserName(GetContext(authRef.TenantId, sessionKey));
                    // Enabled layout: LoginId, SIP user name, IPCMKey1, IPCMKey2, each separated
                    // by "\r\n", giving four lines.
                    returnObject = new StringBuilder(authRef.LoginId).Append("\r\n").Append(sipUserName).Append("\r\n")
                        .Append(sesInfo.KeyInfo.IPCMKey1).Append("\r\n").Append(sesInfo.KeyInfo.IPCMKey2);
                }
                else
                {
                    // Disabled layout has three lines: LoginId, IPCMKey1, IPCMKey2.
                    returnObject = new StringBuilder(authRef.LoginId).Append("\r\n").Append(sesInfo.KeyInfo.IPCMKey1)
                        .Append("\r\n").Append(sesInfo.KeyInfo.IPCMKey2);
                }

                return returnObject.ToString();
            }
            else
            {
                // Any failed check, including an empty key, surfaces as a plain exception that
                // contains the session key.
                throw new Exception(string.Format("CheckSessionKey failed for sessionKey {0}", sessionKey));
            }
        }

        /// <summary>
        /// Thin wrapper that builds the session context and delegates the lookup to
        /// WorkflowController.
        /// </summary>
        public List<string> FindQuickActionByName(string tenantId, string sessionKey, string BOType,
            string quickActionName)
        {
            return WorkflowController.FindQuickActionByName(BOType, quickActionName, GetContext(tenantId, sessionKey));
        }

        /// <summary>
        /// Thin wrapper that lists quick actions of the given type for a business object type under
        /// the caller's session.
        /// </summary>
        public List<AllActionListItem> GetAllQuickActionsByType(string tenantId, string sessionKey, string BOType,
            string actionType)
        {
            return WorkflowController.GetAllQuickActionsByType(BOType, actionType, GetContext(tenantId, sessionKey));
        }

        /// <summary>
        /// Authenticates with a tenant API key and returns the session key, passing the client
        /// address, user agent and an application id derived from the request URL to the config
        /// service.
        /// </summary>
        public string AuthenticateAPIKey(string apiKey)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:AuthenticateAPIKey");

            // These values come from the live HTTP request, so the method needs an active request
            // context.
            string client = HttpContext.Current.Request.UserHostAddress;
            string userAgent = HttpContext.Current.Request.UserAgent;
            var httpContext = ContextConverter.Convert(HttpContext.Current);
            // The application id is resolved from the client request URL of the converted HTTP
            // context.
            string applicationId = Management.ManagementInstance.GetId(httpContext.Request.GetClientRequestUrl());
            TenantDbAuth authRef =
                ServiceFactory.GetService<IConfigServiceAPI>()
                    .AuthenticateWithTenantAPIKey(apiKey, client, userAgent, applicationId);
            timer.EndTimingAndWriteLog();
            if (string.IsNullOrEmpty(authRef.SessionKey))
            {
                _logger.LogDebug(
                    SubSystemID.WEB_UI_AUTHENTICATE_AND_CALL,
                    new LoggingContext(),
                    string.Concat(
                        "SessionKey is null, ",
                        "status = ", authRef.AuthenticationStatus.ToString()
                    )
                );
            }

            return authRef.SessionKey;
        }

        /// <summary>
        /// Returns true only when the user authenticates and one of the session's roles is named
        /// REPORTMANAGER, compared case-insensitively through ToUpper.
        /// </summary>
        public bool AuthenticateReportUser(string userName, string password, string tenantId)
        {
            bool bvalid = false;
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:AuthenticateReportUser");
            try
            {
                TenantDbAuth authRef = AuthenticationUtilities.AuthenticateUserInternal(userName, password, tenantId);
                // A null session key means authentication failed; this exception and any other one
                // are rethrown below as a new exception with a prefixed message.
                if (authRef.SessionKey == null)
                {
                    throw new Exception("Error in Authenticating User.Please check the username and password");
                }

                List<DataLayer.NameDisplayPair> roleList =
                    DataLayer.Security.Authorization.GetCurrentUserRoleNames(GetContext(tenantId,
                        authRef.SessionKey));
                foreach (DataLayer.NameDisplayPair roleNamePair in roleList)
                {
                    // The loop keeps going after a match; any single match sets the result to
                    // true.
                    if (roleNamePair.Name.ToUpper() == "REPORTMANAGER")
                    {
                        bvalid = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception type and stack are replaced, only its message survives
                // inside the new message.
                throw new Exception(S._S("Error in Authorizing  the user.Error is ") + ex.Message);
            }

            timer.EndTimingAndWriteLog();
            return bvalid;
        }

        /// <summary>
        /// Returns a new list holding the role name pairs of the session's user; the roles come
        /// from the session context, so they belong to whoever owns the session key.
        /// </summary>
        public List<DataLayer.NameDisplayPair> GetRolesForUser(string sessionKey, string tenantId, string userName)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:GetRolesForUser");
            List<DataLayer.NameDisplayPair> roleList =
                DataLayer.Security.Authorization.GetCurrentUserRoleNames(GetContext(tenantId, sessionKey));
            List<DataLayer.NameDisplayPair> retList = new List<DataLayer.NameDisplayPair>();
            foreach (DataLayer.NameDisplayPair roleNamePair in roleList)
            {
                retList.Add(roleNamePair);
            }

            timer.EndTimingAndWriteLog();
            return retList;
        }

        /// <summary>
        /// Switches the session to the given role and returns the new session key as text, or an
        /// empty string when the switch does not succeed.
        /// </summary>
        public string SetRoleForUserSession(string sessionKey, string tenantId, string roleName)
        {
            string authenticationKey = string.Empty;
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:SetRoleForUserSession");
            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);
            bool result = false;

            // SessionManagement returns the new key and reports through result whether the role
            // change took effect.
            DataLayer.SessionKey newSesKey = SessionManagement.SetRoleForUserSession(context, roleName, out result);

            if (result)
            {
                // The returned authentication key is the string form of the new session key.
                authenticationKey = (newSesKey).ToString();

                // The new session's info, connection parameters and tenant configuration are
                // loaded so the login can be recorded in security history.
                DataLayer.SessionInfo newSessionInfo = DataLayer.SessionInfo.Select(newSesKey.TenantID,
                    newSesKey.SessionID, null);
                DataLayer.ConnectionParams connParams =
                    DataLayer.ODB.GetConnectionParams(newSessionInfo.TenantId, newSessionInfo.SessionId);

                TenantConfig configuration = Management.ManagementInstance.GetConfiguration(newSessionInfo.TenantId);

                // Sessions whose login id is "InternalServices" get no security event and no login
                // history entry; all other sessions record a SetRoleForUserSession event and a
                // password-type login for the new role.
                if (newSessionInfo.LoginId != "InternalServices")
                {
                    DataLayer.Security.SecurityHistory.SecurityTrace.Instance.TraceEvent(
                        new DataLayer.Security.SecurityHistory.AuthorizedSecurityEvent(context,
                            DataLayer.Security.SecurityHistory.SecurityEventType.SetRoleForUserSession));
                    DataLayer.Security.SecurityHistory.SecurityHistoryController.OnLogin(connParams,
                        newSessionInfo.SessionId, newSessionInfo.LoginId, string.Empty,
                        DataLayer.Security.SecurityHistory.LoginType.Password, roleName,
                        configuration.SecondaryKeyExpirationTimeoutMinutes, null, newSessionInfo.TenantId, true,
                        "IPCMService API", null);
                }
            }

            timer.EndTimingAndWriteLog();
            return authenticationKey;
        }

        /// <summary>
        /// Creates an object like CreateObject but applies field values in the order given by
        /// fieldsOrder, and reports the new id or the error message in an IPCMServiceResponse
        /// instead of throwing.
        /// </summary>
        public IPCMServiceResponse
            CreateObjectOrdered(string sessionKey, string tenantId, DataLayer.ObjectCommandData commandData, List<FieldOrder> fieldsOrder)
        {
            try
            {
                LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:CreateObject");
                DataLayer.SaveAndActionResponse result = new DataLayer.SaveAndActionResponse();
                DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);
                using (
                    var t = new DataLayer.ObjectTransaction(context, null, null, null))
                {
                    // A fresh record id is assigned first because the insert op and ProcessData
                    // both key the object by this id.
                    commandData.ObjectId = DataLayer.DataModel.GetNewRecordId();
                    t.AddInsert(true, commandData.ObjectType, commandData.ObjectId);
                    ProcessData(context, t, commandData, result, fieldsOrder);
                    // After the save, the response maps the temporary id to the id actually
                    // stored, and that stored id is returned.
                    commandData.ObjectId = result.newObjectIds[commandData.ObjectId];
                }
                timer.EndTimingAndWriteLog();
                return new IPCMServiceResponse { ResponseData = commandData.ObjectId };
            }
            catch (Exception ex)
            {
                // Any exception, including an invalid session, is turned into an error response
                // carrying only its message.
                return new IPCMServiceResponse { ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Inserts a new object of commandData.ObjectType with its fields and links and returns the
        /// stored record id; unlike CreateObjectOrdered, exceptions propagate to the caller.
        /// </summary>
        public string CreateObject(string sessionKey, string tenantId, DataLayer.ObjectCommandData commandData)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:CreateObject");
            DataLayer.SaveAndActionResponse result = new DataLayer.SaveAndActionResponse();
            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);
            using (
                var t = new DataLayer.ObjectTransaction(context, null, null, null))
            {
                commandData.ObjectId = DataLayer.DataModel.GetNewRecordId();
                t.AddInsert(true, commandData.ObjectType, commandData.ObjectId);
                ProcessData(context, t, commandData, result);
                commandData.ObjectId = result.newObjectIds[commandData.ObjectId];
            }

            timer.EndTimingAndWriteLog();
            return commandData.ObjectId;
        }

        /// <summary>
        /// Deletes the object named by commandData, running it through ProcessData so fields and
        /// links in the command data are also applied before the commit.
        /// </summary>
        public void DeleteObject(string sessionKey, string tenantId, DataLayer.ObjectCommandData commandData)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:UpdateObject");
            DataLayer.SaveAndActionResponse result = new DataLayer.SaveAndActionResponse();
            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);
            DataLayer.AttachmentsConfiguration aConfig = ConfigServiceAPIExtensions.GetAttachmentsConfiguration(context.ApplicationID());
            using (
                var t = new DataLayer.ObjectTransaction(context, null, null, null))
            {
                // The attachments configuration is attached to the transaction only when the save
                // type is "AmazonS3" or "AzureBlob"; other save types or a null configuration
                // leave it unset.
                if (aConfig != null)
                {
                    if (aConfig.SaveType == "AmazonS3" || aConfig.SaveType == "AzureBlob")
                    {
                        t.AttachmentsConfiguration = aConfig;
                    }
                }

                // The delete op must exist in the transaction before ProcessData, because
                // SetUpdateFields looks the op up by object id.
                t.AddDelete(commandData.ObjectType, commandData.ObjectId);
                ProcessData(context, t, commandData, result);
            }

            timer.EndTimingAndWriteLog();
        }

        /// <summary>
        /// Updates an existing object and returns an empty response on success or a response with
        /// the error message on failure.
        /// </summary>
        public IPCMServiceResponse UpdateObject(string sessionKey, string tenantId,
            DataLayer.ObjectCommandData commandData)
        {
            try
            {
                LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:UpdateObject");
                DataLayer.SaveAndActionResponse result = new DataLayer.SaveAndActionResponse();
                DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);
                using (
                    var t = new DataLayer.ObjectTransaction(context, null, null, null))
                {
                    // The update op is registered with the field list, keyed by field name, before
                    // ProcessData fills in values.
                    t.AddUpdate(commandData.ObjectType, commandData.ObjectId, commandData.Fields, s => s.Name);
                    ProcessData(context, t, commandData, result);
                }

                timer.EndTimingAndWriteLog();
                return new IPCMServiceResponse();
            }
            catch (Exception ex)
            {
                return new IPCMServiceResponse { ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Updates the object found by searchFields or inserts a new one when none exists, retrying
        /// once when a concurrent insert causes a duplicate-key or constraint error; returns the id
        /// of the inserted or updated record.
        /// </summary>
        public string UpsertObject(string sessionKey, string tenantId, DataLayer.ObjectCommandData commandData,
            string[] searchFields)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:UpsertObject");
            DataLayer.SaveAndActionResponse result = new DataLayer.SaveAndActionResponse();
            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);
            // The counter only advances inside the catch block; every path that does not retry
            // reaches the break at the bottom, so the loop body runs at most twice.
            for (int i = 0; i < 2;)
            {
                // The lookup is repeated on each pass, so a record inserted by someone else
                // between passes is found on the second one.
                List<List<WebServiceBusinessObject>> existing =
                    ServiceAPICommon.FindExistingUniqueObject(commandData, searchFields, context);
                // No existing match means insert; a match means update of the first object in the
                // first row.
                if (existing == null || existing.Count() == 0)
                {
                    using (
                        var t = new DataLayer.ObjectTransaction(context, null, null, null))
                    {
                        // Turn off sql constrtraint exception handling for this transaction in the first iteration.
                        // If there is an sql constraint exception in this iteration work continue the second iteration.
                        // Second iteration would find the existing record and post the record with the updated values.
                        // If there are complex field validation rules like composite validation, required field etc. 
                        // this would create an issue since sql exception are thrown out before the validations.
                        t.IsCallerHandlingSqlConstraintExceptions = i == 0; // if 0 then true else false

                        // A new record id is generated on each insert attempt.
                        commandData.ObjectId = DataLayer.DataModel.GetNewRecordId();
                        t.AddInsert(true, commandData.ObjectType, commandData.ObjectId);
                        try
                        {
                            ProcessData(context, t, commandData, result);
                        }
                        catch (Exception ex)
                        {
                            // Example: pass 0 inserts, another request has inserted the same
                            // unique values, a DuplicateKeyException is caught, i becomes 1 and
                            // the loop repeats; the lookup now finds that record and the update
                            // branch runs. A second failure makes i 2, and the exception is
                            // rethrown.
                            if (ex is
                                DataLayer.DuplicateKeyException
                                || ex is DataLayer.ConstraintViolationException)
                            {
                                // don't proceed if second iteration is failed
                                if (++i < 2)
                                {
                                    // reset to null for next iteration
                                    commandData.ObjectId = null;
                                    continue;
                                }
                            }

                            throw;
                        }

                        // The temporary id is replaced by the stored id when the save response
                        // carries an id map.
                        if (result.newObjectIds != null)
                        {
                            commandData.ObjectId = result.newObjectIds[commandData.ObjectId];
                        }
                    }
                }
                else
                {
                    using (
                        var t = new DataLayer.ObjectTransaction(context, null, null, null))
                    {
                        // The update targets the RecID of the first returned object, even when the
                        // search matched more than one.
                        commandData.ObjectId = existing.First().First().RecID;
                        t.AddUpdate(commandData.ObjectType, commandData.ObjectId, commandData.Fields,s => s.Name);
                        ProcessData(context, t, commandData, result);
                    }
                }

                // Reached after a successful insert or update; only the retry path in the catch
                // skips it.
                break;
            }

            timer.EndTimingAndWriteLog();
            return commandData.ObjectId;
        }

        /// <summary>
        /// Adds an attachment and discards the id returned by the shared helper.
        /// </summary>
        public void AddAttachment(string sessionKey, string tenantId, DataLayer.ObjectAttachmentCommandData commandData)
        {
            AddAttachmentToEntity(sessionKey, tenantId, commandData);
        }

        /// <summary>
        /// Adds an attachment and returns the id produced by the attachments controller.
        /// </summary>
        public string AddAttachmentAndGetId(string sessionKey, string tenantId,
            DataLayer.ObjectAttachmentCommandData commandData)
        {
            return AddAttachmentToEntity(sessionKey, tenantId, commandData);
        }

        /// <summary>
        /// Builds an attachment entity from the command data and stores it with the application's
        /// attachments configuration, returning the inserted attachment's id.
        /// </summary>
        private string AddAttachmentToEntity(string sessionKey, string tenantId,
            DataLayer.ObjectAttachmentCommandData commandData)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:AddAttachment");
            SessionContext context = GetContext(tenantId, sessionKey);

            // Path.GetFileName keeps only the last path segment, for example "dir\\sub\\a.txt"
            // becomes "a.txt", so client-side directories never become part of the stored name.
            DataLayer.AttachmentEntity entity = new AttachmentOp(
                context,
                null,
                Path.GetFileName(commandData.fileName)
            )
                {
                    URL = commandData.URL
                };
            DataLayer.AttachmentsConfiguration aConfig =
                ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(context.ApplicationID());
            timer.EndTimingAndWriteLog();
            // The timer has already been ended, so the insert itself is not in the logged time.
            return DataLayer.AttachmentsController.InsertAttachment(new ExecuteAction(), entity, aConfig, commandData);
        }

        /// <summary>
        /// Reads the body bytes of the attachment whose id is commandData.ObjectId, using the
        /// application's attachments configuration to know where the body is stored.
        /// </summary>
        public byte[] ReadAttachment(string sessionKey, string tenantId,
            DataLayer.ObjectAttachmentCommandData commandData)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:ReadAttachment");
            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);

            timer.EndTimingAndWriteLog();

            // One connection serves both the attachment lookup and the body read, and is disposed
            // when the bytes have been returned.
            using (
                var c = new DataLayer.Connection(context))
            {
                DataLayer.AttachmentsConfiguration aConfig =
                    ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(context.ApplicationID());
                var content = DataLayer.AttachmentsController.GetAttachmentById(c, commandData.ObjectId);
                return DataLayer.AttachmentsController.ReadAttachmentBody(content, aConfig, c);
            }
        }

        /// <summary>
        /// Loads one object by boType and recId and returns it with status "modified", or status
        /// "not modified" and no object when its LastModDateTime equals the caller's value; returns
        /// null when no object matches.
        /// </summary>
        public _FindBOResponse
            FindBusinessObject(string sessionKey, string tenantId, string boType, string recId,
                System.DateTime lastModDateTime)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:FindBusinessObject");

            SaaS.WebUI.MetaObject.ObjectQueryDefinition query = new SaaS.WebUI.MetaObject.ObjectQueryDefinition();
            query.Select = new SaaS.WebUI.MetaObject.ObjectQueryDefinition.SelectClass();
            query.Select.All = true;
            query.From = new SaaS.WebUI.MetaObject.ObjectQueryDefinition.FromClass();
            query.From.Object = boType;
            // A single rule RecId = recId with every field selected, so the first object of the
            // first row is the requested record.
            query.Where = new List<SaaS.WebUI.MetaObject.ObjectQueryDefinition.RuleClass>();
            SaaS.WebUI.MetaObject.ObjectQueryDefinition.RuleClass rule = new ObjectQueryDefinition.RuleClass();
            rule.Condition = "=";
            rule.Field = "RecId";
            rule.Value = recId;
            query.Where.Add(rule);

            // Unlike Search, only string values are cleaned here; DataLayer.Date values are
            // returned without conversion.
            List<List<WebServiceBusinessObject>> rows =
                ServiceAPICommon.Select(query, GetContext(tenantId, sessionKey), null, 0, true);
            rows.ForEach(delegate(List<WebServiceBusinessObject> l)
            {
                l.ForEach(delegate(WebServiceBusinessObject bo)
                {
                    bo.FieldValues.ForEach(delegate(WebServiceFieldValue fv)
                    {
                        if (fv.Value != null && fv.Value.GetType() == typeof(System.String))
                        {
                            fv.Value = _rexInvalidCdataChars.Replace((string)fv.Value, " ");
                        }
                    });
                });
            });

            // Null is what the caller receives when no row or object comes back.
            _FindBOResponse resp = null;

            // The response defaults to "modified" with the object attached, and stays that way
            // when no LastModDateTime field is present.
            if (rows.Count > 0 && rows[0].Count > 0)
            {
                WebServiceBusinessObject wso = rows[0][0];
                resp = new _FindBOResponse();
                resp.status = "modified";
                resp.obj = wso;
                foreach (WebServiceFieldValue wsi in wso.FieldValues)
                {
                    // The field name is matched ignoring case, and the loop stops at the first
                    // match.
                    if (String.Compare(wsi.Name, "LastModDateTime", true) == 0)
                    {
                        // A null modification time counts as DateTime.MinValue, so a caller
                        // passing MinValue sees such an object as not modified.
                        DateTime modTm = System.DateTime.MinValue;
                        if (wsi.Value != null)
                        {
                            modTm = (DateTime)wsi.Value;
                        }

                        // Exact equality decides; for example a stored time one tick later than
                        // the caller's value still reports "modified" with the object.
                        if (modTm == lastModDateTime)
                        {
                            resp.status = "not modified";
                            resp.obj = null;
                        }

                        break;
                    }
                }
            }

            timer.EndTimingAndWriteLog();
            return resp;
        }

        /// <summary>
        /// Returns the XML schema of one object with only UI-relevant fields, as produced by
        /// TableMetadataToXml with filtering on; an unknown object name throws.
        /// </summary>
        public string GetSchemaForObject(string sessionKey, string tenantId, string objectName)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:GetSchemaForObject");
            DataLayer.ISessionContext ctx = GetContext(tenantId, sessionKey);

            ReadOnlyMeta.ITableMetaData tm =
                DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>(objectName, ctx, null);

            if (tm == null)
            {
                throw new Exception("Object not found");
            }

            // InnerXml of the document, which includes the XML declaration and the BusinessObject
            // root.
            string ret = TableMetadataToXml(tm, ctx, true).InnerXml;

            timer.EndTimingAndWriteLog();
            return ret;
        }

        /// <summary>
        /// Same as GetSchemaForObject but with field filtering off, so hidden and system fields are
        /// also listed.
        /// </summary>
        public string GetAllSchemaForObject(string sessionKey, string tenantId, string objectName)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:GetSchemaForObject");
            DataLayer.ISessionContext ctx = GetContext(tenantId, sessionKey);

            ReadOnlyMeta.ITableMetaData tm =
                DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>(objectName, ctx, null);

            if (tm == null)
            {
                throw new Exception("Object not found");
            }

            // Passing false disables ShouldIncludeFieldInXML for both the object's fields and
            // linked objects' fields.
            string ret = TableMetadataToXml(tm, ctx, false).InnerXml;

            timer.EndTimingAndWriteLog();
            return ret;
        }

        /// <summary>
        /// Returns the TableRef of every table metadata entry that GetAll yields for the caller's
        /// session.
        /// </summary>
        public List<string> GetAllAllowedObjectNames(string sessionKey, string tenantId)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:GetAllAllowedObjectNames");

            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);
            IEnumerable<ReadOnlyMeta.ITableMetaData> metaList = DataLayer.Meta.Readonly.GetAll<ReadOnlyMeta.ITableMetaData>(context, null);
            List<string> output = new List<string>();
            foreach (ReadOnlyMeta.ITableMetaData table in metaList)
            {
                output.Add(table.TableRef);
            }

            timer.EndTimingAndWriteLog();
            return output;
        }

        /// <summary>
        /// Returns the relationship of tableRef whose key points at relatedObjectTableRef, or null
        /// when there is none; throws when the context or the table metadata is missing.
        /// </summary>
        public ReadOnlyMeta.IRelationshipMetaData GetRelationshipBetweenObjects(string sessionKey,
            string tenantId, string tableRef, string relatedObjectTableRef)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:GetObjectRelationships");
            SaaS.WebUI.SessionContext context = GetContext(tenantId, sessionKey);
            if (context == null)
            {
                throw new Exception(string.Format("Session context cannot be created for tenant {0}", tenantId));
            }

            ReadOnlyMeta.ITableMetaData tableMeta =
                DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>(tableRef, context, null);
            if (tableMeta == null)
            {
                throw new Exception(string.Format("Table metadata was not found for table {0}", tableRef));
            }

            // Relationship keys are reduced to their table ref before comparing; SingleOrDefault
            // throws when more than one relationship targets the same table.
            ReadOnlyMeta.IRelationshipMetaData relationShip =
                tableMeta.Relationships.Where(p => DataLayer.TableExtension.TableRefFromRelationshipKey(p.Key) == relatedObjectTableRef)
                    .Select(p => p.Value).SingleOrDefault();
            timer.EndTimingAndWriteLog();

            return relationShip;
        }

        /// <summary>
        /// Lists business objects that have at least one loose, stored, one-to-many relationship,
        /// together with brief descriptions of those relationships; objects without such
        /// relationships are left out.
        /// </summary>
        public List<BusinessObjectBriefDef> GetBusinessObjectBriefDefs(string sessionKey, string tenantId)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:GetBusinessObjectBriefDefs");
            DataLayer.ISessionContext ctx = GetContext(tenantId, sessionKey);

            IEnumerable<ReadOnlyMeta.ITableMetaData> tableMetaList =
                DataLayer.Meta.Readonly.GetAll<ReadOnlyMeta.ITableMetaData>(ctx, null);

            List<BusinessObjectBriefDef> output = new List<BusinessObjectBriefDef>();
            foreach (ReadOnlyMeta.ITableMetaData tableMeta in tableMetaList)
            {
                List<RelationshipBriefDef> outputRedList = new List<RelationshipBriefDef>();
                if (tableMeta.Relationships != null)
                {
                    foreach (KeyValuePair<string, ReadOnlyMeta.IRelationshipMetaData> red in tableMeta
                                 .Relationships)
                    {
                        // Only relationships meeting all three conditions are described; any other
                        // binding, implementation or direction is skipped.
                        if (red.Value.Binding == MetaDataDefinition.Revisions.R1.RelationshipBinding.Loose &&
                            red.Value.Implementation == MetaDataDefinition.Revisions.R1.RelationshipImplementation.Stored &&
                            red.Value.Direction == MetaDataDefinition.Revisions.R1.RelationshipDirection.OneToMany)
                        {
                            // The target is the key up to its last dot, for example "A.B.C" gives
                            // "A.B"; a key with no dot is used whole.
                            string target = red.Key.LastIndexOf(".") > -1
                                ? red.Key.Substring(0, red.Key.LastIndexOf("."))
                                : red.Key;
                            // LinkTableName falls back to "FusionLink" when the relationship has
                            // no link table name; target table and base names are resolved from
                            // the same metadata list.
                            outputRedList.Add(new RelationshipBriefDef
                            {
                                Name = red.Value.DesignerName,
                                LinkTableName = !string.IsNullOrEmpty(red.Value.LinkTableName)
                                    ? red.Value.LinkTableName
                                    : "FusionLink",
                                TargetBOName = target,
                                TargetBOTableName = GetTableName(tableMetaList, target),
                                TargetBOBaseName = GetBaseName(tableMetaList, target)
                            });
                        }
                    }
                }

                // Objects whose filtered relationship list is empty are not added to the output.
                if (outputRedList.Count > 0)
                {
                    output.Add(new BusinessObjectBriefDef
                        {
                            Name = tableMeta.DesignerName,
                            TableName = tableMeta.TableName,
                            Relationships = outputRedList,
                            BaseName = DataLayer.TableExtension.GetGroupTableRef(tableMeta)
                        }
                    );
                }
            }

            timer.EndTimingAndWriteLog();
            return output;
        }

        /// <summary>
        /// Finds the table name of the entry whose TableRef equals tableRef, with an exact
        /// case-sensitive match; returns null when none matches and the ref itself when the list is
        /// null.
        /// </summary>
        private string GetTableName(IEnumerable<ReadOnlyMeta.ITableMetaData> tableMetaList, string tableRef)
        {
            if (tableMetaList != null)
            {
                return tableMetaList.Where(item => item.TableRef.Equals(tableRef))
                    .Select(item => item.TableName)
                    .FirstOrDefault();
            }
            else
            {
                return (tableRef);
            }
        }

        /// <summary>
        /// Returns the group table ref of the matching metadata entry; both a null list and a
        /// missing entry fall back to the given table ref.
        /// </summary>
        private string GetBaseName(IEnumerable<ReadOnlyMeta.ITableMetaData> tableMetaList, string tableRef)
        {
            if (tableMetaList != null)
            {
                ReadOnlyMeta.ITableMetaData tableMeta = tableMetaList
                    .Where(item => item.TableRef.Equals(tableRef))
                    .FirstOrDefault();
                if (tableMeta != null)
                {
                    return DataLayer.TableExtension.GetGroupTableRef(tableMeta);
                }
            }

            return (tableRef);
        }


        /// <summary>
        /// Used to remove all existing role assignments for a User, then set a new, single role assignment.
        /// </summary>
        /// <param name="sessionKey">Session key of user calling the API</param>
        /// <param name="tenantId">The tenant id this session is for</param>
        /// <param name="usersTableRef">The table ref of the user object the role assignment is for. i.e. 'Cust_Customer#'</param>
        /// <param name="userRecId">The rec id of the user the role assignment is for</param>
        /// <param name="roleRecId">The rec id of the role to be assigned to the specified user</param>
        /// <returns></returns>
        public string SetSingleRoleAssignment(string sessionKey, string tenantId, string usersTableRef,
            string userRecId, string roleRecId)
        {
            // Deletes every current role link of the user and then links the single new role,
            // returning "1" when that link reports status OK and "0" otherwise.
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:SetSingleRoleAssignment");
            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);

            int returnValue;

            //Delete the existing roles for the user
            List<string> oldRoles = GetListOfRolesForUser(context, userRecId);
            // Removal runs first, so a failure while adding leaves the user with no roles; each
            // unlink is committed on its own.
            DeleteRolesForUser(oldRoles, context, usersTableRef, userRecId);

            //Set single new role
            List<string> newSingleRole = new List<string>();
            newSingleRole.Add(roleRecId);

            // One role in, so at most one status comes back.
            List<int> retListSingleton = AddRolesForUser(context, usersTableRef, newSingleRole, userRecId);
            timer.EndTimingAndWriteLog();

            // An empty status list is reported as "0".
            if (retListSingleton.Count > 0)
            {
                returnValue = retListSingleton[0];
            }
            else
            {
                returnValue = 0;
            }

            return returnValue.ToString();
        }

        /// <summary>
        /// Used to set multiple role assignments for a user. Can optionally clear the existing assignments before setting the new ones.
        /// </summary>
        /// <param name="sessionKey">Session key of user calling the API</param>
        /// <param name="tenantId">The tenant id this session is for</param>
        /// <param name="usersTableRef">The table ref of the user object the role assignment is for. i.e. 'Cust_Customer#'</param>
        /// <param name="userRecId">The rec id of the user the role assignment is for</param>
        /// <param name="roleRecIds">A list containing all of the roles that should be added</param>
        /// <param name="clearExistingAssignments">If true, will remove all existing roles before setting the new roles</param>
        /// <returns></returns>
        public List<int> SetRoleAssignments(string sessionKey, string tenantId, string usersTableRef, string userRecId,
            List<string> roleRecIds, bool clearExistingAssignments)
        {
            LogHelperBlockTimer timer = new LogHelperBlockTimer(Context, "IPCMService:SetSingleRoleAssignment");
            DataLayer.ISessionContext context = GetContext(tenantId, sessionKey);

            // Holds one status per role in roleRecIds, 1 for OK and 0 otherwise, in the same
            // order.
            List<int> returnValues = null;

            // A connection is held open for the whole delete-and-add sequence; the role changes
            // themselves run in the transactions of the helper methods.
            using (
                new DataLayer.Connection(context))
            {
                if (clearExistingAssignments)
                {
                    //Delete the existing roles for the user
                    List<string> oldRoles = GetListOfRolesForUser(context, userRecId);
                    DeleteRolesForUser(oldRoles, context, usersTableRef, userRecId);
                }

                // With clearExistingAssignments false, the new roles are added next to the
                // existing ones.
                returnValues = AddRolesForUser(context, usersTableRef, roleRecIds, userRecId);
            }

            timer.EndTimingAndWriteLog();
            return returnValues;
        }


        /// <summary>
        /// Builds an XML document with a BusinessObject root holding TableName, a Fields list
        /// describing each field and a LinkedObjects list naming the fields of each linked table;
        /// filterIncludedFields applies ShouldIncludeFieldInXML to both lists.
        /// </summary>
        private XmlDocument TableMetadataToXml(ReadOnlyMeta.ITableMetaData tmd,
            DataLayer.ISessionContext context, bool filterIncludedFields)
        {
            // The declaration is placed before the root, so InnerXml starts with the utf-8
            // declaration.
            XmlDocument xmlDoc = new XmlDocument();

            XmlDeclaration xmldecl =
                xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement root = xmlDoc.CreateElement("BusinessObject");
            xmlDoc.InsertBefore(xmldecl, xmlDoc.DocumentElement);
            xmlDoc.AppendChild(root);

            XmlElement table = xmlDoc.CreateElement("TableName");
            table.InnerText = tmd.TableName;
            root.AppendChild(table);

            XmlElement fields = xmlDoc.CreateElement("Fields");
            root.AppendChild(fields);

            foreach (KeyValuePair<string, ReadOnlyMeta.IFieldMetaData> fieldInfo in tmd.Fields)
            {
                ReadOnlyMeta.IFieldMetaData fmd = fieldInfo.Value;

                // With filtering off every field is written; with it on, only fields passing
                // ShouldIncludeFieldInXML are written.
                if (!filterIncludedFields ||
                    (filterIncludedFields && ShouldIncludeFieldInXML(fmd)))
                {
                    XmlElement field = xmlDoc.CreateElement("Field");

                    AddElement(xmlDoc, field, "FieldName", fmd.FieldName);
                    AddElement(xmlDoc, field, "DisplayName", fmd.DisplayName);
                    AddElement(xmlDoc, field, "DataType", fmd.DataType.ToString());
                    AddElement(xmlDoc, field, "Length", fmd.Length.ToString());
                    AddElement(xmlDoc, field, "HideFromUI", fmd.HideFromUI.ToString());
                    AddElement(xmlDoc, field, "System", fmd.System.ToString());

                    // A field counts as validated when the table's ValidatedFields dictionary
                    // contains its name.
                    if(tmd.ValidatedFields.ContainsKey(fmd.FieldName))
                    {
                        AddElement(xmlDoc, field, "IsValidated", "true");
                    }
                    else
                    {
                        AddElement(xmlDoc, field, "IsValidated", "false");
                    }

                    // A field with link metadata gets a Link element holding the target table ref
                    // and IsLinked="true".
                    if (fmd.Link != null)
                    {
                        string target = fmd.Link.LinkTableRef;
                        XmlElement link = xmlDoc.CreateElement("Link");
                        link.InnerText = target;
                        field.AppendChild(link);
                        field.SetAttribute("IsLinked", "true");
                    }

                    else if (SubPropertyLinkTypeCheck(fmd.FieldName, tmd.Fields))
                    {
                        // A field that only looks linked, because sibling fields carry its _RecID
                        // and _Category parts, gets an empty Link element and IsLinked="true"; the
                        // empty text keeps it out of LinkedObjects below.
                        XmlElement link = xmlDoc.CreateElement("Link");
                        link.InnerText = string.Empty;
                        field.AppendChild(link);
                        field.SetAttribute("IsLinked", "true");
                    }

                    else
                    {
                        // All other fields are marked IsLinked="false" and get no Link element.
                        field.SetAttribute("IsLinked", "false");
                    }

                    fields.AppendChild(field);
                }
            }

            // Selects every written Field that has a Link child, in document order, including
            // those with empty link text.
            XmlNodeList links = xmlDoc.SelectNodes("/BusinessObject/Fields/Field[Link]");

            XmlElement linkeds = xmlDoc.CreateElement("LinkedObjects");
            foreach (XmlNode childNode in links)
            {
                string name = childNode.SelectSingleNode("FieldName").InnerText;
                string reldefid = childNode.SelectSingleNode("Link").InnerText;
                // Only fields with a target table ref produce an entry; a missing target
                // definition aborts the whole schema call.
                if (!string.IsNullOrEmpty(reldefid))
                {
                    XmlElement flinkfields = xmlDoc.CreateElement("Fields");
                    ReadOnlyMeta.ITableMetaData tmdl =
                        DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>(reldefid, context, null);
                    if (tmdl == null)
                    {
                        throw new Exception("link Object definition not found");
                    }

                    XmlElement link = xmlDoc.CreateElement("Link");
                    link.SetAttribute("Name", name);

                    // Each entry lists the linked table's field names as name attributes, filtered
                    // by the same rule as the main list.
                    foreach (KeyValuePair<string, ReadOnlyMeta.IFieldMetaData> lfieldInfo in tmdl.Fields)
                    {
                        ReadOnlyMeta.IFieldMetaData lfmd = lfieldInfo.Value;
                        if (!filterIncludedFields ||
                            (filterIncludedFields && ShouldIncludeFieldInXML(lfmd)))
                        {
                            XmlElement linkField = xmlDoc.CreateElement("Field");
                            linkField.SetAttribute("name", lfmd.FieldName);
                            link.AppendChild(linkField);
                        }
                    }

                    linkeds.AppendChild(link);
                }
            }

            // The LinkedObjects element is always appended, empty when no field links to a table.
            root.AppendChild(linkeds);

            return xmlDoc;
        }


        /// <summary>
        /// Determines if a potential parent field has any child fields which look like they're part of a link.
        /// </summary>
        /// <param name="potentialParentFieldName">The parent field to search through the child fields of.</param>
        /// <param name="objectFieldMetaData">The object containing these fields.</param>
        /// <returns>Returns true if a potential parent field has child fields intricately tied to it as if they were a link field.</returns>
        private bool SubPropertyLinkTypeCheck(string potentialParentFieldName,
            IReadOnlyDictionary<string, ReadOnlyMeta.IFieldMetaData> objectFieldMetaData)
        {
            // Both flags must be set before the method returns true; the order in which the two
            // child fields appear does not matter.
            bool foundExpectedRecIdChild = false;
            bool foundExpectedCategoryChild = false;

            List<ReadOnlyMeta.IFieldMetaData> allFieldMetaData =
                new List<ReadOnlyMeta.IFieldMetaData>(objectFieldMetaData.Values);

            foreach (ReadOnlyMeta.IFieldMetaData fieldMetaData in allFieldMetaData)
            {
                string operatingFieldName = fieldMetaData.FieldName;

                // Names are compared exactly; for example parent "Owner" needs fields named
                // "Owner_RecID" and "Owner_Category", and "owner_RecID" would not count.
                if (operatingFieldName == potentialParentFieldName + "_RecID")
                {
                    foundExpectedRecIdChild = true;
                }

                if (operatingFieldName == potentialParentFieldName + "_Category")
                {
                    foundExpectedCategoryChild = true;
                }

                // Returns as soon as both children are seen, otherwise false after the full scan.
                if (foundExpectedRecIdChild && foundExpectedCategoryChild)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates a child element with the given text, appends it to the parent and returns it.
        /// </summary>
        private XmlElement AddElement(XmlDocument xd, XmlNode parentNode, string nodeName, string nodeValue)
        {
            XmlElement node = xd.CreateElement(nodeName);
            node.InnerText = nodeValue;
            parentNode.AppendChild(node);
            return node;
        }

        /// <summary>
        /// Hidden fields are included only when they are links; non-hidden system fields are
        /// excluded; everything else is included. The hidden check runs first, so a hidden system
        /// field that is a link is still included.
        /// </summary>
        private bool ShouldIncludeFieldInXML(ReadOnlyMeta.IFieldMetaData fmd)
        {
            if (fmd.HideFromUI)
            {
                if (fmd.Link != null)
                {
                    return true;
                }
                else
                    return false;
            }

            if (fmd.System)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the directory part of a path, shortened when it is 100 characters or longer to
        /// its first 10 characters, "..." and its last 80 characters.
        /// </summary>
        protected static string TruncateDirectoryName(string filename)
        {
            string directoryName = Path.GetDirectoryName(filename);
            if (directoryName.Length >= 100)
            {
                // Example: a 120-character directory becomes 10 + 3 + 80 = 93 characters; a
                // 99-character directory is returned unchanged.
                directoryName = directoryName.Substring(0, 10) + "..." + directoryName.Substring(directoryName.Length - 80);
            }

            return directoryName;
        }

        /// <summary>
        /// Overload without field ordering; values are applied in the order they arrive in
        /// commandData.Fields.
        /// </summary>
        protected void ProcessData(DataLayer.ISessionContext context, DataLayer.ObjectTransaction t,
            DataLayer.ObjectCommandData commandData, DataLayer.SaveAndActionResponse result)
        {
            ProcessData(context, t, commandData, result, null);
        }

        /// <summary>
        /// Applies field values to the already queued op, queues link and unlink operations from
        /// LinkToExistent, commits the transaction and fills result; the caller must have added an
        /// op keyed by commandData.ObjectId first.
        /// </summary>
        protected void ProcessData(DataLayer.ISessionContext context, DataLayer.ObjectTransaction t,
            DataLayer.ObjectCommandData commandData, DataLayer.SaveAndActionResponse result, List<FieldOrder> fieldsOrder)
        {
            // Field and save errors are collected into the response's error container.
            var errors = result.errors;

            // The id used to find the op in the transaction and as the owning side of every link.
            string id = commandData.ObjectId;
            // The value delegate below hands this dictionary to BuildResponse for the primary
            // object only.
            var values = new Dictionary<string, object>();

            ReadOnlyMeta.ITableMetaData tableMeta =
                DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>(commandData.ObjectType, context, null);
            // Fields are set before links are queued, so field changes and links are saved
            // together by the same commit.
            SetUpdateFields(tableMeta, t, id, commandData.Fields, result, fieldsOrder);

            // Each link entry names its target either by object type directly or by relationship
            // designer name; a designer name also supplies the relation used for the link.
            if (commandData.LinkToExistent != null)
            {
                foreach (DataLayer.LinkEntry cle in commandData.LinkToExistent)
                {
                    string linkRelationshipName = string.Empty;

                    // A non-empty RelatedObjectType wins over RelationshipName when both are
                    // given.
                    if (!string.IsNullOrEmpty(cle.RelatedObjectType))
                    {
                        linkRelationshipName = cle.RelatedObjectType;
                    }
                    else if (!string.IsNullOrEmpty(cle.RelationshipName))
                    {
                        string relation;
                        // The relationship is looked up on the owning object type; an unknown
                        // designer name becomes a BusinessObjectNotFound SOAP fault.
                        if (DataLayer.TableExtension.FindRelationshipByDesignerName(context, commandData.ObjectType,
                                cle.RelationshipName,
                                out linkRelationshipName, out relation))
                        {
                            cle.Relation = relation;
                        }
                        else
                        {
                            throw new SoapException(
                                S._S("Cannot find business object {0} relationship by name: {1}",
                                    commandData.ObjectType, cle.RelationshipName),
                                new XmlQualifiedName("BusinessObjectNotFound"));
                        }
                    }
                    else
                    {
                        // An entry with neither a type nor a relationship name is rejected with a
                        // NoRelationship SOAP fault.
                        throw new SoapException(
                            S._S("Either RelatedObjectType or RelationshipName should be specified when linking objects"),
                            new XmlQualifiedName("NoRelationship"));
                    }

                    // An explicit related id is linked or unlinked directly; otherwise search
                    // criteria, when present, pick the records to link; an entry with neither
                    // queues nothing.
                    if (cle.RelatedObjectId.Length > 0)
                    {
                        ReadOnlyMeta.ITableMetaData linkTableMeta =
                            DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>(linkRelationshipName, context, null);
                        // A composite view is replaced by the concrete table that holds the given
                        // record, so the link is made against a real table.
                        if (linkTableMeta.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeView)
                        {
                            linkRelationshipName = DataLayer.TableExtension
                                .GetCompositeViewTableMetaByCompositeRecId(linkTableMeta, cle.RelatedObjectId, context).TableRef;
                        }

                        // The action is compared case-insensitively; "link" and "unlink" are
                        // explicit, and a null or any other action falls through to linking.
                        if (cle.Action != null && cle.Action.ToLower() == "link")
                        {
                            t.AddLink(true, linkRelationshipName, cle.RelatedObjectId, commandData.ObjectType,
                                id, cle.Relation);
                        }
                        else if (cle.Action != null && cle.Action.ToLower() == "unlink")
                        {
                            t.AddUnlink(true, linkRelationshipName, cle.RelatedObjectId,
                                commandData.ObjectType, id, cle.Relation);
                        }
                        else
                        {
                            t.AddLink(true, linkRelationshipName, cle.RelatedObjectId,
                                commandData.ObjectType, id, cle.Relation);
                        }
                    }
                    else if (cle.SearchCriteria != null && cle.SearchCriteria.Count > 0)
                    {
                        // Builds a query over the related table that fetches only its primary key
                        // field.
                        DataLayer.ObjectQuery linkedObjectQuery = new DataLayer.ObjectQuery(context);
                        linkedObjectQuery.AddTable(linkRelationshipName);
                        // The returned QueryField is used below to read each matching record's id.
                        DataLayer.QueryField recIdField = linkedObjectQuery.AddField(linkRelationshipName,
                            linkedObjectQuery.FirstTable.Table.PrimaryKeyFieldRef);

                        foreach (MetaDataDefinition.Revisions.R1.SearchCondition searchCondition in cle.SearchCriteria)
                        {
                            // Values starting with "$function_" are resolved from
                            // FieldValueDisplay, while other value expressions are resolved from
                            // FieldValue itself; plain values stay as given.
                            if (searchCondition.FieldValue.StartsWith("$function_"))
                            {
                                searchCondition.FieldValue = DataLayer.SearchConditionParser
                                    .ParseFieldValueFunction(searchCondition.FieldValueDisplay, context);
                            }
                            else if (DataLayer.SearchConditionParser.IsValueExpression(searchCondition
                                         .FieldValue))
                            {
                                searchCondition.FieldValue = DataLayer.SearchConditionParser
                                    .ParseFieldValueFunction(searchCondition.FieldValue, context);
                            }

                            // Conditions without an object id are taken to refer to the related
                            // table.
                            if (string.IsNullOrEmpty(searchCondition.ObjectId))
                            {
                                searchCondition.ObjectId = linkRelationshipName;
                            }

                            // Conditions on another object get their field name qualified, unless
                            // already bracketed; for example table id "X" and field "Name" give
                            // "[X.]Name", since the table part is empty.
                            if (searchCondition.ObjectId != linkRelationshipName &&
                                !searchCondition.FieldName.StartsWith("["))
                            {
                                string table = "";
                                string tableId =
                                    DataLayer.SearchConditionParser.ParseTableName(searchCondition.ObjectId);
                                searchCondition.FieldName = "[" + tableId + "." + table + "]" +
                                                            searchCondition.FieldName;
                            }
                        }

                        // A null expression means no where clause, so every record of the related
                        // table is linked.
                        var expression = DataLayer.SearchConditionParser.BuildSearchInfoWhere(cle.SearchCriteria,
                            linkedObjectQuery.FirstTable, null, null, context);
                        if (expression != null)
                        {
                            linkedObjectQuery.AddWhere(expression);
                        }

                        // Each matching record is linked to the owning object; the composite view
                        // check runs per record.
                        foreach (DataLayer.Record linkRec in linkedObjectQuery)
                        {
                            string linkedId = linkRec[recIdField].FetchString();

                            ReadOnlyMeta.ITableMetaData linkTableMeta =
                                DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>(linkRelationshipName, context, null);
                            if (linkTableMeta.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeView)
                            {
                                linkRelationshipName = DataLayer.TableExtension
                                    .GetCompositeViewTableMetaByCompositeRecId(linkTableMeta, linkedId, context).TableRef;
                            }

                            t.AddLink(true, linkRelationshipName, linkedId, commandData.ObjectType, id,
                                cle.Relation);
                        }
                    }
                }
            }


            // Save the data
            DataLayer.ObjectSave.ExecuteAndCommit(t, errors, new ExecuteAction());

            // Supplies the values dictionary for the primary object id and null for any other op
            // id.
            Func<string, IDictionary<string, object>> valueDelegate = delegate(string opId)
            {
                return opId == id ? values : null;
            };

            // The response is built from the committed transaction, which is how callers get the
            // map from temporary to stored ids.
            DataLayer.SaveBatch.BuildResponse(t, valueDelegate, result);
        }

        /// <summary>
        /// Sets the op's raw field values, then sends each field either as a localized update, when
        /// translations for other cultures are present in the same request, or as a normal field
        /// update.
        /// </summary>
        protected void SetUpdateFields(ReadOnlyMeta.ITableMetaData table,
            DataLayer.ObjectTransaction transaction, string objectId,
            IEnumerable<DataLayer.ObjectCommandDataFieldValue> fieldValues, DataLayer.SaveAndActionResponse result,
            IEnumerable<FieldOrder> fieldsOrder)
        {
            // Without an order the fields keep their given order; with one, fields are
            // inner-joined to it by name and sorted by Index, so fields missing from fieldsOrder
            // are dropped. Example: fields A, B, C with order B:0, A:1 give B, A.
            var sortedFields = fieldsOrder == null || !fieldsOrder.Any() ? fieldValues.ToList() : fieldValues.Join(fieldsOrder, f => f.Name, fo => fo.FieldName, (f,fo) => new{f,fo}).OrderBy(t => t.fo.Index).Select(t => t.f).ToList();

            // The op must already be in the transaction under this id; a missing op makes this
            // lookup fail.
            DataLayer.ObjectTransaction.ObjectOp op = transaction.Ops[objectId];

            var language = transaction.SessionContext.DefaultLanguagePack();
            // The set of submitted field names, used both to find localized companion fields and
            // by SetUpdateField.
            HashSet<string> fieldSet = new HashSet<string>(sortedFields.Select(f => f.Name));
            // Supported cultures are loaded at most once and only when a localizable field is met.
            var supportedCultures =
                new Lazy<List<DataLayer.Localization.CultureRecord>>(() =>
                    LocalizationController.GetSupportedCultures(true, transaction.SessionContext));
            // Only names defined on the op's table are copied into DataFieldValues; unknown names
            // are skipped here and in the loop below.
            foreach (var of in
                     sortedFields.Where(of => op.Table.Fields.ContainsKey(of.Name)))
            {
                op.DataFieldValues.Add(of.Name, of.Value);
            }

            // Every known field goes through exactly one of the two update paths.
            foreach (DataLayer.ObjectCommandDataFieldValue fl in sortedFields)
            {
                if (op.Table.Fields.TryGetValue(fl.Name, out var fm))
                {
                    bool localized = false;
                    DataLayer.FieldTranslation translation = null;
                    // For a localizable field, each culture-specific column name whose field is
                    // also in this request becomes one translation entry.
                    if (fm.IsLocalizable)
                    {
                        translation = new DataLayer.FieldTranslation {FieldName = fl.Name};
                        foreach (var localizedFieldRef in
                                 LocalizationController.GetLocalizedColumnNames(fl.Name, supportedCultures.Value)
                                     .Where(lf => fieldSet.Contains(lf.Value)))
                        {
                            var localizedField =
                                sortedFields.FirstOrDefault(of => of.Name == localizedFieldRef.Value);
                            if (localizedField != null)
                            {
                                // Each entry uses the culture's language pack and, for HTML
                                // fields, the HTML value when one is supplied, otherwise the plain
                                // value.
                                translation.Translations.Add(new DataLayer.Translation
                                {
                                    Culture = SaaS.WebUI.Global.Localization.GetLanguagePackByCulture(localizedFieldRef.Key, transaction.SessionContext),
                                    Value = fm.DataType == MetaDataDefinition.DBDataType.HTML &&
                                            localizedField.HtmlValue != null
                                        ? localizedField.HtmlValue
                                        : localizedField.Value
                                });
                                localized = true;
                            }
                        }
                    }

                    // When at least one other culture was found, the field's own value is added as
                    // the default-language translation and all translations are saved together.
                    if (localized)
                    {
                        translation.Translations.Add(new DataLayer.Translation
                        {
                            Culture = language,
                            Value = fm.DataType == MetaDataDefinition.DBDataType.HTML && fl.HtmlValue != null
                                ? fl.HtmlValue
                                : fl.Value
                        });
                        // The localized update replaces the plain update for this field; it is
                        // never also set through SetUpdateField.
                        transaction.SetUpdateLocalizedField(true, objectId, translation, result.errors);
                    }
                    else
                    {
                        // Non-localizable fields, and localizable ones without any companion
                        // culture values, take the plain update path.
                        SetUpdateField(table, transaction, objectId, fl, result, fieldSet);
                    }
                }
                // DataCommandDataFieldValue was already set for valid field
            }
        }

        /// <summary>
        /// Sets one field on the object through the transaction, choosing which of the command
        /// value's forms is stored; throws when the table has no such field.
        /// </summary>
        private static void SetUpdateField(ReadOnlyMeta.ITableMetaData tableMeta,
            DataLayer.ObjectTransaction transaction, string objectId, DataLayer.ObjectCommandDataFieldValue field,
            DataLayer.SaveAndActionResponse result, HashSet<string> fieldSet = null)
        {
            if (!tableMeta.Fields.TryGetValue(field.Name, out ReadOnlyMeta.IFieldMetaData fm))
            {
                throw new Exception(
                    S._S("Field {0} was not found in business object {1}.", field.Name, tableMeta.DesignerName));
            }

            // Binary data wins whenever present; otherwise HTML fields use HtmlValue when it is
            // not null, and every other case uses Value.
            object val = field.BinaryData == null
                ? (fm.DataType == MetaDataDefinition.DBDataType.HTML && field.HtmlValue != null
                    ? field.HtmlValue
                    : field.Value)
                : (object)field.BinaryData;
            // The submitted field name set is passed along with the value to the transaction.
            transaction.SetUpdateField(true, objectId, field.Name, val, result.errors, null,fieldSet);
        }

        /// <summary>
        /// Unlinks each listed role from the user, executing and committing after each unlink; any
        /// reported error throws at once, leaving earlier unlinks committed.
        /// </summary>
        private void DeleteRolesForUser(List<string> roleList, DataLayer.ISessionContext context,
            string usersTableRef, string userRecId)
        {
            // An empty list opens no transaction.
            if (roleList.Count > 0)
            {
                using (
                    var t = new DataLayer.ObjectTransaction(context, null, null, null))
                {
                    // Each unlink targets the role table with an empty relation tag.
                    foreach (string delRoleRecId in roleList)
                    {
                        t.AddUnlink(true, usersTableRef, userRecId, "Bradalin_def_role#", delRoleRecId,
                            string.Empty);

                        DataLayer.IExecuteAction executeAction = new ExecuteAction();
                        DataLayer.SaveAndActionResponse response = new DataLayer.SaveAndActionResponse();
                        // Execute reports problems into a fresh response per role, so one role's
                        // errors never carry over to the next.
                        t.Execute(response.errors, executeAction, response);
                        if (response.errors.HasErrors())
                        {
                            throw new Exception("error");
                        }

                        // Commit per role means roles removed before a failure stay removed.
                        t.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Links each role in newRolesForUser to the user through the relationship that targets the
        /// role table and returns one status per role, 1 for OK and 0 otherwise.
        /// </summary>
        private List<int> AddRolesForUser(DataLayer.ISessionContext sessionContext, string usersTableRef,
            List<string> newRolesForUser, string userRecId)
        {
            // The user's table metadata must exist, because the relationship tag comes from it.
            ReadOnlyMeta.ITableMetaData tableMeta =
                DataLayer.Meta.Readonly.Get<ReadOnlyMeta.ITableMetaData>(usersTableRef, sessionContext, null);
            if (tableMeta == null)
            {
                throw new
                    Exception(
                        string.Format("Cannot assign role for user. Table metadata was not found for table {0}",
                            usersTableRef));
            }

            //Find the relationship between the object and roles by searching for Bradalin_def_role#
            ReadOnlyMeta.IRelationshipMetaData relationShip =
                tableMeta.Relationships.Where(p => DataLayer.TableExtension.TableRefFromRelationshipKey(p.Key) == "Bradalin_def_role#")
                    .Select(p => p.Value).SingleOrDefault();

            // Without a relationship to the role table no link can be made; SingleOrDefault also
            // throws when several relationships target that table.
            if (relationShip == null)
            {
                throw new
                    Exception(
                        string.Format(
                            "Cannot assign role for user. Relation to roles was not found for object {0}",
                            usersTableRef));
            }

            // Statuses are added in the same order as the input roles.
            List<int> retValList = new List<int>();
            using (
                var t = new DataLayer.ObjectTransaction(sessionContext, null, null, null))
            {
                // Each link is executed and committed on its own, so a failure on a later role
                // leaves earlier roles linked.
                foreach (string newRoleRecId in newRolesForUser)
                {
                    t.AddLink(true, usersTableRef, userRecId, "Bradalin_def_role#", newRoleRecId,
                        relationShip.Tag);

                    DataLayer.IExecuteAction executeAction = new ExecuteAction();
                    DataLayer.SaveAndActionResponse response = new DataLayer.SaveAndActionResponse();
                    t.Execute(response.errors, executeAction, response);
                    if (response.errors.HasErrors())
                    {
                        throw new Exception("error");
                    }

                    // A status other than "OK" without errors still counts as 0 and does not stop
                    // the loop.
                    if (response.status == "OK")
                    {
                        retValList.Add(1);
                    }
                    else
                    {
                        retValList.Add(0);
                    }

                    t.Commit();
                }
            }

            return retValList;
        }

        /// <summary>
        /// Gives empty currency-part fields whose names end in "_Currency" the default currency
        /// code of the session, leaving fields that carry binary data or a value untouched.
        /// </summary>
        private static void SubstituteCurrencyCodeNulls(
            ReadOnlyMeta.ITableMetaData table,
            List<DataLayer.ObjectCommandDataFieldValue> orderedFields,
            DataLayer.ISessionContext sessionContext)
        {
            // All four conditions must hold: empty value, no binary data, a currency component
            // field of the table and the "_Currency" suffix.
            foreach (DataLayer.ObjectCommandDataFieldValue cdfv in orderedFields
                         .Where(f => string.IsNullOrEmpty(f.Value) && f.BinaryData == null &&
                                     DataLayer.CurrencyController.IsCurrencyComponentField(f.Name, table) && f.Name.EndsWith("_Currency")))
            {
                // The default currency info is fetched once per matching field.
                cdfv.Value = DataLayer.CurrencyController.GetDefaultCurrencyInfo(sessionContext, null).CurrencyCode;
            }
        }


        /// <summary>
        /// This used by Virtual Connector for generating authorization codes
        /// This method would be called to access deviceauthorization endpoint in IDP. It will register the device and gives the device code and user code,
        /// verification url and verification url complete
        /// </summary>
        /// <returns>returns a new instance of DeviceRegistration Class which has the Device and User Code, Verification URL, Url Complete etc</returns>
        public DeviceRegistration RegisterDeviceforToken(string sessionKey, DataLayer.ISessionContext context)
        {
            // Credentials are looked up only for a non-empty key and are used only for logging
            // context here; the registration runs even when no credentials are found.
            TenantDbAuth authRef = null;

            // check the authentication key.
            if (!string.IsNullOrEmpty(sessionKey))
            {
                authRef = ServiceFactory.GetService<IConfigServiceAPI>().GetCredentials(sessionKey);
            }

            // The start of the request is logged with tenant, login and session from the
            // credentials, or nulls when none were found.
            _logger.LogDebug(
                ErrorCode.RegisterDeviceforTokenRequestInitiated.ToString(),
                SubSystemID.WEB_UI_UNO_RDS_INTEROP,
                LoggingContext.FromParameters(authRef?.TenantId, authRef?.LoginId, null, authRef?.SessionId),
                "RegisterDeviceforToken request initiated ",
                null);

            //1. Get Client Registration Data from Neurons
            ClientRegistration clientRegistration = GetClientRegistration(context);

            //2. Register device in Neurons and ask a code 	
            DeviceRegistration registerDeviceResponse = RegisterDeviceinNeurons(context, clientRegistration);

            // Success means a response with an empty error, and only then is the registration data
            // stored.
            if (registerDeviceResponse != null && string.IsNullOrEmpty(registerDeviceResponse?.error))
            {
                //3. Update in DataTable
                UpdateDeviceRegnData(context, registerDeviceResponse, clientRegistration);
            }
            else
            {
                _logger.LogError(
                    ErrorCode.RegisterDeviceforTokenRequestInitiated.ToString(),
                    SubSystemID.WEB_UI_UNO_RDS_INTEROP,
                    LoggingContext.FromParameters(authRef?.TenantId, authRef?.LoginId, null, authRef?.SessionId),
                    "RegisterDeviceforToken request failed ",
                    null);

                // A null response, caused by an exception or an empty body, is replaced by a
                // response carrying a generic re-register message.
                if (registerDeviceResponse == null)
                {
                    registerDeviceResponse = new DeviceRegistration
                    {
                        error =
                            "Error while completing the device registration process. Please re-register your device in Neurons and initiate the registration process."
                    };
                }
                else if (registerDeviceResponse?.error == "authorization_pending" ||
                         registerDeviceResponse?.error == "slow_down" || registerDeviceResponse?.error == "invalid_client" ||
                         registerDeviceResponse?.error == "invalid_grant" || registerDeviceResponse?.error == "invalid_scope" ||
                         registerDeviceResponse?.error == "expired_token")
                {
                    // The listed standard OAuth error codes are replaced by the same generic
                    // message; any other error text is returned unchanged.
                    registerDeviceResponse.error =
                        "Error while completing the device registration process. Please re-register your device in Neurons and initiate the registration process.";
                }
            }

            return registerDeviceResponse;
        }

        /// <summary>
        /// This used by Virtual Connector for generating Json Web Token and Refresh Token
        /// </summary>
        public void GetTokenfromNeurons(string sessionKey, DataLayer.ISessionContext context)
        {
            // As in RegisterDeviceforToken, the credentials only feed the logging context.
            TenantDbAuth authRef = null;

            // check the authentication key.
            if (!string.IsNullOrEmpty(sessionKey))
            {
                authRef = ServiceFactory.GetService<IConfigServiceAPI>().GetCredentials(sessionKey);
            }

            _logger.LogDebug(
                ErrorCode.RegisterDeviceforTokenRequestInitiated.ToString(),
                SubSystemID.WEB_UI_UNO_RDS_INTEROP,
                LoggingContext.FromParameters(authRef?.TenantId, authRef?.LoginId, null, authRef?.SessionId),
                "GetTokenfromNeurons request initiated ",
                null);


            ////1. Get Client Registration Data from Neurons
            ClientRegistration clientRegistration = GetClientRegistration(context);

            ////2. Get Neurons Token
            NeuronsTokenResponse getTokenResponse = GetJWTfromNeurons(context, clientRegistration);

            // A response with an error is logged and nothing is stored.
            if (!string.IsNullOrEmpty(getTokenResponse?.error))
            {
                _logger.LogError(ErrorCode.RegisterDeviceforTokenRequestInitiated.ToString(),
                    SubSystemID.WEB_UI_UNO_RDS_INTEROP,
                    LoggingContext.FromParameters(authRef?.TenantId, authRef?.LoginId, null, authRef?.SessionId),
                    "GetTokenfromNeurons request failed " + getTokenResponse.error,
                    null);
                return;
            }


            // A null response, from an exception or empty body, is silently skipped; otherwise the
            // access and refresh tokens are stored.
            if (getTokenResponse != null)
            {
                //3. Update in DataTable
                UpdateTokenData(context, getTokenResponse, clientRegistration);
            }
        }


        /// <summary>
        /// This used by Virtual Connector for generating Json Web Token and Refresh Token from refresh token
        /// </summary>
        public void RefreshTokenfromNeurons(string sessionKey, DataLayer.ISessionContext context)
        {
            // Same flow as GetTokenfromNeurons, but the token request uses the stored refresh
            // token instead of the device code.
            TenantDbAuth authRef = null;

            // check the authentication key.
            if (!string.IsNullOrEmpty(sessionKey))
            {
                authRef = ServiceFactory.GetService<IConfigServiceAPI>().GetCredentials(sessionKey);
            }

            _logger.LogDebug(
                ErrorCode.RegisterDeviceforTokenRequestInitiated.ToString(),
                SubSystemID.WEB_UI_UNO_RDS_INTEROP,
                LoggingContext.FromParameters(authRef?.TenantId, authRef?.LoginId, null, authRef?.SessionId),
                "RefreshTokenfromNeurons request initiated ",
                null);

            ////1. Get Client Registration Data from Neurons
            ClientRegistration clientRegistration = GetClientRegistration(context);

            ////2. Get Neurons Token
            NeuronsTokenResponse getTokenResponse = RefreshToken(context, clientRegistration);

            // Errors reported by the endpoint are logged and the stored tokens are left as they
            // were.
            if (!string.IsNullOrEmpty(getTokenResponse?.error))
            {
                _logger.LogError(ErrorCode.RegisterDeviceforTokenRequestInitiated.ToString(),
                    SubSystemID.WEB_UI_UNO_RDS_INTEROP,
                    LoggingContext.FromParameters(authRef?.TenantId, authRef?.LoginId, null, authRef?.SessionId),
                    "RefreshToken request failed " + getTokenResponse.error,
                    null);
                return;
            }


            if (getTokenResponse != null)
            {
                //3. Update in DataTable
                UpdateTokenData(context, getTokenResponse, clientRegistration);
            }
        }

        /// <summary>
        /// Refresh the JWT token from neurons
        /// This would be called when the JWT token has expired by updating the refresh token
        /// </summary>
        /// <param name="context">It holds the tenant,user,provider,connection string information</param>
        /// <returns>NeuronsTokenResponse which has the access token and refresh key</returns>
        private NeuronsTokenResponse RefreshToken(DataLayer.ISessionContext context,
            ClientRegistration clientRegistration)
        {
            // Exchanges the stored refresh token for new tokens at the registration's token URL
            // and returns the parsed body, or null when any exception occurs.
            try
            {
                IConfigServiceAPI _configService = ServiceFactory.GetService<IConfigServiceAPI>();

                // The request is posted to ClientRegistrationUrl itself, with an empty resource
                // path.
                RestClient clientTokenRequest = new RestClient(clientRegistration.ClientRegistrationUrl);
                RestRequest restGetTokenRequest = new RestRequest(string.Empty, Method.Post);
                restGetTokenRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                restGetTokenRequest.AddParameter("client_id", clientRegistration.ClientId);
                // if scope is null or empty assign eventstore.write   
                restGetTokenRequest.AddParameter("scope",
                    string.IsNullOrEmpty(clientRegistration.Scope) ? "eventstore.write" : clientRegistration.Scope);
                // if Refresh token grant type is null or empty assign refresh_token value
                restGetTokenRequest.AddParameter("grant_type",
                    string.IsNullOrEmpty(clientRegistration.RefreshTokenGrantType)
                        ? "refresh_token"
                        : clientRegistration.RefreshTokenGrantType);
                // The refresh token is stored encrypted and is decrypted with the registration's
                // tenant id just before it is sent.
                restGetTokenRequest.AddParameter("refresh_token",
                    _configService.Decrypt(clientRegistration.RefreshToken, clientRegistration.TenantId));

                // Result blocks the calling thread until the asynchronous post completes.
                var refreshTokenResponse = clientTokenRequest.ExecutePostAsync(restGetTokenRequest).Result;

                // An unsuccessful status is only logged; the body is still parsed below so the
                // caller can read an error field from it.
                if (!refreshTokenResponse.IsSuccessful)
                {
                    _logger.LogDebug(SubSystemID.WEB_UI_UNO_RDS_INTEROP, new LoggingContext(context.ApplicationID()),
                        "Error occurred while refreshing JWT in Neurons: " + refreshTokenResponse.ErrorMessage);
                }

                // An empty or null body deserializes to null, which callers treat as no response.
                return JsonConvert.DeserializeObject<NeuronsTokenResponse>(refreshTokenResponse.Content);
            }
            catch (Exception e)
            {
                _logger.LogError(SubSystemID.WEB_UI_UNO_RDS_INTEROP, new LoggingContext(context.ApplicationID()), e,
                    "Exception occurred while refreshing JWT in Neurons: " + e.Message);
                // Null on any exception, including network failures and invalid JSON.
                return null;
            }
        }

        /// <summary>
        /// Get the JWT token from neurons
        /// This would before JWT token is called before it has expired
        /// </summary>
        /// <param name="context">It holds the tenant,user,provider,connection string information</param>
        /// <returns>NeuronsTokenResponse which has the access token and refresh key</returns>
        private NeuronsTokenResponse GetJWTfromNeurons(DataLayer.ISessionContext context,
            ClientRegistration clientRegistration)
        {
            // Polls the token URL with the device code from the registration and returns the
            // parsed token response, or null when any exception occurs.
            try
            {
                RestClient clientTokenRequest = new RestClient(clientRegistration.ClientRegistrationUrl);
                RestRequest restGetTokenRequest = new RestRequest(string.Empty, Method.Post);
                restGetTokenRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                restGetTokenRequest.AddParameter("client_id", clientRegistration.ClientId);
                // The device code identifies the registration started by RegisterDeviceinNeurons.
                restGetTokenRequest.AddParameter("device_code", clientRegistration.DeviceCode);
                // if scope is null or empty assign eventstore.write 
                restGetTokenRequest.AddParameter("scope",
                    string.IsNullOrEmpty(clientRegistration.Scope) ? "eventstore.write" : clientRegistration.Scope);
                // if JWT grant type is null or empty assign urn:ietf:params:oauth:grant-type:device_code
                restGetTokenRequest.AddParameter("grant_type",
                    string.IsNullOrEmpty(clientRegistration.JWTGrantType)
                        ? "urn:ietf:params:oauth:grant-type:device_code"
                        : clientRegistration.JWTGrantType);

                // Blocks until the post completes; an unsuccessful status is logged but the body
                // is still parsed.
                var refreshTokenResponse = clientTokenRequest.ExecutePostAsync(restGetTokenRequest).Result;

                if (!refreshTokenResponse.IsSuccessful)
                {
                    _logger.LogDebug(SubSystemID.WEB_UI_UNO_RDS_INTEROP, new LoggingContext(context.ApplicationID()),
                        "Error occurred while getting JWT in Neurons: " + refreshTokenResponse.ErrorMessage);
                }

                // The parsed body may carry an error field, which GetTokenfromNeurons checks
                // before storing anything.
                return JsonConvert.DeserializeObject<NeuronsTokenResponse>(refreshTokenResponse.Content);
            }
            catch (Exception e)
            {
                _logger.LogError(SubSystemID.WEB_UI_UNO_RDS_INTEROP, new LoggingContext(context.ApplicationID()), e,
                    "Exception occurred while refreshing JWT in Neurons: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// UPdate the token instance after refresh and get token service calls
        /// When users select the connect button again neurons to refresh token will be invoked to getJWT token
        /// the respective token and refresh key will be updated in the client registration instance
        /// </summary>
        /// <param name="context">It holds the tenant,user,provider,connection string information</param>
        /// <param name="tokenResponse">It holds the token value and refreshkey received from neurons</param>
        /// <param name="clientRegistration">ClientRegistration class object which holds the client id, device code and more</param>
        public void UpdateTokenData(DataLayer.ISessionContext context, NeuronsTokenResponse tokenResponse,
            ClientRegistration clientRegistration)
        {
            // The token manager is obtained for the registration's tenant and stores the tokens
            // against the registration's RecId.
            ITokenRequestManager tkManager = BrideRa.Integration.Adapter.Manager.TokenRequestManagerBase.GetInstance(clientRegistration.TenantId,null);

            // Only the access token and refresh token are carried over from the response.
            NeuronsAccessTokenResponse res = new NeuronsAccessTokenResponse()
            {
                access_token = tokenResponse.access_token,
                refresh_token = tokenResponse.refresh_token
            };

            // The manager stores the pair in encrypted form, which is why RefreshToken decrypts
            // the refresh token before use.
            tkManager.UpdateTokenDataToEncrypted(res, clientRegistration.RecId);
        }

        /// <summary>
        /// This method would be called to access deviceauthorization endpoint in IDP. It will register the device and gives the device code and user code,
        /// verification url and verification url complete
        /// </summary>
        /// <param name="context">It holds the tenant,user,provider,connection string information</param>
        /// <returns>DeviceRegistration object which has the Device and User Code, Verification URL, Url Complete etc</returns>
        private DeviceRegistration RegisterDeviceinNeurons(DataLayer.ISessionContext context,
            ClientRegistration clientRegistration)
        {
            // Starts device authorization for the registration's client id and returns the parsed
            // device registration, or null when any exception occurs.
            try
            {
                // Uri parsing of the registration URL throws for a malformed value, which ends in
                // the null return below.
                Uri neuronsClientRegistrationUrl = new Uri(clientRegistration.ClientRegistrationUrl);

                // The device authorization URL is derived from the token URL: a "/connect/token"
                // part is removed and "/connect/deviceauthorization" appended, so an absolute URI
                // ending in "/connect/token" ends in "/connect/deviceauthorization" instead.
                RestClient clientRequest = new
                    RestClient(neuronsClientRegistrationUrl.AbsoluteUri.Replace("/connect/token",
                        "") + "/connect/deviceauthorization");
                RestRequest restPostRequest = new RestRequest(string.Empty, Method.Post);
                restPostRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                restPostRequest.AddParameter("client_id", clientRegistration.ClientId);

                // Blocks until the post completes; only client_id is sent.
                var response = clientRequest.ExecutePostAsync(restPostRequest).Result;

                if (!response.IsSuccessful)
                {
                    _logger.LogDebug(SubSystemID.WEB_UI_UNO_RDS_INTEROP, new LoggingContext(context.ApplicationID()),
                        "Error occurred while registering device in Neurons: " + response.ErrorMessage);
                }

                // The body is parsed even for an unsuccessful status, so an error field from the
                // endpoint reaches RegisterDeviceforToken.
                return JsonConvert.DeserializeObject<DeviceRegistration>(response.Content);
            }
            catch (Exception e)
            {
                _logger.LogError(SubSystemID.WEB_UI_UNO_RDS_INTEROP, new LoggingContext(context.ApplicationID()), e,
                    "Exception occurred while refreshing JWT in Neurons: " + e.Message);
                // Null makes RegisterDeviceforToken return its generic re-register message.
                return null;
            }
        }
    }
}
