/*
 * Exposes a tenant's business object records as an OData service and adds Logon and SetRole
 * operations that return a Session resource carrying a session key. When the base service asks for
 * a metadata provider, CreateMetadataProvider first authenticates the request. It then takes the
 * tenant's provider from a shared cache or builds one from the tenant's table metadata, turning
 * each table into an entity type and resource set and each field into a typed property. A built
 * provider also receives the Session type, its set and both operations, is made read-only, and is
 * cached per tenant for fifteen minutes.
 */
namespace SaaS.WebUI.ServiceAPI
{
    using System;
    using System.Data.Services;
    using System.Data.Services.Common;
    using System.Data.Services.Providers;
    using System.Net;
    using System.ServiceModel.Activation;
    using System.Web;
    using System.Xml.Linq;

    using SaaS.Shared;
    using SaaS.WebUI.Extensions;

    using ServiceManager.Logging;

    using HttpAuthData = SaaS.WebUI.Extensions.HttpAuthData;
    using HttpAuthStatus = SaaS.WebUI.Extensions.HttpAuthStatus;

    /// <summary>
    /// This enables OData queries of ObjectDSP BusinessObject records
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class ObjectData : ObjectDSPDataService
    {
        /// <summary>
        /// These operation names are used when registering the operations below, and the Logon name
        /// is also used by the path test that selects user authentication.
        /// </summary>
        private const string LogonServiceOperationName = "Logon";
        private const string SetRoleServiceOperationName = "SetRole";

        /// <summary>
        /// Used only to log the unsupported data type warning while metadata is built.
        /// </summary>
        private ServiceManager.Logging.LogAccess _logAccess = new ServiceManager.Logging.LogAccess();        
        
        /// <summary>
        /// Returns the name of the container.
        /// </summary>
        public const string StaticContainerName = "ObjectData";

        /// <summary>
        /// Returns the namespace of the container.
        /// </summary>
        public const string StaticContainerNamespace = "ObjectDSP";

        /// <summary>
        /// Returns the name of the container.
        /// </summary>
        public override string ContainerName
        {
            get { return ObjectData.StaticContainerName; }
        }

        /// <summary>
        /// Returns the namespace of the container.
        /// </summary>
        public override string ContainerNamespace
        {
            get { return ObjectData.StaticContainerNamespace; }
        }

        /// <summary>
        /// Sets the access rights for the data service.
        /// </summary>
        /// <param name="config">Data service configuration object.</param>
        public static void InitializeService(DataServiceConfiguration config)
        {
            // Errors are returned without verbose detail. Every entity set gets full rights and
            // every service operation gets read rights, so requests are limited by the
            // authentication in CreateMetadataProvider rather than by per-set rules.
            config.UseVerboseErrors = false;

            config.SetEntitySetAccessRule("*", EntitySetRights.All);
            config.SetServiceOperationAccessRule("*", ServiceOperationRights.AllRead);

            // Count requests and projections are accepted, and responses use at most OData
            // protocol version 2.
            config.DataServiceBehavior.AcceptCountRequests = true;
            config.DataServiceBehavior.AcceptProjectionRequests = true;
            config.DataServiceBehavior.MaxProtocolVersion = DataServiceProtocolVersion.V2;
        }

        /// <summary>
        /// Logon User Service Operation
        /// </summary>
        /// <returns>A Session resource with the current session key</returns>
        [System.ServiceModel.Web.WebGet]
        public Session Logon()
        {
            // Authenticates the caller from the request's user credentials and wraps the resulting
            // session key in a new Session resource.
            HttpAuthData authData = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.AuthenticateUser();
            Session session = new Session();
            session.SessionKey = authData.SessionKey.ToString();
            return session;
        }

        /// <summary>
        /// Set Role Service Operation
        /// </summary>
        /// <returns>A Session resource with the session key of the request's session in the given role</returns>
        [System.ServiceModel.Web.WebGet]
        public Session SetRole(string roleName)
        {
            // The request's session key is checked first, and only if that check gives Ok is the
            // key validated against the requested role, which also yields the session info. A
            // non-Ok status from either step becomes a 403 that carries the status name, so
            // sessionInfo is read only after a successful validation.
            HttpAuthData authData = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.AuthenticateSessionKey();
            DataLayer.SessionInfo sessionInfo = null;
            HttpAuthStatus status = authData.Status != HttpAuthStatus.Ok ? authData.Status : authData.SessionKey.ToString().ValidateSession(roleName, out sessionInfo);
            if (status != HttpAuthStatus.Ok)
            {
                throw new DataServiceException(Convert.ToInt32(HttpStatusCode.Forbidden), status.ToString());
            }

            // The returned key comes from the validated session info, not from the incoming
            // request.
            return new Session { SessionKey = sessionInfo.GetSessionKey().ToString() };
        }

        /// <summary>
        /// Authenticates the request and builds or retrieves the tenant's metadata provider.
        /// </summary>
        /// <returns>
        /// The metadata provider for the current tenant.
        /// </returns>
        protected override IDataServiceMetadataProvider CreateMetadataProvider()
        {
            HttpAuthData authData;
            // A request to the Logon operation authenticates with user credentials. Trailing
            // slashes are trimmed first, so "/Logon/" matches just as "/Logon" does.
            if (HttpContext.Current.Request.PathInfo.TrimEnd('/') == "/" + LogonServiceOperationName)
            {
                authData = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.AuthenticateUser();
            }                       
            else
            {
                // Every other request must carry a well-formed authorization header. If the header
                // cannot be parsed, a challenge header is added and a 401 naming the parse status
                // is thrown.
                HttpAuthRawData rawAuthData = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.ParseAuthHeaderRaw();
                if (rawAuthData.Status != HttpAuthRawStatus.Valid)
                {
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.AddAuthChallengeHeader();
                    throw new DataServiceException(Convert.ToInt32(HttpStatusCode.Unauthorized), rawAuthData.Status.ToString());
                }

                // The first credential part names the scheme and is lowercased before comparison,
                // so "APIKey" and "apikey" both select API key authentication.
                string authType = rawAuthData.Credentials[0].ToLowerInvariant();

                if (authType == "apikey")
                {
                    authData = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.AuthenticateAPIKey();
                }
                else if (authType == "sessionkey" || authType == "sessioncookie")
                {
                    authData = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.AuthenticateSessionKey();
                }     
                else
                {
                    // Any other scheme also gets a challenge header and a 401.
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.AddAuthChallengeHeader();
                    throw new DataServiceException(Convert.ToInt32(HttpStatusCode.Unauthorized), "Unrecognized authorization mechanism");                    
                }
            }

            // Every path, Logon included, must end with a Valid status before metadata is built or
            // served. Otherwise the client gets a challenge header and a 401 naming the status.
            if(authData.Status != HttpAuthStatus.Valid)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.AddAuthChallengeHeader();
                throw new DataServiceException(Convert.ToInt32(HttpStatusCode.Unauthorized), authData.Status.ToString());
            }
            // The tenant ID is the cache key, so all requests for one tenant share a single
            // provider.
            string tenantID = authData.SessionKey.TenantID;

            //This METADATA is the context of which ObjectDSP can access. It is NOT the 
            //metadata for Service Manager
            ObjectDSPMetadataProvider metadata = HEAT.Cache.HeatCacheController.Cache.GetValue<ObjectDSPMetadataProvider>(tenantID);
            // On a cache miss the provider is built from the tenant's table metadata, and it is
            // cached only once it is complete.
            if (metadata == null)
            {
                metadata = new ObjectDSPMetadataProvider(this);                

                ResourceSet resourceSet;
                ResourceType resourceType;
                ServiceOperation serviceOperation;

                using (var conn = new DataLayer.Connection(authData.SessionContext))                 
                {
                    // Each readonly table definition for the session contributes one entity type
                    // and one resource set, both named after its business object.
                    foreach (var tableMetaData in DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(authData.SessionContext, null))
                    {
                        string businessObjectName = ObjectDSPUtilities.GetBusinessObjectName(tableMetaData.TableRef);
                        // Types are looked up by full name, for example "ObjectDSP.Incident" for a
                        // business object named Incident. A type already added for an earlier
                        // table with the same business object name is reused, and its fields are
                        // not added twice.
                        if (!metadata.TryResolveResourceType(ContainerNamespace + "." + businessObjectName, out resourceType))
                        {
                            resourceType = metadata.AddEntityType(businessObjectName);

                            foreach (var fieldMetaData in tableMetaData.Fields.Values)
                            {
                                Type fieldType;
                                // Maps the database type to the CLR type of the property.
                                // Text-like, GUID, RecId and stream types become string and binary
                                // types become byte[]. Dates, booleans, integers, decimals and Uid
                                // become nullable value types, so a property can hold null.
                                switch(fieldMetaData.DataType)
                                {
                                    case MetaDataDefinition.DBDataType.AnsiChar:
                                    case MetaDataDefinition.DBDataType.AnsiStringFixedLength:
                                    case MetaDataDefinition.DBDataType.AnsiText:
                                    case MetaDataDefinition.DBDataType.AnsiVarChar:
                                    case MetaDataDefinition.DBDataType.Char:
                                    case MetaDataDefinition.DBDataType.Guid:
                                    case MetaDataDefinition.DBDataType.RecId:
                                    case MetaDataDefinition.DBDataType.AutoGUID:
                                    case MetaDataDefinition.DBDataType.Stream:
                                    case MetaDataDefinition.DBDataType.String:
                                    case MetaDataDefinition.DBDataType.StringFixedLength:
                                    case MetaDataDefinition.DBDataType.Text:
                                    case MetaDataDefinition.DBDataType.Password:
                                    case MetaDataDefinition.DBDataType.NVarChar:
                                    case MetaDataDefinition.DBDataType.VarChar:
                                        {
                                            fieldType = Type.GetType("System.String");
                                            break;
                                        }
                                    case MetaDataDefinition.DBDataType.Blob:
                                    case MetaDataDefinition.DBDataType.LargeBlob:
                                    case MetaDataDefinition.DBDataType.VarBinary:
                                        {
                                            fieldType = Type.GetType("System.Byte[]");
                                            break;
                                        }
                                    case MetaDataDefinition.DBDataType.Date:
                                    case MetaDataDefinition.DBDataType.DateTime2:
                                    case MetaDataDefinition.DBDataType.DateTime:
                                        {
                                            // Type.GetType with this generic name resolves to
                                            // Nullable<DateTime>, that is DateTime?, and the other
                                            // nullable cases below resolve the same way.
                                            fieldType = Type.GetType("System.Nullable`1[System.DateTime]");
                                            break;
                                        }
                                    case MetaDataDefinition.DBDataType.Boolean:
                                        {
                                            fieldType = Type.GetType("System.Nullable`1[System.Boolean]");
                                            break;
                                        }
                                    case MetaDataDefinition.DBDataType.Int16:
                                        {
                                            fieldType = Type.GetType("System.Nullable`1[System.Int16]");
                                            break;
                                        }
                                    case MetaDataDefinition.DBDataType.Int32:
                                        {
                                            fieldType = Type.GetType("System.Nullable`1[System.Int32]");
                                            break;
                                        }
                                    case MetaDataDefinition.DBDataType.Int64:
                                        {
                                            fieldType = Type.GetType("System.Nullable`1[System.Int64]");
                                            break;
                                        }
                                    // Integer maps to the same Int32? as Int32.
                                    case MetaDataDefinition.DBDataType.Integer:
                                        {
                                            fieldType = Type.GetType("System.Nullable`1[System.Int32]");
                                            break;
                                        }
                                    case MetaDataDefinition.DBDataType.Money:
                                    case MetaDataDefinition.DBDataType.Currency:
                                    case MetaDataDefinition.DBDataType.Decimal:
                                    case MetaDataDefinition.DBDataType.Number:
                                        {
                                            fieldType = Type.GetType("System.Nullable`1[System.Decimal]");
                                            break;
                                        }
                                    case MetaDataDefinition.DBDataType.Uid:
                                        {
                                            fieldType = Type.GetType("System.Nullable`1[System.Guid]");
                                            break;
                                        }
                                    // An unmapped type is logged as a warning together with the
                                    // client's address. The exception then leaves this method, so
                                    // the build stops and no provider is cached for the tenant.
                                    default:                                        
                                        var exceptionMessage = string.Format("Unsupported Data Type {0} for Field Name {1}", fieldMetaData.DataType, fieldMetaData.FieldName);
                                        
                                        _logAccess.LogWarn(SubSystemID.AppServer, LoggingContext.FromSessionContext(authData.SessionContext), new Exception(exceptionMessage), "NA", HttpContext.Current.Request.UserHostAddress);

                                        throw new NotSupportedException(exceptionMessage);
                                }

                                // The field named as the table's primary key becomes the entity
                                // key, and every other field becomes an ordinary primitive
                                // property.
                                if(fieldMetaData.FieldName == tableMetaData.PrimaryKeyFieldRef)
                                {
                                    metadata.AddKeyProperty(resourceType, fieldMetaData.FieldName, fieldType);
                                }
                                else
                                {
                                    metadata.AddPrimitiveProperty(resourceType, fieldMetaData.FieldName, fieldType);
                                }
                                
                                // Fields that have link metadata, or whose name contains
                                // ParentLink, are also registered in the provider's link list.
                                if(fieldMetaData.Link != null || fieldMetaData.FieldName.Contains("ParentLink"))
                                {                               
                                    ObjectDSPMetadataProvider.AddNewLinkToMetadataList(fieldMetaData.FieldName, metadata);                                    
                                }

                            }
                            // Each new entity type gets one extra string property, FusionLinks,
                            // added after its table fields, with no matching field in the table
                            // metadata.
                            metadata.AddPrimitiveProperty(resourceType, "FusionLinks", typeof(string));
                        }

                        // The resource set shares the business object name and is added only if no
                        // set of that name exists yet.
                        if (!metadata.TryResolveResourceSet(businessObjectName, out resourceSet))
                            resourceSet = metadata.AddResourceSet(businessObjectName, resourceType);
                    }
                }
                // After these two blocks, resourceType and resourceSet hold the Session type and
                // set, whether resolved or newly added. The two operations below use them as their
                // result type and set.
                if (!metadata.TryResolveResourceType(ContainerNamespace + ".Session", out resourceType))
                {
                    resourceType = Session.ResourceType;
                    metadata.AddResourceType(resourceType);
                }

                if (!metadata.TryResolveResourceSet(Session.ResourceSet.Name, out resourceSet))
                {
                    resourceSet = Session.ResourceSet;
                    metadata.AddResourceSet(resourceSet);
                }

                if (!metadata.TryResolveServiceOperation(LogonServiceOperationName, out serviceOperation))
                {
                    // Logon is registered as a GET that takes no parameters and returns a single
                    // Session value.
                    serviceOperation = new ServiceOperation(LogonServiceOperationName, ServiceOperationResultKind.DirectValue, resourceType, resourceSet, "GET", new ServiceOperationParameter[] { });
                    metadata.AddServiceOperation(serviceOperation);
                }

                if (!metadata.TryResolveServiceOperation(SetRoleServiceOperationName, out serviceOperation))
                {
                    // SetRole takes one string parameter, roleName, which matches the SetRole
                    // method's argument.
                    var parameter = new ServiceOperationParameter("roleName", ResourceType.GetPrimitiveResourceType(typeof(string)));

                    serviceOperation = new ServiceOperation(SetRoleServiceOperationName, ServiceOperationResultKind.DirectValue, resourceType, resourceSet, "GET", new ServiceOperationParameter[] { parameter });
                    metadata.AddServiceOperation(serviceOperation);
                }


                //Once we are done building the resource do not allow any further changes to the resource metadata
                metadata.SetReadOnly();

                // The provider is inserted only after SetReadOnly, so what the cache holds is
                // already frozen. The entry expires after 15 minutes, and the next request for
                // that tenant then rebuilds it.
                HEAT.Cache.HeatCacheController.Cache.Insert(tenantID, metadata, HEAT.Cache.HeatCacheExpirationSetting.FromTimeSpan(TimeSpan.FromMinutes(15)));                
            }

            return metadata;
        }
    }
}
