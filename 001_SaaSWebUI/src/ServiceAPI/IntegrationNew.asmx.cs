/*
 * Serves the web methods an integration screen calls, many of them from client script. They read
 * source metadata, test connections, build asset XML from a mapping, delete local temp copies of
 * files and inspect WSDL-described services. Connection-based calls take a connection type name
 * and a JSON definition string, and the JSON goes through three steps. EnsureSecureInfo fills
 * credentials, the tenant database connection string and the session key into it. EnsureSecurePath
 * or EnsureSecureAccess then rejects restricted paths and local hosts. Only then does HelperBase
 * build an adapter stamped with the tenant ID. The WSDL methods resolve a common service by ID,
 * build a proxy through GetServiceProxy, and most of them wrap failures in UserInterfaceException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Script.Services;
using System.Web.Services;
using System.Web.UI;
using BrideRa.Integration.Adapter.Configuration;
using BrideRa.Integration.Adapter.Connection;
using BrideRa.Integration.DynamicWebService;
using BrideRa.Integration.Mapping;
using BRADALIN.Integration.Mapping;
using BRADALIN.Integration.Metadata;
using BRADALIN.Integration.Transformation;
using JsonReadWrite;
using SaaS.Shared.Net;
using SaaS.Shared.StringUtility;
using SaaS.Shared.Utility;
using SaaS.WebUI.ConfigServices;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Model;
using SaaS.WebUI.Services;
using CentralConfig.Contract;
using ServiceManager.Logging;
using ServiceManager.WebUI.Helper.RBVMControls;
using Uno.Authentication.Common;
using BrideRa.Integration.Adapter.Files;
using System.Net.Sockets;
using ServiceManager.Authentication.Sso.Helpers;
using SaaS.WebUI.Extensions;
using DataLayer;
using BrideRa.Integration.Adapter.Container;
using ServiceManager.Service.Common;
using AuthenticationStatus = DataLayer.Security.AuthenticationStatus;

namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// Script-callable ASMX service. Each metadata or connection call builds and connects its own
    /// adapter from the request's JSON, so no connection state is kept between calls; the only
    /// shared state is the static logger.
    /// </summary>
    [WebService(Namespace = "SaaS.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    public class IntegrationNew : AppWebService
    {
        /// <summary>
        /// Name of the global constant read by GetConnections; when its value parses as true, the
        /// admin rights check is skipped for that call.
        /// </summary>
        private const string _disableAdminValidationGC = "DisableAdminValidation";
        /// <summary>
        /// One logger shared by all instances and by the static validation helpers, which have no
        /// instance to log through.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Parameterless constructor, needed by the ASMX runtime when it creates the service.
        /// </summary>
        public IntegrationNew()
        {
        }

        /// <summary>
        /// Hands the given ASP.NET Core request context to the base service.
        /// </summary>
        public IntegrationNew(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }


        /// <summary>
        /// Returns the whole metadata definition of a source. This is the one metadata method that
        /// checks the session and admin rights before handling the definition.
        /// </summary>
        [WebMethod]
        public MetadataDef GetMetadata(string connectionType, string connectionDef)
        {
            // Check if session is valid for current web method
            SessionAssert(500);
            // Runs before EnsureSecureInfo, so a failed rights check stops the call before stored
            // passwords or the tenant connection string are put into the definition.
            AdminRightsAssert();
            // EnsureSecureInfo rewrites connectionDef in place through ref. It sits outside the
            // try, so a JSON parse error or failed password lookup here escapes without the
            // method's log code or the UserInterfaceException wrapping.
            EnsureSecureInfo(ref connectionDef, SessionContext);
            try
            {
                // For file adapter definitions this also rewrites connectionDef. It drops
                // LocalFilePath and cuts FileName to its bare name unless the protocol is sftp. It
                // returns false with a message when the path is denied, when the session or
                // definition is empty, or when validation throws.
                var (isAccessAllowed, accessError) = EnsureSecurePath(ref connectionDef, SessionContext, connectionType);

                if (!isAccessAllowed)
                {
                    // The denial is logged at info level and then thrown. The
                    // UserInterfaceException catch below logs it a second time as an error before
                    // rethrowing.
                    _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(SessionContext.ApplicationID()), accessError);
                    throw new UserInterfaceException(S._E(accessError), S._S("Error"));
                }

                // The session's tenant ID is set on the parsed definition object, after parsing,
                // so the adapter gets the tenant of the current session.
                var connectionDefObject = HelperBase.GetConnectionDef(connectionType, connectionDef);
                connectionDefObject.SetAttribute("TenantID", SessionContext.ApplicationID());
                var adapterBaseFactory = HelperBase.CreateAdapterBaseFactory(connectionDefObject);
                var adapter = adapterBaseFactory.CreateAdapter();
                // The adapter is connected before the container is created from the same factory
                // and asked for metadata.
                adapter.Connect();
                return adapterBaseFactory.CreateContainer().GetMetadataDef();
            }
            catch (UserInterfaceException e)
            {
                // Each web method has its own log code, used by both of its catch blocks so both
                // failure kinds can be traced to one call.
                _logger.LogError("APP-ODA-05410", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx UserInterfaceException Occurred in GetMetadata");

                // A plain rethrow keeps the original UserInterfaceException and its message as
                // they are, with no second wrapping.
                throw;
            }
            catch (Exception e)
            {
                _logger.LogError("APP-ODA-05410", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx - Exception Occurred in GetMetadata");
                // Any other exception reaches the caller as a UserInterfaceException built from
                // the original message, after being logged with its full detail.
                throw new UserInterfaceException(S._E(e.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Same secure-definition, connect and query path as GetMetadata, but returns only the
        /// table names of the source as an array.
        /// </summary>
        [WebMethod]
        public string[] GetMetadataTableNames(string connectionType, string connectionDef)
        {
            EnsureSecureInfo(ref connectionDef, SessionContext);
            try
            {
                var (isAccessAllowed, accessError) = EnsureSecurePath(ref connectionDef, SessionContext, connectionType);

                if (!isAccessAllowed)
                {
                    _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(SessionContext.ApplicationID()), accessError);
                    throw new UserInterfaceException(S._E(accessError), S._S("Error"));
                }

                var connectionDefObject = HelperBase.GetConnectionDef(connectionType, connectionDef);
                connectionDefObject.SetAttribute("TenantID", SessionContext.ApplicationID());
                var adapterBaseFactory = HelperBase.CreateAdapterBaseFactory(connectionDefObject);
                var adapter = adapterBaseFactory.CreateAdapter();
                adapter.Connect();
                // The names are copied into an array while the adapter connected above is still in
                // use.
                return adapterBaseFactory.CreateContainer().GetMetadataTableNames().ToArray();
            }
            catch (UserInterfaceException e)
            {
                _logger.LogError("APP-ODA-05411", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx UserInterfaceException Occurred in  GetMetadataTableNames");

                throw;
            }
            catch (Exception e)
            {
                _logger.LogError("APP-ODA-05411", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx - Exception Occurred in GetMetadataTableNames");
                throw new UserInterfaceException(S._E(e.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Looks up one table by name on a freshly connected source. The name is handed to the
        /// container unchanged, so how an unknown name is handled is up to the container.
        /// </summary>
        [WebMethod]
        public MDTableDef GetMetadataTable(string connectionType, string connectionDef, string tableName)
        {
            EnsureSecureInfo(ref connectionDef, SessionContext);
            try
            {
                var (isAccessAllowed, accessError) = EnsureSecurePath(ref connectionDef, SessionContext, connectionType);

                if (!isAccessAllowed)
                {
                    _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(SessionContext.ApplicationID()), accessError);
                    throw new UserInterfaceException(S._E(accessError), S._S("Error"));
                }
                
                var connectionDefObject = HelperBase.GetConnectionDef(connectionType, connectionDef);
                connectionDefObject.SetAttribute("TenantID", SessionContext.ApplicationID());
                var adapterBaseFactory = HelperBase.CreateAdapterBaseFactory(connectionDefObject);
                var adapter = adapterBaseFactory.CreateAdapter();
                adapter.Connect();
                return adapterBaseFactory.CreateContainer().GetMetadataTable(tableName);
            }
            catch (UserInterfaceException e)
            {
                _logger.LogError("APP-ODA-05412", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx UserInterfaceException Occurred in GetMetadataTable");

                throw;
            }
            catch (Exception e)
            {
                _logger.LogError("APP-ODA-05412", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx - Exception Occurred in GetMetadataTable");
                throw new UserInterfaceException(S._E(e.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Fetches several tables over a single connected container instead of one connection per
        /// table.
        /// </summary>
        [WebMethod]
        public List<MDTableDef> GetMetadataTables(string connectionType, string connectionDef, string[] tableNames)
        {
            EnsureSecureInfo(ref connectionDef, SessionContext);
            try
            {
                var (isAccessAllowed, accessError) = EnsureSecurePath(ref connectionDef, SessionContext, connectionType);

                if (!isAccessAllowed)
                {
                    _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(SessionContext.ApplicationID()), accessError);
                    throw new UserInterfaceException(S._E(accessError), S._S("Error"));
                }
                
                var connectionDefObject = HelperBase.GetConnectionDef(connectionType, connectionDef);
                connectionDefObject.SetAttribute("TenantID", SessionContext.ApplicationID());
                var adapterBaseFactory = HelperBase.CreateAdapterBaseFactory(connectionDefObject);
                var adapter = adapterBaseFactory.CreateAdapter();
                adapter.Connect();
                var container = adapterBaseFactory.CreateContainer();

                var result = new List<MDTableDef>();

                // Tables are fetched in request order. A duplicated name yields a duplicated
                // entry, an empty array yields an empty list, and a null array throws inside the
                // try and comes back wrapped.
                foreach (var tableName in tableNames)
                    result.Add(container.GetMetadataTable(tableName));

                // The sort uses the default string comparer on Name. For example, a request for
                // Orders then Accounts returns Accounts then Orders.
                return result.OrderBy(t => t.Name).ToList();
            }
            catch (UserInterfaceException e)
            {
                _logger.LogError("APP-ODA-05413", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx UserInterfaceException Occurred in GetMetadataTables");

                throw;
            }
            catch (Exception e)
            {
                _logger.LogError("APP-ODA-05413", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx - Exception Occurred in GetMetadataTables");
                throw new UserInterfaceException(S._E(e.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Never throws to the caller. Every outcome is an HTML fragment: a denial and any
        /// exception both use the red Failed template, and a reachable adapter returns whatever
        /// HelperBase.TestConnection formats.
        /// </summary>
        [WebMethod]
        public string TestConnection(string connectionType, string connectionDef)
        {
            // Placeholders: {0} is the status background colour, {1} the bold status word and {2}
            // the message shown in the right-hand cell.
            var templateResult = "<div><div style='display: inline-block; padding: 15px;  padding-right:75px;'>Open connection</div><div style='display: inline-block; background: {0}; padding: 15px'><b>{1}</b></div><div style='display: inline-block; padding: 15px; padding-left:75px; width: 200px'>{2}</div></div>";
            
            try
            {
                // Here EnsureSecureInfo runs inside the try, unlike in the metadata methods, so
                // its failures also become the Failed fragment.
                EnsureSecureInfo(ref connectionDef, SessionContext);
                // EnsureSecureAccess takes the definition by value. It blocks paths containing $,
                // FTP or file protocols without the tenant feature, and hosts that resolve to this
                // machine, but it does not rewrite the JSON.
                var (isAccessAllowed, accessError) = EnsureSecureAccess(connectionDef, SessionContext);

                if (!isAccessAllowed)
                    return string.Format(templateResult, "red", "Failed", accessError);

                var connectionDefObject = HelperBase.GetConnectionDef(connectionType, connectionDef);
                connectionDefObject.SetAttribute("TenantID", SessionContext.ApplicationID());
                return HelperBase.TestConnection(HelperBase.CreateAdapterBaseFactory(connectionDefObject).CreateAdapter());
            }
            catch (Exception e)
            {
                var tenantId = SessionContext.ApplicationID();
                _logger.LogError("APP-ODA-05401", SubSystemID.INTEGRATION, new LoggingContext(tenantId), e, "IntegrationNew.asmx - Exception Occurred in TestConnection ");
                // The exception is logged with its detail, but the caller sees only this fixed
                // message.
                return string.Format(templateResult, "red", "Failed", "Error Occured while establishing connection.");
            }
        }

        /// <summary>
        /// Builds asset XML from a source connection and an optional field mapping. It has no
        /// try/catch, so parse errors and adapter failures propagate to the caller as raised.
        /// </summary>
        [WebMethod]
        public string GetAssetXML(string sourceConnType, string sourceConnDef, string mappingDef, string rootTableName, string rootTableKey, string batchSize = null, bool bypassDownload = false)
        {
            EnsureSecureInfo(ref sourceConnDef, SessionContext);
            var (isAccessAllowed, accessError) = EnsureSecurePath(ref sourceConnDef, SessionContext, sourceConnType);
            if (!isAccessAllowed)
            {
                _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(SessionContext.ApplicationID()), accessError);
                throw new UserInterfaceException(S._E(accessError), S._S("Error"));
            }
            // The bypass flag is injected into the JSON text itself, and only when the root table
            // name has no wildcard. The three branches match quoted-key JSON, the relaxed
            // unquoted-key form, or neither.
            if (bypassDownload && !rootTableName.Contains("*"))
            {
                    if (sourceConnDef.Contains("\"Protocol\":\"upload\""))
                    {
                        // Example: {"Protocol":"upload","FileName":"a.csv"} becomes
                        // {"Protocol":"upload","BypassDownload":"true","FileName":"a.csv"}.
                        sourceConnDef = sourceConnDef.Replace("\"Protocol\":\"upload\"", "\"Protocol\":\"upload\",\"BypassDownload\":\"true\"");
                    }
                    else if (sourceConnDef.Contains("Protocol:\"upload\""))
                    {
                        // Same insertion for definitions written with unquoted keys, such as
                        // {Protocol:"upload"}.
                        sourceConnDef = sourceConnDef.Replace("Protocol:\"upload\"", "Protocol:\"upload\",BypassDownload:\"true\"");

                    }
                    else
                    {
                        // string.Replace inserts the flag before every closing brace in the text.
                        // For a flat object such as {"FilePath":"x"} that is the single final one,
                        // giving {"FilePath":"x",BypassDownload:"true"}.
                        sourceConnDef = sourceConnDef.Replace("}", ",BypassDownload:\"true\"}");

                    }
                
            }
            // An empty or null batch size means a batch of 1. int.Parse throws FormatException for
            // text such as 10a and OverflowException past int range, and nothing here catches
            // either.
            var syncInfo = new SyncInfo
            {
                Batch = string.IsNullOrEmpty(batchSize) ? 1 : int.Parse(batchSize)
            };

            // This is parsed after the bypass flag was inserted, so the flag reaches the
            // connection definition object.
            var sourceConnDefObject = HelperBase.GetConnectionDef(sourceConnType, sourceConnDef);
            sourceConnDefObject.SetAttribute("TenantID", SessionContext.ApplicationID());
            
            // An empty mapping string gives a null mapping, which is passed on to
            // HelperBase.GetAssetXML as null.
            var mappingDefObject = string.IsNullOrEmpty(mappingDef) ? null : (DataMappingDef)JsonObject.JsonToObject(typeof(DataMappingDef), mappingDef);

            // Each field map is tagged with the source object its value text mentions. When
            // several source objects match, the last one in SourceObjects wins. For example, value
            // Orders.Id with source objects Order then Orders contains both names, so
            // SourceFileName ends as Orders.
            if (mappingDefObject != null && mappingDefObject.FieldMapDefs != null)
            {
                foreach (var fieldMapDef in mappingDefObject.FieldMapDefs)
                {
                    var value = fieldMapDef.SourceValueDef.Value;
                    foreach (var sourceObj in mappingDefObject.SourceObjects)
                    {
                        if (!string.IsNullOrEmpty(value) && value.Contains(sourceObj))
                        {
                            fieldMapDef.SourceValueDef.SourceFileName = sourceObj;
                        }
                    }
                }
            }
            // The target definition is built from the type mapped from the source type, with a
            // JSON body holding only the session's TenantID.
            var targetConnDef = HelperBase.GetConnectionDef(GetTargetConnectionType(sourceConnType), "{\"TenantID\":\"" + SessionContext.ApplicationID() + "\"}");
            return HelperBase.GetAssetXML(syncInfo, mappingDefObject, sourceConnDefObject, targetConnDef, bypassDownload);
        }
        /// <summary>
        /// Returns the tenant's local input folder under the definition's LocalFilePath. The
        /// definition is cast to FileAdapterConnectionDef, so any other connection type throws
        /// InvalidCastException.
        /// </summary>
        [WebMethod]
        public  string GetLocalFilePath(string sourceConnType, string sourceConnDef)
        {
            EnsureSecureInfo(ref sourceConnDef, SessionContext);
            var sourceConnDefObject = HelperBase.GetConnectionDef(sourceConnType, sourceConnDef);
            var sourceFolderFullPath = string.Empty;
            // Contains is case-sensitive while the IndexOf below ignores case, so the cut is made
            // at the first Input\ in any letter case once an exact Input\ exists.
            if (((FileAdapterConnectionDef)sourceConnDefObject).LocalFilePath.Contains(@"Input\"))
            {
                // 6 is the length of Input\, so the kept prefix ends with that separator. For
                // example, D:\Data\Input\abc\ becomes D:\Data\Input\.
                sourceFolderFullPath = ((FileAdapterConnectionDef)sourceConnDefObject).LocalFilePath.Substring(0, ((FileAdapterConnectionDef)sourceConnDefObject).LocalFilePath.IndexOf(@"Input\", StringComparison.InvariantCultureIgnoreCase)+6);
            }
            else
            {
                // Input\ is appended directly after LocalFilePath, for example D:\Data\ becomes
                // D:\Data\Input\.
                sourceFolderFullPath = $"{((FileAdapterConnectionDef)sourceConnDefObject).LocalFilePath}Input\\";
            }
            // The tenant ID is added as a final folder with a trailing backslash, for example
            // D:\Data\Input\T1\.
            return $"{sourceFolderFullPath}{SessionContext.ApplicationID()}\\";
           
        }


        /// <summary>
        /// GetAssetXML uses this same mapping to pick the type of the target connection it builds.
        /// </summary>
        [WebMethod]
        public string GetTargetConnectionType(string sourceConnType)
        {
            return IntegrationController.getTargetConnectionType(sourceConnType);
        }

        #region Connection Management for .NET source/target connections

        /// <summary>
        /// Connection type names that callers pass back as connectionType to the methods above.
        /// </summary>
        [WebMethod]
        public string[] GetConnectionTypes()
        {
            return Helper.GetConnectionTypes().ToArray();
        }

        /// <summary>
        /// This lookup and the token and operator lookups below pass HelperBase lists through as
        /// arrays, with no session check and no error wrapping.
        /// </summary>
        [WebMethod]
        public DisplayTransformMethodDef[] GetMethods()
        {
            return HelperBase.GetTransformationMethods().ToArray();
        }

        [WebMethod]
        public string[] GetTokens()
        {
            return HelperBase.GetTokens().ToArray();
        }

        [WebMethod]
        public string[] GetOperators()
        {
            return HelperBase.GetOperators().ToArray();
        }

        [WebMethod]
        public string[] GetODataOperators()
        {
            return HelperBase.GetODataOperators().ToArray();
        }

        [WebMethod]
        public string[] GetRBVMOperators()
        {
            return HelperBase.GetRBVMOperators().ToArray();
        }

        /// <summary>
        /// Lists the tenant's stored connections after the session check and, unless switched off
        /// by a global constant, the admin check.
        /// </summary>
        [WebMethod]
        public List<ConnectionInfo> GetConnections()
        {
            try
            {
                // Check if session is valid for current web method
                SessionAssert(500);
                var disableAdminValidationGC = GlobalConstants.getGlobalConstantByName(_disableAdminValidationGC, SessionContext, false);

                // The admin check runs when the constant is missing or its value converts to
                // false; a null value converts to false. A value such as yes makes
                // Convert.ToBoolean throw FormatException, which the general catch logs and wraps.
                if (disableAdminValidationGC == null || !Convert.ToBoolean(disableAdminValidationGC.Value))
                    AdminRightsAssert();

                return IntegrationController.getConnections(SessionContext);
            }
            catch (UserInterfaceException e)
            {
                _logger.LogError("APP-ODA-05415", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx UserInterfaceException Occurred in GetConnections");

                throw;
            }
            catch (Exception e)
            {
                _logger.LogError("APP-ODA-05415", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx - Exception Occurred in GetConnections");
                throw new UserInterfaceException(S._E(e.Message), S._S("Error"));
            }
        }

        # endregion

        # region Transfer Management

        /// <summary>
        /// Opens a data connection scoped to this call; the using block disposes it once the
        /// controller has built the list, including when the controller throws.
        /// </summary>
        [WebMethod(Description = "Return list of Schedule Entries")]
        public List<DropdownItem> GetSchedules()
        {
            using (Connection connection = new Connection(SessionContext))
            {
                return IntegrationController.GetSchedules(connection);
            }
        }

        #endregion

        #region SFTP temp file cleanup

        /// <summary>
        /// Deletes local copies of a source file that may have been stored under the Input folder,
        /// using both naming layouts. The caller's tenantId is checked before it is used in any
        /// path.
        /// </summary>
        [WebMethod]
        public void CleanupTempFile(string tenantId, string sourceConnType, string sourceConnDef, string sourceFile)
        {
            try
            {
                // Passing tenantId makes EnsureSecurePath reject tenant IDs with slashes or rooted
                // forms. For file definitions it also removes LocalFilePath from the JSON, so the
                // LocalFilePath used below is not the one the caller sent.
                var (isAccessAllowed, accessError) = EnsureSecurePath(ref sourceConnDef, SessionContext, sourceConnType ,tenantId);

                if (!isAccessAllowed)
                {
                    _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(SessionContext.ApplicationID()), accessError);
                    throw new UserInterfaceException(S._E(accessError), S._S("Error"));
                }

                // Only null falls back to the session tenant. An empty string is kept and gives
                // file names such as Input\-a.csv.
                tenantId = tenantId ?? SessionContext.ApplicationID();

                var conn = HelperBase.GetConnectionDef(sourceConnType, sourceConnDef);

                var sourceConnDefObjFullName = conn.GetType().FullName;
                // The exact type name check keeps out subclasses, which the pattern match alone
                // would accept. The pattern match then gives the typed variable.
                if (!string.IsNullOrEmpty(sourceConnDefObjFullName) &&
                    sourceConnDefObjFullName.Equals(typeof(FileAdapterConnectionDef).FullName,
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    
                    if (conn is FileAdapterConnectionDef fileAdapterConnectionDef)
                    {
                        // An explicit sourceFile takes priority over the definition's FileName.
                        // Path.GetFileName keeps only the last name segment, so ..\x\a.csv becomes
                        // a.csv and the delete stays inside the Input folder.
                        var file = string.IsNullOrEmpty(sourceFile) ? fileAdapterConnectionDef.FileName : sourceFile;
                        file = Path.GetFileName(file);
                        // First layout: tenant and file joined by a dash directly in Input. With
                        // LocalFilePath D:\Data\, tenant T1 and file a.xlsx, this gives
                        // D:\Data\Input\T1-a.xlsx.csv, because the case-sensitive xls test matches
                        // xls and xlsx.
                        var temporaryFilePath = $@"{fileAdapterConnectionDef.LocalFilePath}Input\{tenantId}-{file}";
                        if (fileAdapterConnectionDef.FileType.Contains("xls"))
                        {
                            temporaryFilePath = $"{temporaryFilePath}.csv";
                        }

                        FileConnectionBase.DeleteLocalFileCopy(temporaryFilePath);

                        // Second layout: a per-tenant subfolder, for example
                        // D:\Data\Input\T1\a.xlsx.csv. Both deletes are attempted whichever copy
                        // exists.
                        temporaryFilePath = $@"{fileAdapterConnectionDef.LocalFilePath}Input\{tenantId}\{file}";
                            if (fileAdapterConnectionDef.FileType.Contains("xls"))
                        {
                            temporaryFilePath = $"{temporaryFilePath}.csv";
                        }

                        FileConnectionBase.DeleteLocalFileCopy(temporaryFilePath);
                    }
                }
            }

            catch (UserInterfaceException e)
            {
                _logger.LogError("APP-ODA-05414", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx UserInterfaceException Occurred in CleanupTempFile");

                throw;
            }
            catch (Exception e)
            {
                _logger.LogError("APP-ODA-05414", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(SessionContext), e, "IntegrationNew.asmx - Exception Occurred in CleanupTempFile");
                throw new UserInterfaceException(S._E(e.Message), S._S("Error"));
            }
        }
        #endregion

        #region Get Env (Local or Cloud) Management

        /// <summary>
        /// Returns true when the tenant's FTP sharing feature is on or unlimited. With no such
        /// feature it returns the IsOnPremise setting, and any other feature state returns false.
        /// If the EnableFTPSharing setting is missing, the ToString call throws, the catch logs it,
        /// and the result is false.
        /// </summary>
        [WebMethod]
        public bool GetLocalOrCloudEnvironment()
        {
            try
            {
                //on config make sure IsOnPremise is true it should return true
                var isLocal = Convert.ToBoolean(ConfigurationManager.AppSettings["IsOnPremise"]);
                // Tenant features are fetched from the config service on every call, with no
                // caching here unlike EnsureSecurePath.
                var features = ServiceFactory.GetService<IConfigServiceAPI>().GetTenantFeatures(SessionContext.ApplicationID());
                var feature = features.FirstOrDefault(x => x.FeatureName == ConfigurationManager.AppSettings["EnableFTPSharing"].ToString());
                if (feature == null)
                {
                    return isLocal;
                }
                else if ((feature != null && feature.state == TenantFeatureState.on) || (feature != null && feature.state == TenantFeatureState.unlimited))
                {
                    return true;
                }
            }
            catch(Exception e)
            {
                var tenantId = SessionContext.ApplicationID();
                _logger.LogError("APP-ODA-05402", SubSystemID.INTEGRATION, new LoggingContext(tenantId), e, "IntegrationNew.asmx - Exception Occurred in GetLocalOrCloudEnvironment ");
            }
            return false;

        }

        /// <summary>
        /// Validate the incoming request and allow only on premise, non local feature access
        /// </summary>
        /// <param name="connectionDef"></param>
        /// <param name="sessionContext"></param>
        /// <returns></returns>
        private static (bool access, string accessAccessError) EnsureSecureAccess(string connectionDef, ISessionContext sessionContext)
        {
            try
            {
                // The access flag stays false. Every early return is a denial; only passing every
                // check reaches the (true, "") return. An empty session ID or empty definition
                // skips all checks and falls through to the generic failure at the end.
                var access = false;
                if (!string.IsNullOrEmpty(sessionContext.SessionId()) && !string.IsNullOrEmpty(connectionDef))
                {
                    var conn = JsonObject.JsonToDictionary(connectionDef);
                    // Any $ in FilePath is refused. This covers administrative share paths such as
                    // \\host\C$\data.
                    if (conn.TryGetValue("FilePath", out var pathValue) && Convert.ToString(pathValue).Contains("$"))
                        return (access,
                            "Accessing Server Path using $ or URI is restricted for security reasons. Please use a specific path for folder access. Alternatively you can use SecureFTP.");
                    // Features are fetched before the protocol is known, so this config service
                    // call runs for every protocol.
                    var features = ServiceFactory.GetService<IConfigServiceAPI>().GetTenantFeatures(sessionContext.ApplicationID());
                    conn.TryGetValue("Protocol", out var protocol);
                    if (Convert.ToString(protocol).Equals("ftp", StringComparison.InvariantCultureIgnoreCase) || Convert.ToString(protocol).Equals("file", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // If no feature has the configured name, FirstOrDefault returns null and
                        // reading state throws. The catch then turns it into the generic failure.
                        var feature = features.FirstOrDefault(x => x.FeatureName == ConfigurationManager.AppSettings["EnableFTPSharing"].ToString()).state;

                        if (feature != TenantFeatureState.on && feature != TenantFeatureState.unlimited)
                        {
                            _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(sessionContext.ApplicationID()),
                                "returning false as Feature state is not ON");
                            return (access,
                                "Accessing Local Server Path or URI is restricted for security reasons. Alternatively you can use SecureFTP.");
                        }
                    }

                    // The host check runs only when FilePath was present. It uses the protocol to
                    // build a URI when FilePath is a bare host.
                    if (pathValue != null && IsLocalIpAddress(pathValue.ToString(), Convert.ToString(protocol), sessionContext))
                        return (access,
                            "Accessing Local Server Path or URI is restricted for security reasons. Alternatively you can use SecureFTP.");
                    return (true, "");
                }
            }
            catch (Exception e)
            {
                _logger.LogError("APP-ODA-05404", SubSystemID.INTEGRATION, new LoggingContext(sessionContext.ApplicationID()), e, "IntegrationNew.asmx - Exception Occurred in EnsureSecureAccess ");
            }

            // Reached when the session ID or the definition is empty, or after any exception in
            // the checks above.
            return (false, "Validating secure access unsuccessful.");
        }

        /// <summary>
        /// Check for local IP address in incoming host address
        /// </summary>
        /// <param name="hostAddress"></param>
        /// <param name="protocol"></param>
        /// <param name="sessionContext"></param>
        /// <returns></returns>
        public static bool IsLocalIpAddress(string hostAddress, string protocol, ISessionContext sessionContext)
        {
            try
            {
                IPAddress[] hostIPs;
                var isLocalAddress = false;
                Uri uri = null;
                try
                {
                    uri = new Uri(hostAddress);
                }
                catch
                {
                    uri = new Uri(protocol + "://" + hostAddress);
                }
                // hostIps holds the addresses the target resolves to; hostIPs, differing only in
                // case, holds this machine's own addresses.
                var hostIps = Dns.GetHostAddresses(uri.Host);
                hostIPs = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (var ip in hostIps)
                {
                    // is local address
                    if (IPAddress.IsLoopback(ip))
                    {
                        isLocalAddress = true;
                        return true;
                    }

                         // is local assigned address
                         foreach (var localIp in hostIPs)
                         {
                             // A target resolving to any address of this server's own host name is
                             // also local, even when it is not loopback.
                             if (ip.Equals(localIp))
                             {
                                 isLocalAddress = true;
                                 return true;
                             }
                         }

                    if (isLocalAddress)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("APP-ODA-05403", SubSystemID.INTEGRATION, new LoggingContext(sessionContext.ApplicationID()), e, "IntegrationNew.asmx - Exception Occurred in IsLocalIpAddress " + hostAddress);
            }

            // Reached when no resolved address matched, or after an invalid URI or DNS failure was
            // logged. In both cases the address is reported as not local.
            return false;
        }

        /// <summary>
        /// Fills in server-side values the client leaves blank or names indirectly. Only IDs,
        /// passwords, the tenant database string and the session key are touched. The JSON is
        /// rebuilt only when something changed, so otherwise the caller's text is kept exactly.
        /// With an empty session ID or definition nothing happens. The (string) casts throw
        /// InvalidCastException when such a field holds a non-string JSON value.
        /// </summary>
        private static void EnsureSecureInfo(ref string connectionDef, ISessionContext sessionContext)
        {
            if (!string.IsNullOrEmpty(sessionContext.SessionId()) && !string.IsNullOrEmpty(connectionDef))
            {
                var conn = JsonObject.JsonToDictionary(connectionDef);
                var changed = false;
                object internalAccountId;
                // Account Id / password
                if (conn.TryGetValue("ID", out internalAccountId) && !string.IsNullOrEmpty((string)internalAccountId))
                {
                    object accountPassword;

                    // UseGlobal is found by an exact text match, so {"UseGlobal":true} or an
                    // unquoted key does not enable global constant lookup.
                    if (connectionDef.Contains("\"UseGlobal\":\"true\""))
                    {
                        // The ID is treated as the name of a global constant. A missing constant
                        // or empty value leaves the original ID in place.
                        var newAccountId = GetGlobalConstantValue(internalAccountId.ToString(), sessionContext);
                        
                        if (!string.IsNullOrEmpty(newAccountId))
                        {
                            conn["ID"] = newAccountId;
                            changed = true;
                        }
                    }

                    object connectionName;
                    // read from Configure Common Services
                    if (conn.TryGetValue("PW", out accountPassword) && string.IsNullOrEmpty((string)accountPassword) &&
                        conn.TryGetValue("Name", out connectionName))
                    {
                        // An empty PW together with a Name loads the stored password of that named
                        // connection. A missing PW key leaves accountPassword null, so the global
                        // step below is skipped.
                        var pass = IntegrationController.getConnectionInfoByName((string)connectionName, sessionContext)
                           .Password;
                        conn["PW"] = pass;
                        // Updating the local too lets the UseGlobal step below treat a loaded
                        // password as a constant name as well.
                        accountPassword = pass;
                        changed = true;
                    }

                    if (connectionDef.Contains("\"UseGlobal\":\"true\""))
                    { 
                        if (!string.IsNullOrEmpty((string)accountPassword))
                        {
                            // As with the ID, the password text is used as a constant name and
                            // replaced only when the constant resolves to a non-empty value.
                            var newPassword = GetGlobalConstantValue(accountPassword.ToString(), sessionContext);

                            if (!string.IsNullOrEmpty(newPassword))
                            {
                                conn["PW"] = newPassword;
                                changed = true;
                            }
                        }
                    }
                }

                // Database Connection String
                if (conn.TryGetValue("DbConnectionString", out var dbConnectionString) && string.IsNullOrEmpty((string)dbConnectionString))
                {
                    // Only a key that is present but empty is filled, from the tenant credentials
                    // looked up by session key. A missing key is left out.
                    conn["DbConnectionString"] = GetTenantConnectionString(sessionContext);
                    changed = true;
                }

                // Set Session Id for Internal DR
                if (conn.ContainsKey("SessionID"))
                {
                    // Any SessionID value the client sent is replaced with the current session
                    // key.
                    conn["SessionID"] = sessionContext.SessionKey();
                    changed = true;
                }

                if (changed)
                {
                    connectionDef = JsonObject.DictionaryToJson(conn);
                }
            }
        }

        /// <summary>
        /// Ensure user holds read/write access to only specific folders in the environment
        /// </summary>
        /// <param name="connectionDef"></param>
        /// <param name="sessionContext"></param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        private static (bool access, string accessError) EnsureSecurePath(ref string connectionDef, ISessionContext sessionContext, string connectionType , string tenantId = null)
        {
            try {
                // Access starts as allowed. Non-file connection types pass with the definition
                // unchanged, and only the file adapter type gets the path, protocol and tenant
                // checks below. An empty session ID or definition falls through to the generic
                // failure.
                var access = true;
                var error = string.Empty;
                if (!string.IsNullOrEmpty(sessionContext.SessionId()) && !string.IsNullOrEmpty(connectionDef)) {
                    //check if fileconnection
                    if (connectionType.Equals(typeof(FileAdapterConnectionDef).FullName))
                    { 
                            var conn = JsonObject.JsonToDictionary(connectionDef);
                            conn.TryGetValue("Protocol", out var protocol);
                            // LocalFilePath is removed from the JSON, so a client-sent local
                            // folder never reaches the connection definition.
                            conn.Remove("LocalFilePath");
                            if (conn.TryGetValue("FileName", out var fileName) && !Convert.ToString(protocol).Equals("sftp", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // For protocols other than sftp, FileName is cut to its last
                                // segment, so in\sub\a.csv becomes a.csv. sftp keeps remote paths
                                // such as /outbound/a.csv.
                                conn["FileName"] = Path.GetFileName(fileName.ToString());
                            }
                            if (Convert.ToString(protocol).Equals("ftp", StringComparison.InvariantCultureIgnoreCase) || Convert.ToString(protocol).Equals("file", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var tenantCacheKey = "EnableFTPSharing_Cache-" + sessionContext.ApplicationID();
                                // The tenant feature lookup is cached per tenant under this key
                                // for one day, so a feature change may not apply until the cached
                                // entry expires.
                                var isFTPSharingEnabled = ConfigServiceHelper.ConfigServiceHelperInstance.IsTenantFeatureFlagEnabled(sessionContext, ConfigurationManager.AppSettings["EnableFTPSharing"].ToString(), tenantCacheKey, TimeSpan.FromDays(1), true);

                                if (!isFTPSharingEnabled)
                                {
                                    access = false;
                                    _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(sessionContext.ApplicationID()), "Accessing Local Server Path or URI is restricted EnableFTPSharing Feature state is not ON");
                                    error = "Accessing Local Server Path or URI is restricted";
                                    return (access, error);
                                }
                                
                            }
                            // Upload definitions skip the restricted-folder check. Others are
                            // refused when FilePath resolves under a system, program, data or web
                            // root folder.
                            if (!Convert.ToString(protocol).Equals("upload", StringComparison.InvariantCultureIgnoreCase) && conn.TryGetValue("FilePath", out var incomingFilePath) && incomingFilePath != null && IsPathInRestrictedFolders(incomingFilePath.ToString()))
                            {
                                access = false;
                                error = "Accessing Local Server Path or URI is restricted for security reasons.";
                                _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(sessionContext.ApplicationID()), $"{"Accessing Local Server Path or URI is restricted"} FilePath: {incomingFilePath}");
                                return (access, error);
                            }
                            //we want all MD DRs to not have installDirPath 
                            if (!string.IsNullOrEmpty(tenantId))
                            {
                                // A tenant ID may not contain \ or / or be rooted; for example T1
                                // passes and ..\T1 fails. A failure here still falls through, so
                                // connectionDef is rewritten before the denial is returned.
                                access = !tenantId.Contains(@"\") && !tenantId.Contains("/") && !Path.IsPathRooted(tenantId);
                                if (!access)
                                {
                                    error = "Accessing Local Server Path or URI is restricted for security reasons.";
                                    _logger.LogInfo(SubSystemID.INTEGRATION, new LoggingContext(sessionContext.ApplicationID()), "Accessing Local Server Path or URI is restricted Invalid " + tenantId);
                                }
                            }
                            // The definition is always rebuilt in the file branch, even when
                            // nothing changed, because LocalFilePath was removed.
                            connectionDef = JsonObject.DictionaryToJson(conn);
                        }

                    return (access, error);
                }
            } catch (Exception e)
            {
                _logger.LogError("APP-ODA-05405", SubSystemID.INTEGRATION, LoggingContext.FromSessionContext(sessionContext), e, "IntegrationNew.asmx - Exception Occurred in EnsureSecurePath ");
            }
            // Covers an empty session ID or definition, and any exception such as unparsable JSON
            // or a missing EnableFTPSharing setting.
            return (false, "Validating secure access unsuccessful.");
        }

        /// <summary>
        /// Checks if path starts under known restricted path
        /// </summary>
        /// <param name="pathToCheck"></param>
        /// <returns></returns>
        private static bool IsPathInRestrictedFolders(string pathToCheck)
        {
            // Blacklist check: Ensure path does not start with restricted folders
            var appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The inetpub folder is checked on the drive the application runs from as well as on
            // C:.
            var relativeInetpubPath = Path.GetPathRoot(appBaseDir) + "inetpub";
            var blacklist = new[]
            {
                // Program Files
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                // Windows
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                // Program Files (x86)
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                // Common Application data
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                // Application base directory and inetpub
                appBaseDir,
                relativeInetpubPath,
                @"C:\inetpub"
            };
            var fullPath = string.Empty;

            // Text is checked as a file path only when it is not a valid host name, does not start
            // with ftp or sftp after trimming and lowercasing, and is not an IP address. A single
            // word such as data counts as a host name and is not checked.
            if (!IsValidDomainName(pathToCheck) && !pathToCheck.Trim().ToLower().StartsWith("ftp") && !pathToCheck.Trim().ToLower().StartsWith("sftp") && !IsIpAddress(pathToCheck.Trim()))
            {
                // GetFullPath resolves relative paths against the process's current directory and
                // collapses .. segments, so D:\data\..\inetpub\x becomes D:\inetpub\x and matches
                // the blacklist. Invalid path characters throw, which EnsureSecurePath turns into
                // a denial.
                fullPath = Path.GetFullPath(pathToCheck);
                // Entries for folders that do not exist on this system come back empty and are
                // skipped; the match is a case-insensitive prefix test.
                return blacklist.Any(blackListPath => !string.IsNullOrEmpty(blackListPath) &&
                            fullPath.StartsWith(blackListPath, StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }

        public static bool IsIpAddress(string input)
        {
            if (IPAddress.TryParse(input, out IPAddress ip))
            {
                return ip.AddressFamily == AddressFamily.InterNetwork ||
                       ip.AddressFamily == AddressFamily.InterNetworkV6;
            }
            return false;
        }

        private static bool IsValidDomainName(string domain)
        {
            try
            {
                // CheckHostName gives Unknown for null, empty and path-like text such as C:\data.
                // Host names and IP literals both count as valid.
                return Uri.CheckHostName(domain) != UriHostNameType.Unknown;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetTenantConnectionString(ISessionContext sessionContext)
        {
            // Tenant database credentials are looked up by session key; when none are found an
            // empty string is returned, which EnsureSecureInfo writes as-is.
            var tenantDbAuth = ServiceFactory.GetService<IConfigServiceAPI>().GetCredentials(sessionContext.SessionKey());
            if (tenantDbAuth != null)
            {
                return tenantDbAuth.ConnectionString;
            }
            return string.Empty;
        }
        private static string GetGlobalConstantValue(string name, ISessionContext sessionContext)
        {
            // An empty return means the constant is missing, and callers then keep the original
            // text.
            var globalConstant = GlobalConstants.getGlobalConstantByName(name, sessionContext , true);
            if (globalConstant != null)
            {
                return globalConstant.Value;
            }
            return string.Empty;
        }

        #endregion
        #region WSDL Web Services Connection Management
        
        /// <summary>
        /// Return list of Services from WSDL by Common Service ID
        /// </summary>
        /// <param name="serviceId">ID of Common Service</param>
        /// <returns>List of Services</returns>
        [WebMethod(Description = "Get services from WSDL by Common Service ID")]
        public List<String> GetServiceListById(String serviceId)
        {
            try
            {
                // A Local service keeps its WSDL in the common repository under the service's
                // name, so the stored content and type go to the proxy. Other services are fetched
                // from their address. The Local match is case-sensitive.
                var info = IntegrationController.getCommonServiceInfoById(serviceId, this.SessionContext, true);
                if (info.Type.Equals("Local"))
                {
                    var cri = IntegrationController.getCommonRepositoryByName(this.SessionContext, info.Name);
                    return GetServiceList(info.Address, info.Login, info.Password, cri.Content, cri.ContentType);
                }
                else
                {
                    return GetServiceList(info.Address, info.Login, info.Password);
                }
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Return list of Services from WSDL
        /// </summary>
        /// <param name="wsdlAddress">External WSDL Address</param>
        /// <param name="user">Login</param>
        /// <param name="pwd">Password</param>
        /// <param name="wsdlDocument">WSDL Document</param>
        /// <param name="wsdlDocType">WSDL Document Type</param>
        /// <returns>List of Services</returns>
        [WebMethod(Description = "Get services from WSDL")]
        public List<String> GetServiceList(String wsdlAddress, String user, String pwd, String wsdlDocument = "", String wsdlDocType = "")
        {
            // Proxy failures, including the config URL refusal, are wrapped again in a new
            // UserInterfaceException carrying the same message.
            List<String> services = new List<String>();
            
            try
            {
                    var serviceNames = GetServiceProxy(wsdlAddress, user, pwd, wsdlDocument, wsdlDocType).GetServiceNames();
                    foreach (var item in serviceNames)
                    {
                        services.Add(item);
                    }

                // The names are sorted with the default string comparer before being returned.
                services.Sort();
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }

            return services;
        }

        /// <summary>
        /// Return list of Methods from WSDL by Common Service ID
        /// </summary>
        /// <param name="serviceId">ID of Common Service</param>
        /// <param name="serviceName">Service name</param>
        /// <returns>List of Methods</returns>
        [WebMethod(Description = "Get service's methods from WSDL by Common Service ID")]
        public List<String> GetMethodListById(String serviceId, String serviceName)
        {
            try
            {
                var info = IntegrationController.getCommonServiceInfoById(serviceId, this.SessionContext, true);
                if (info.Type.Equals("Local"))
                {
                    var cri = IntegrationController.getCommonRepositoryByName(this.SessionContext, info.Name);
                    return GetMethodList(info.Address, info.Login, info.Password, serviceName, cri.Content, cri.ContentType);
                }
                else
                {
                    return GetMethodList(info.Address, info.Login, info.Password, serviceName);
                }
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Return list of Methods from WSDL
        /// </summary>
        /// <param name="wsdlAddress">External WSDL Address</param>
        /// <param name="user">Login</param>
        /// <param name="pwd">Password</param>
        /// <param name="serviceName">Service name</param>
        /// <param name="wsdlDocument">WSDL Document</param>
        /// <param name="wsdlDocType">WSDL Document Type</param>
        /// <returns>List of Methods</returns>
        [WebMethod(Description = "Get service's methods from WSDL")]
        public List<String> GetMethodList(String wsdlAddress, String user, String pwd, String serviceName, String wsdlDocument = "", String wsdlDocType = "")
        {
            List<String> methods = new List<String>();

            try
            {
                // Only method names are kept, so overloads such as Get(int) and Get(string) both
                // add Get.
                var methodNames = GetServiceProxy(wsdlAddress, user, pwd, wsdlDocument, wsdlDocType).EnumerateServiceMethods(serviceName);
                foreach (MethodInfo item in methodNames)
                {
                    methods.Add(item.Name);
                }

                methods.Sort();
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }

            return methods;
        }

        /// <summary>
        /// Return method's parameters info in the form of Json tree panel data format by Common Service ID. For use with WSDL method.
        /// </summary>
        /// <param name="serviceId">ID of Common Service</param>
        /// <param name="serviceName">Service name</param>
        /// <param name="methodName">Method name</param>
        /// <param name="isInternal">whether service is internal</param>
        /// <returns>JSON tree panel data of parameters</returns>
        [WebMethod(Description = "Get service's method's parameters info as JSON tree panel data format by Common Service ID")]
        public String GetMethodParamsInfoAsJsonTreeById(String serviceId, String serviceName, String methodName, bool isInternal)
        {
            try
            {
                var info = IntegrationController.getCommonServiceInfoById(serviceId, this.SessionContext, true);
                if (info.Type.Equals("Local"))
                {
                    var cri = IntegrationController.getCommonRepositoryByName(this.SessionContext, info.Name);
                    return GetMethodParamsInfoAsJsonTree(info.Address, info.Login, info.Password, serviceName, methodName, isInternal, cri.Content, cri.ContentType);
                }
                else
                {
                    return GetMethodParamsInfoAsJsonTree(info.Address, info.Login, info.Password, serviceName, methodName, isInternal);
                }
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Return method's parameters info in the form of Json tree panel data format. For use with WSDL method.
        /// </summary>
        /// <param name="wsdlAddress">External WSDL Address</param>
        /// <param name="user">Login</param>
        /// <param name="pwd">Password</param>
        /// <param name="serviceName">Service name</param>
        /// <param name="methodName">Method name</param>
        /// <param name="isInternal">whether service is internal</param>
        /// <param name="wsdlDocument">WSDL Document</param>
        /// <param name="wsdlDocType">WSDL Document Type</param>
        /// <returns>JSON tree panel data of parameters</returns>
        [WebMethod(Description = "Get service's method's parameters info as JSON tree panel data format")]
        public String GetMethodParamsInfoAsJsonTree(String wsdlAddress, String user, String pwd, String serviceName, String methodName, bool isInternal, String wsdlDocument = "", String wsdlDocType = "")
        {
            try
            {
                var proxy = GetServiceProxy(wsdlAddress, user, pwd, wsdlDocument, wsdlDocType);
                // The proxy first resolves the named service's type, then the method's parameter
                // description. isInternal is passed only to the JSON tree formatter.
                return WebServiceJsonReadWriteBase.GetMethodParamsInfoAsJsonTree(proxy.GetMethodParamsInfo(proxy.GetAssemblyInstance(serviceName), methodName), isInternal);
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }
        }
        
        /// <summary>
        /// Return method's return info in the form of Json tree panel data format by Common Service ID. For use with WSDL method.
        /// </summary>
        /// <param name="serviceId">Common Service ID</param>
        /// <param name="serviceName">Service name</param>
        /// <param name="methodName">Method name</param>
        /// <returns>JSON tree panel data of return object</returns>
        [WebMethod(Description = "Get service's method's return info as JSON tree panel data format by Common Service ID")]
        public String GetMethodReturnInfoAsJsonTreeById(String serviceId, String serviceName, String methodName)
        {
            try
            {
                var info = IntegrationController.getCommonServiceInfoById(serviceId, this.SessionContext, true);
                if (info.Type.Equals("Local"))
                {
                    var cri = IntegrationController.getCommonRepositoryByName(this.SessionContext, info.Name);
                    return GetMethodReturnInfoAsJsonTree(info.Address, info.Login, info.Password, serviceName, methodName, cri.Content, cri.ContentType);
                }
                else
                {
                    return GetMethodReturnInfoAsJsonTree(info.Address, info.Login, info.Password, serviceName, methodName);
                }
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Return method's return info in the form of Json tree panel data format. For use with WSDL method.
        /// </summary>
        /// <param name="wsdlAddress">External WSDL Address</param>
        /// <param name="user">Login</param>
        /// <param name="pwd">Password</param>
        /// <param name="serviceName">Service name</param>
        /// <param name="methodName">Method name</param>
        /// <param name="wsdlDocument">WSDL Document</param>
        /// <param name="wsdlDocType">WSDL Document Type</param>
        /// <returns>JSON tree panel data of return object</returns>
        [WebMethod(Description = "Get service's method's return info as JSON tree panel data format")]
        public String GetMethodReturnInfoAsJsonTree(String wsdlAddress, String user, String pwd, String serviceName, String methodName, String wsdlDocument = "", String wsdlDocType = "")
        {
            try
            {
                // Unlike the parameter methods, the return info is looked up by service and method
                // name directly on the proxy.
                var returnInfo = GetServiceProxy(wsdlAddress, user, pwd, wsdlDocument, wsdlDocType).GetMethodReturnInfo(serviceName, methodName);
                return WebServiceJsonReadWriteBase.GetReturnTypeAsJsonTree(returnInfo);
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Return method's parameters values in the form of Json data format by Common Service ID. For use with WSDL method.
        /// </summary>
        /// <param name="serviceId">ID of Common Service</param>
        /// <param name="serviceName">Service name</param>
        /// <param name="methodName">Method name</param>
        /// <param name="isInternal">whether service is internal</param>
        /// <returns>JSON Data of parameters</returns>
        [WebMethod(Description = "Get service's method's parameters values by Common Service ID")]
        public String GetMethodParamsValuesById(String serviceId, String serviceName, String methodName, bool isInternal)
        {
            try
            {
                var info = IntegrationController.getCommonServiceInfoById(serviceId, this.SessionContext, true);
                if (info.Type.Equals("Local"))
                {
                    var cri = IntegrationController.getCommonRepositoryByName(this.SessionContext, info.Name);
                    return GetMethodParamsValues(info.Address, info.Login, info.Password, serviceName, methodName, isInternal, cri.Content, cri.ContentType);
                }
                else
                {
                    return GetMethodParamsValues(info.Address, info.Login, info.Password, serviceName, methodName, isInternal);
                }
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Return method's parameters values in the form of Json data format. For use with WSDL method.
        /// </summary>
        /// <param name="wsdlAddress">External WSDL Address</param>
        /// <param name="user">Login</param>
        /// <param name="pwd">Password</param>
        /// <param name="serviceName">Service name</param>
        /// <param name="methodName">Method name</param>
        /// <param name="isInternal">whether service is internal</param>
        /// <param name="wsdlDocument">WSDL Document</param>
        /// <param name="wsdlDocType">WSDL Document Type</param>
        /// <returns>JSON Data of parameters</returns>
        [WebMethod(Description = "Get service's method's parameters values")]
        public String GetMethodParamsValues(String wsdlAddress, String user, String pwd, String serviceName, String methodName, bool isInternal, String wsdlDocument = "", String wsdlDocType = "")
        {
            try
            {
                var proxy = GetServiceProxy(wsdlAddress, user, pwd, wsdlDocument, wsdlDocType);
                // Same lookup as the parameter tree, but formatted as a JSON object of parameter
                // values.
                return WebServiceJsonReadWriteBase.GetMethodParamsValues(proxy.GetMethodParamsInfo(proxy.GetAssemblyInstance(serviceName), methodName), isInternal);
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Return proxy by web service connection info
        /// </summary>
        /// <param name="wsdlAddress">External WSDL Address</param>
        /// <param name="user">Login</param>
        /// <param name="pwd">Password</param>
        /// <param name="wsdlDocument">WSDL Document</param>
        /// <param name="wsdlDocType">WSDL Document Type</param>
        /// <returns>Instance of web service proxy</returns>
        private IWebServiceProxyGenerator GetServiceProxy(string wsdlAddress, string user, string pwd, string wsdlDocument = "", string wsdlDocType = "")
        {
            // The config service URL check runs only for a non-empty address, so an inline
            // document with no address is not checked here.
            if (!string.IsNullOrEmpty(wsdlAddress) && SSRFHelper.IsConfigURL(wsdlAddress))
            {
                throw new UserInterfaceException(S._E("Config service url is not accessible."), S._S("Error"));
            }

            NetworkCredential networkAccessInfo = null;
            // Credentials are built only when both user and password are given; otherwise the
            // proxy is created without any.
            if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pwd))
            {
                networkAccessInfo = NetworkCredentialsHelper.CreateNetworkCredentials(user, pwd);
            }


            if (!string.IsNullOrEmpty(wsdlDocument))
            {
                BrideRa.Integration.DynamicWebService.ProxyGeneratorFactory.WebserviceType wsType = BrideRa.Integration.DynamicWebService.ProxyGeneratorFactory.WebserviceType.ASMX;
                if (!string.IsNullOrEmpty(wsdlDocType))
                {
                    // The type text is lowercased first, so both Service.SVC and WCF select WCF.
                    // Any other non-empty text keeps ASMX.
                    if (wsdlDocType.ToLowerInvariant().Equals("wcf") || wsdlDocType.ToLowerInvariant().EndsWith(".svc") )
                    {
                        wsType = BrideRa.Integration.DynamicWebService.ProxyGeneratorFactory.WebserviceType.WCF;
                    }
                    else
                    {
                        wsType = BrideRa.Integration.DynamicWebService.ProxyGeneratorFactory.WebserviceType.ASMX;
                    }
                }

                // With an inline document, the address is still passed along with the document.
                return ProxyGeneratorFactory.GetProxyGeneratorType(wsdlAddress, null, wsdlDocument, wsType
                    ,
                    networkAccessInfo, BindingType.Builder);
            }

            // Without a document, the WSDL is read from the address itself.
            return BrideRa.Integration.DynamicWebService.ProxyGeneratorFactory.GetProxyGeneratorType(wsdlAddress,
                networkAccessInfo, BindingType.Builder);
        }

        /// <summary>
        /// Validate internal web service by Common Service Id. Internal web service are hosted in this web app and
        /// need to provide credential to access
        /// </summary>
        /// <param name="serviceId"></param>
        /// <returns>error message</returns>
        [WebMethod(Description = "Validate internal web service by Common Service ID")]
        public string ValidateInternalWebServiceById(string serviceId)
        {

            try
            {
                // The connection name passed on is empty, so when the stored service has no
                // password the fallback lookup below searches by an empty name. UseGlobal comes
                // from the stored service.
                var info = IntegrationController.getCommonServiceInfoById(serviceId, this.SessionContext, true);
                return ValidateInternalWebServiceCommon(string.Empty, info.Address, info.Login, info.Password, info.UseGlobal);
            }
            catch (Exception ex)
            {
                throw new UserInterfaceException(S._E(ex.Message), S._S("Error"));
            }
        }

        /// <summary>
        /// Validate internal web service. Internal web service are hosted in this web app and
        /// need to provide credential to access
        /// </summary>
        /// <param name="connectionName">connection name</param>
        /// <param name="wsUrl">Web service URL</param>
        /// <param name="user">User Account ID</param>
        /// <param name="pwd">User account password</param>
        /// <returns>error message</returns>
        [WebMethod(Description = "Validate internal web service - original")]
        public string ValidateInternalWebService(string connectionName, string wsUrl, string user, string pwd)
        {
            // Calls without a useGlobal flag always resolve user and password through global
            // constants.
            return ValidateInternalWebServiceCommon(connectionName, wsUrl, user, pwd, true);
        }

        /// <summary>
        /// Validate internal web service. Internal web service are hosted in this web app and
        /// need to provide credential to access
        /// </summary>
        /// <param name="connectionName">connection name</param>
        /// <param name="wsUrl">Web service URL</param>
        /// <param name="user">User Account ID</param>
        /// <param name="pwd">User account password</param>
        /// <param name="useGlobal">whether using global constant</param>
        /// <returns>error message</returns>
        [WebMethod(Description = "Validate internal web service - common")]
        public string ValidateInternalWebServiceCommon(string connectionName, string wsUrl, string user,
                                                        string pwd, bool useGlobal)
        {
            //make sure url is valid and accessible
            if (string.IsNullOrEmpty(wsUrl))
                return "Web Service URL is required.";

            // Returns Success for external URLs and Success.Internal for accepted internal ones.
            // Every other return is an error message. A URL recognised as the config service is
            // refused before any parsing.
            if (SSRFHelper.IsConfigURL(wsUrl))
            {
                return "Config service url is not accessible.";
            }

            var isInternalUrl = false;


            // An "internal connection" looks like this: http://localhost:85/services/ServiceTrackerGeneratedIncidentService.asmx
            // also:                                    http://localhost:85/ServiceAPI/ServiceTrackerGeneratedIncidentService.asmx

            var pos = wsUrl.IndexOf("//", StringComparison.InvariantCulture);
            if (pos > -1)
            {
                pos = pos + 2;
                var posColon = wsUrl.IndexOf(":", pos, StringComparison.InvariantCulture);
                string serverName;
                
                if (posColon == -1) //don't see a colon, which means no port number, look for slash
                {
                    var posSlash = wsUrl.IndexOf("/", pos, StringComparison.InvariantCulture);
                    if (posSlash == -1)  //no port and no slash, parse as is
                    {
                        serverName = wsUrl.Substring(pos);
                    }
                    else //there's a slash, so parse it out
                    {
                        serverName = wsUrl.Substring(pos, posSlash - pos);
                    }
                }
                else //have a colon so there is a port number, parse that out
                {
                    serverName = wsUrl.Substring(pos, posColon - pos);
                }

                //get server as configured on this environment
                var serversConfigured = ServiceFactory.GetService<IConfigServiceAPI>().GetServers();
                // The host is compared case-insensitively with this environment's configured
                // server names.
                if (serversConfigured.Any(item => item.ToLower() == serverName.ToLower()))
                {
                    isInternalUrl = true;
                }
                else
                {
                    //get actual host entry as known to DNS for incoming server name
                    var hostEntry = Dns.GetHostEntry(serverName);
                    //this check is fully qualified host name so we have to check both qualified and non-qualified names
                    if (serversConfigured.Any(item => item.ToLower() == hostEntry.HostName.ToLower()))
                    {
                        isInternalUrl = true;
                    }
                    else
                    {
                        //this check is for when our environments are misconfigured and localhost refers to a real IP address
                        var addressList = hostEntry.AddressList;
                        foreach (var ip in addressList)
                        {
                            // Resolved IP addresses must equal a configured server entry exactly
                            // as text.
                            if (!string.IsNullOrEmpty(ip.ToString()) && serversConfigured.Any(item => item == ip.ToString()))
                            {
                                isInternalUrl = true;
                                break;
                            }
                        }
                    }
                }
            }

            // The list of accepted internal services is comma-separated and not trimmed, so in a,
            // b the second entry starts with a space. An unset setting falls back to one built-in
            // path.
            var internalWebServiceList = ConfigurationManager.AppSettings["ValidateInternalWebServiceList"];
            if (string.IsNullOrEmpty(internalWebServiceList))
            {
                internalWebServiceList = "/ServiceAPI/OBTATECIntegration.asmx"; 
            }
            var internalWebServiceValues = internalWebServiceList.Split(',');
            // localhost does not always match when incoming request is from load balancer. need to check again
            if (!isInternalUrl)
            {
                // A URL containing any listed path anywhere, ignoring case, counts as internal
                // even when its host did not match.
                for (int i = 0; i < internalWebServiceValues.Length; i++)
                {
                    if (wsUrl.IndexOf(internalWebServiceValues[i], StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        isInternalUrl = true;
                        break;
                    }
                }
            }

            var ValidateInternalWebService = ConfigurationManager.AppSettings["ValidateInternalWebService"];
            // Only the exact text false turns off credential validation, and then the result only
            // reports whether the URL is internal.
            if (!string.IsNullOrEmpty(ValidateInternalWebService) && ValidateInternalWebService.Equals("false"))
            {
                if (isInternalUrl)
                {
                    return "Success.Internal";
                }
                return "Success";
            }

            if (isInternalUrl)
            {
                var notSpecialService = true;
                // Internal URLs must contain a listed service path, otherwise they are refused. A
                // URL marked internal by the list loop above always passes this step.
                for (int i = 0; i < internalWebServiceValues.Length; i++)
                {
                    // check ValidateInternalWebService for special service check
                    if (wsUrl.IndexOf(internalWebServiceValues[i], StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        notSpecialService = false;
                        break;
                    }
                }
                if (notSpecialService)
                {
                    // means it's not special service
                    return "Internal Web Service is not accessible.";
                }

                //because it's hosted locally require user and password
                if (string.IsNullOrEmpty(user))
                    return "User is required for Internal Web Service.";

                // An empty password is replaced with the stored password of the common service
                // named by connectionName.
                if (string.IsNullOrEmpty(pwd))
                    //we get the password from the connectionName value
                    pwd = IntegrationController.getCommonServiceInfoByName(connectionName, this.SessionContext).Password;

                //we need to validate credentials here
                if (useGlobal)
                {
                    // User and password are each used as a global constant name and replaced only
                    // when the constant exists.
                    var userGC = GlobalConstants.getGlobalConstantByName(user, SessionContext, false);
                    if (userGC != null)
                        user = userGC.Value;

                    var pwdGC = GlobalConstants.getGlobalConstantByName(pwd, SessionContext, false);
                    if (pwdGC != null)
                        pwd = pwdGC.Value;
                }

                // Credentials are checked against the current session's tenant; any status other
                // than Authenticated is reported as denied.
                var authenticationResult =
                    AuthenticationUtilities.AuthenticateUserInternal(user, pwd,
                                                                        SessionContext.ApplicationID());

                if (authenticationResult.AuthenticationStatus != AuthenticationStatus.Authenticated)
                    return "Access to Internal Web Service is denied. Please check user, password and URL.";

                return "Success.Internal";
            }

            return "Success";
        }
        #endregion
    }
}
