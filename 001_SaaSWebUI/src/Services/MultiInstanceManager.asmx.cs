/*
 * Lets a caller sign in with an API key, then read and copy one tenant's metadata and table data
 * and manage tenant provisioning and caches. Login or LoginWithTenant authorizes the key and
 * selects the admin role. Most later operations first run AssertAuthAndClearAllPools, which clears
 * the SQL connection pools, rebuilds the request's session context from the session cookie and
 * checks session and admin rights. GetTenantMetadata returns metadata as gzip-compressed UTF-8 XML
 * inside a TenantMetadataCompressed, which ApplyTenantMetadata unpacks and applies as a patch.
 * ApplyTenantTransactionalData refills the listed tables from a named source database using
 * three-part names.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using DataLayer;
using DataLayer.Security;
using HEAT.Cache;
using HEAT.Cache.Contract;
using HEAT.ServiceHelpers.Security;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.MetadataServices;
using ServiceManager.Logging;
using SaaS.WebUI.Context;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Staging;
using ServiceManager.Service.Common;
using CentralConfig.Contract;
using SessionContext = SaaS.WebUI.SessionContext;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Methods marked [WebMethod] are exposed as SOAP operations; the overload taking an ASP.NET
    /// Core HttpContext passes it to the AppWebService base.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class MultiInstanceManager : AppWebService
    {
        /// <summary>
        /// Most operations log an entry line prefixed "+" and an exit line prefixed "-" to the
        /// SystemLog context through this logger.
        /// </summary>
        private readonly LogAccess logAccess = new LogAccess();
        public MultiInstanceManager()
        {
        }
        public MultiInstanceManager(Microsoft.AspNetCore.Http.HttpContext httpContext)
            : base(httpContext)
        {
        }
            
     
        [WebMethod]
        public void Login(string user, string key)
        {
            // The key is replaced by "***" so the secret never reaches the log.
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), string.Format("+MultiInstanceManager::Login({0}, {1})", user, "***"));

            // Only emptiness of user is checked here; the API key alone decides authorization
            // below.
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentException("Name is empty.");
            }
            SqlConnection.ClearAllPools();
            // When the key is not authorized, no role is selected and this method raises nothing
            // itself.
            if (SessionController.AuthorizeAPIKey(key, HttpContext.Current, ContextConverter.Convert(SendCookies), AppPath).Authorized)
            {
                // A connection on the freshly authorized session is needed to look up the admin
                // role, which then becomes the session's active role.
                using (Connection conn = new Connection(SessionContext))
                {
                    SessionController.SelectRole(SecurityAdministration.GetAdminRole(conn), SessionContext, HttpContext.Current);
                }
            }
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::Login");

        }

        [WebMethod]
        public void LoginWithTenant(string user, string key, string tenant, string role)
        {
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), string.Format("+MultiInstanceManager::LoginWithTenant({0}, {1}, {2}, {3}", user, "***", tenant, role));

            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentException("Name is empty.");
            }
            SqlConnection.ClearAllPools();
            // Same flow as Login, but the tenant and role are passed to authorization; the
            // argument between them is left null.
            if (SessionController.AuthorizeAPIKey(key, HttpContext.Current, ContextConverter.Convert(SendCookies), AppPath, tenant, null, role).Authorized)
            {
                using (Connection conn = new Connection(SessionContext))
                {
                    SessionController.SelectRole(SecurityAdministration.GetAdminRole(conn), SessionContext, HttpContext.Current);
                }
            }
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::LoginWithTenant");
        }

        [WebMethod]
        public void Logout()
        {
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::Logout");

            // Any exception during cleanup is swallowed, so Logout always reaches its exit log and
            // returns normally.
            try
            {
                SqlConnection.ClearAllPools();
                // Removes the server-side session record for the current tenant and session before
                // the outgoing cookies are cleared.
                SessionInfo.CleanUpSessionRecord(SessionContext.ApplicationID(), SessionContext.SessionId());
                SendCookies.Clear();
            }
            catch (Exception)
            {
            }

            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::Logout");

        }


        [WebMethod]
        [XmlInclude(typeof(ProfileEmployeeBriefBusinessObject))]//put to make  possible return BusinessObjects as [BriefBosinessObject]
        public List<BriefBusinessObject> GetTenantBusinessObjects()
        {
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::GetTenantBusinessObjects");
            try
            {
                // Authorization and session restore must precede the read, since the query runs
                // against SessionContext.
                AssertAuthAndClearAllPools();
                // ToList materializes the sequence inside the try, so query errors are logged here
                // and rethrown.
                var objects = AppDesignCtrl.GetBriefBusinessObjects(SessionContext).ToList();
                logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::GetTenantBusinessObjects");
                return objects;

            }
            catch (Exception exc)
            {
                logAccess.LogError(SubSystemID.Metadata, new LoggingContext("SystemLog"), exc, "GetTenantBusinessObjects data error.");
                throw;
            }

        }

        [WebMethod]
        public List<MinValidationList> GetMinValidationList()
        {
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::GetMinValidationList");
            try
            {
                AssertAuthAndClearAllPools();
                var validationList = AppDesignCtrl.GetMinValidationLists(SessionContext).ToList();
                logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::GetMinValidationList");
                return validationList;

            }
            catch (Exception exc)
            {
                logAccess.LogError(SubSystemID.Metadata, new LoggingContext("SystemLog"), exc, "GetMinValidationList data error.");
                throw;
            }

        }

        [WebMethod]
        public List<MinBusinessObject> GetMinBusinessObjects()
        {
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::GetMinBusinessObjects");
            try
            {
                AssertAuthAndClearAllPools();
                var objects = AppDesignCtrl.GetMinBusinessObjects(SessionContext).ToList();
                logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::GetMinBusinessObjects");
                return objects;

            }
            catch (Exception exc)
            {
                logAccess.LogError(SubSystemID.Metadata, new LoggingContext("SystemLog"), exc, "GetMinBusinessObjects data error.");
                throw;
            }

        }

        [WebMethod]
        public List<string> GetPureValidationTables()
        {
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::GetPureValidationTables");
            try
            {
                AssertAuthAndClearAllPools();

                // Unlike its sibling reads, this returns directly and writes no exit log line.
                return DefinitionsUpdateManager.PureValidationTableRefs(SessionContext).ToList();

            }
            catch (Exception exc)
            {
                logAccess.LogError(SubSystemID.Metadata, new LoggingContext("SystemLog"), exc, "GetPureValidationTables data error.");
                throw;
            }

        }


        [WebMethod]
        public void ApplyTenantTransactionalData(List<BriefBusinessObject> objects, string fromDbName)
        {
            logAccess.LogInfo("Metadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::ApplyTenantTransactionalData");
            // Every table in the session's database is affected below, so admin rights are checked
            // first.
            AssertAuthAndClearAllPools();
            using (Connection conn = new Connection(SessionContext))
            {
                var disableAllpCmd = conn.CreateCommand();
                // sp_msforeachtable substitutes each table name for "?", turning off foreign key
                // and check constraint enforcement so rows can be inserted in any table order.
                disableAllpCmd.CommandText = "sp_msforeachtable \"ALTER TABLE ? NOCHECK CONSTRAINT all\"";
                var disableAllTrgCmd = conn.CreateCommand();
                // Triggers are disabled too, so copied rows do not fire insert logic on the
                // target.
                disableAllTrgCmd.CommandText = "sp_msforeachtable \"ALTER TABLE ? DISABLE TRIGGER  all\"";

                try
                {
                disableAllpCmd.ExecuteNonQuery();
                disableAllTrgCmd.ExecuteNonQuery();

                // The first object that fails is logged and rethrown, which stops the loop; tables
                // copied before it keep their new rows.
                foreach (var businessObject in objects)
                {
                    try
                    {
                        CopyObjectData(businessObject, conn, fromDbName);
                    }
                    catch (Exception dbEx)
                    {
                        logAccess.LogError(SubSystemID.Metadata, new LoggingContext("SystemLog"), dbEx, "Error in ApplyTenantTransactionalData");
                        throw;
                    }
                }
                }
                finally
                {

                var enableAllPcmd = conn.CreateCommand();
                enableAllPcmd.CommandText = "sp_msforeachtable \"ALTER TABLE ? CHECK CONSTRAINT all\"";
                var enableAllTrgCmd = conn.CreateCommand();
                enableAllTrgCmd.CommandText = "sp_msforeachtable \"ALTER TABLE ? ENABLE TRIGGER  all\"";
                enableAllPcmd.ExecuteNonQuery();
                enableAllTrgCmd.ExecuteNonQuery();
                }
            }
            logAccess.LogInfo("ApplyTenantTransactionalData", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::ApplyTenantTransactionalData");

        }

        /// <summary>
        /// Wire format for metadata moving between GetTenantMetadata and ApplyTenantMetadata: gzip
        /// bytes of UTF-8 XML plus the uncompressed byte count, with data and operation flags
        /// passed to the patch request.
        /// </summary>
        public class TenantMetadataCompressed
        {
            public byte[] CompressedMetadata { get; set; }
            public int TotalLength { get; set; }

            public HashSet<string> DataFlags { get; set; }
            public string OpFlag { get; set; }
        }

        [WebMethod]
        public TenantMetadataCompressed GetTenantMetadata(HashSet<string> dataFlags)
        {
            logAccess.LogInfo("GetTenantMetadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::GetTenantMetadata");
            AssertAuthAndClearAllPools();
            // The request carries the caller's data flags; the returned flags set is always empty
            // and OpFlag stays null.
            MetadataResponse metadataResponse = GetTenantMetadataInternal(dataFlags);
            TenantMetadataCompressed result = new TenantMetadataCompressed()
            {
                DataFlags = new HashSet<string>()
            };
            // With no metadata, CompressedMetadata stays null and TotalLength stays 0.
            if (metadataResponse.Metadata != null)
            {
                using (var memStream = new MemoryStream())
                {
                    using (var xmlTextWriter = new XmlTextWriter(memStream, System.Text.Encoding.UTF8))
                    {
                        metadataResponse.Metadata.WriteTo(xmlTextWriter);
                        xmlTextWriter.Flush();
                        // Records the uncompressed length after Flush, so the count includes all
                        // written XML; ApplyTenantMetadata uses it as a buffer size hint.
                        result.TotalLength = (int)memStream.Length;
                        using (var compressedStream = new MemoryStream())
                        {
                            using (var gZipStream = new System.IO.Compression.GZipStream(compressedStream, System.IO.Compression.CompressionMode.Compress))
                            {
                                // GetBuffer returns the stream's internal array, which can be
                                // longer than the data, so only the first TotalLength bytes are
                                // compressed.
                                gZipStream.Write(memStream.GetBuffer(), 0, result.TotalLength);
                                // Closing the gzip stream writes the final block and footer;
                                // reading compressedStream before this would yield an incomplete
                                // archive.
                                gZipStream.Close();
                                result.CompressedMetadata = compressedStream.ToArray();
                            }
                        }
                    }
                }
            }
            // Checked after compression, so an error message fails the call even when metadata was
            // produced.
            if (!string.IsNullOrEmpty(metadataResponse.ErrorMessage))
            {
                throw new Exception(metadataResponse.ErrorMessage);
            }
            logAccess.LogInfo("GetTenantMetadata", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::GetTenantMetadata");
            return result;

        }




        /// <summary>
        /// SOAP-friendly summary of a metadata patch: errors and warnings as returned, Completed
        /// when the patch status is OK, Applied as reported by the patch.
        /// </summary>
        public class PatchResult
        {
            public string[] Errors { get; set; }
            public string[] Warnings { get; set; }
            public bool Completed { get; set; }
            public bool Applied { get; set; }
        }


        [WebMethod]
        public MultiInstanceManager.PatchResult ApplyTenantMetadata(MultiInstanceManager.TenantMetadataCompressed metadataCompressed)
        {
            logAccess.LogInfo("ApplyTenantMetaData", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::ApplyTenantMetadata");
            AssertAuthAndClearAllPools();
            AssertAuthAndClearAllPools();
            XElement metadata;

            // TotalLength only presets capacity; the stream grows if the decompressed data is
            // larger. A null CompressedMetadata throws when its Length is read.
            using (var memStream = new MemoryStream(metadataCompressed.TotalLength))
            {
                using (var compressedStream = new MemoryStream(metadataCompressed.CompressedMetadata, 0, metadataCompressed.CompressedMetadata.Length))
                {
                    using (var gzipStream = new System.IO.Compression.GZipStream(compressedStream, System.IO.Compression.CompressionMode.Decompress))
                    {
                        // Decompresses in 100 KB chunks until Read returns 0, the end of the gzip
                        // data.
                        byte[] bytes = new byte[100 * 1024];
                        int readLength = 0;
                        while ((readLength = gzipStream.Read(bytes, 0, bytes.Length)) > 0)
                        {
                            memStream.Write(bytes, 0, readLength);
                        }

                    }
                }
                // Rewinds after writing so the XML reader starts at the first byte.
                memStream.Seek(0, System.IO.SeekOrigin.Begin);
                using (XmlTextReader xmlTextReader = new XmlTextReader(memStream))
                {
                    // DTDs are refused and no resolver is set, so the XML cannot pull in external
                    // entities or documents.
                    xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                    xmlTextReader.XmlResolver = null;
                    metadata = XElement.Load(xmlTextReader);
                }
            }
            MetadataManager metadataManager = new MetadataManager(); ;
            // The patch is applied without a database backup, in the caller's session identified
            // by its session key.
            PatchRequest patchRequest = new PatchRequest()
            {
                BackupDatabase = false,
                Patch = metadata,
                DataFlags = metadataCompressed.DataFlags,
                OpFlag = metadataCompressed.OpFlag,
                SessionCookie = SessionContext.SessionKey()
            };
            var patchResponse = metadataManager.ApplyPatch(patchRequest);
            MultiInstanceManager.PatchResult result = new MultiInstanceManager.PatchResult
            {
                Errors = patchResponse.Errors,
                Warnings = patchResponse.Warnings,
                Completed = patchResponse.Status == HttpAuthStatus.OK,
                Applied = patchResponse.Applied
            };
            logAccess.LogInfo("ApplyTenantMetaData", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::ApplyTenantMetadata");
            return result;


        }
        /// <summary>
        /// Builds a compact metadata request for the current session and the given data flags; its
        /// ErrorMessage is checked by the caller.
        /// </summary>
        private MetadataResponse GetTenantMetadataInternal(HashSet<string> dataFlags)
        {
            MetadataManager metadataManager = new MetadataManager();
            MetadataRequest metadataRequest = new MetadataRequest()
            {
                SessionCookie = SessionContext.SessionKey(),
                DataFlags = dataFlags,
                ToCompact = true
            };
            return metadataManager.GetMetadataWithInvoke(metadataRequest);
        }

        [WebMethod]
        public void ProvisionTenant(string tenantId, bool overrideExistingReports)
        {
            logAccess.LogInfo("ProvisionTenant", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::ProvisionTenant");
            AssertAuthAndClearAllPools();
            // Provisioning is handed to the configuration service obtained from ServiceFactory;
            // overrideExistingReports is passed through unchanged.
            ServiceFactory.GetService<IConfigServiceAPI>().ProvisionTenant(tenantId, overrideExistingReports);
            logAccess.LogInfo("ProvisionTenant", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::ProvisionTenant");

        }


        [WebMethod]
        public void DeProvisionTenant(string tenantId)
        {
            logAccess.LogInfo("DeProvisionTenant", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::DeProvisionTenant");
            AssertAuthAndClearAllPools();
            ServiceFactory.GetService<IConfigServiceAPI>().DeProvisionTenant(tenantId);
            logAccess.LogInfo("DeProvisionTenant", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::DeProvisionTenant");
        }

        [WebMethod]
        public void ClearTenantConfigurationCache(string tenantId)
        {
            logAccess.LogInfo("ClearTenantConfigurationCache", SubSystemID.Metadata, new LoggingContext("SystemLog"), "+MultiInstanceManager::ClearTenantConfigurationCache");
            AssertAuthAndClearAllPools();
            // Removes the tenant's configuration entry from the shared cache before resetting the
            // metadata caches.
            var key = SecurityController.GetTenantCofigCacheKey(tenantId);
            HeatCacheController.Cache.Delete(new[] { key });
            // Resets are issued for two item types, None and CanonicalMetadata, each marked as
            // Deleted.
            Meta.Readonly.ResetCache(tenantId, SessionContext, HeatCacheItemType.None, CacheUpdateKind.Deleted);
            Meta.Readonly.ResetCache(tenantId, SessionContext, HeatCacheItemType.CanonicalMetadata, CacheUpdateKind.Deleted);
            logAccess.LogInfo("ClearTenantConfigurationCache", SubSystemID.Metadata, new LoggingContext("SystemLog"), "-MultiInstanceManager::ClearTenantConfigurationCache");

        }

        /// <summary>
        /// Truncates one target table and refills it with all rows of the same table in the source
        /// database; column order must match, since insert uses select * without a column list.
        /// </summary>
        private void CopyObjectData(BriefBusinessObject businessObject, IConnection connection, string fromDbName)
        {
            AssertAuthAndClearAllPools();

            try
            {
                // Copies only when nothing follows the first "#" in the id: "Incident#" copies
                // table Incident, "Incident#Sub" is skipped. An id with no "#" yields the whole
                // id, so only an empty id passes then.
                if (string.IsNullOrEmpty(businessObject.id.Substring(businessObject.id.IndexOf("#", StringComparison.InvariantCulture) + 1)))
                {
                    // "#" is removed and each "]" doubled, as T-SQL bracket quoting requires,
                    // before the names go into the bracketed identifiers below.
                    var tableName = businessObject.id.Replace("#", string.Empty).Replace("]", "]]");
                    var sourceDbName = fromDbName?.Replace("]", "]]");

                    var delCmd = connection.CreateCommand();
                    // Truncate empties the table before the insert, so repeated runs do not
                    // duplicate rows.
                    delCmd.CommandText = $"truncate table [dbo].[{tableName}]";
                    delCmd.ExecuteNonQuery();

                    var insertCmd = connection.CreateCommand();
                    insertCmd.CommandText =
                        $"insert into [dbo].[{tableName}] select * from [{
                            sourceDbName}].[dbo].[{tableName}]";

                    insertCmd.ExecuteNonQuery();
                }
            }
            catch (Exception exc)
            {
                logAccess.LogError(SubSystemID.Metadata, new LoggingContext("SystemLog"), exc, "Copy tenant object data error.");
                throw;
            }
        }

        private void AssertAuthAndClearAllPools()
        {
            SqlConnection.ClearAllPools();
            // Prefers the SID cookie on the incoming request and falls back to the cookie queued
            // in SendCookies.
            DataLayer.HttpCookie cookie = SecurityHelper.GetSidCookie(ContextConverter.Convert(System.Web.HttpContext.Current)) ?? CookieController.GetCookie(ContextConverter.Convert(SendCookies), ContextConst.SidCookie);
            if (cookie == null)
            {
                // Reached when no SID cookie exists at all; the session check runs again after the
                // restore attempt below.
                SessionAssert(500);
            }
            // A session key is parsed only from a cookie that was found.
            SessionKey sessionKey = cookie != null ? SessionKey.Parse(cookie.Value) : null;
            if (sessionKey != null)
            {
                // When a session exists for the parsed tenant and session id, it becomes the
                // session context for this request, so the asserts below see it.
                SessionInfo session = SessionInfo.Get(sessionKey.TenantID, sessionKey.SessionID);
                if (session != null)
                {
                    SecurityController.SetSessionContextForRequest(HttpContext.Current, session, true);
                }
            }
            // Session validity is checked before admin rights.
            this.SessionAssert(500);
            this.AdminRightsAssert();
        }

    }
}
