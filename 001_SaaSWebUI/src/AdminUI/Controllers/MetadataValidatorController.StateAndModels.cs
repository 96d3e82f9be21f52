/*
 * Holds controller-wide state and the data shapes used by the validator. Lock objects are kept per
 * tenant in a static concurrent dictionary. The name of the auto-fix currently running is kept in
 * a shared cache under a key built from the application ID, so every request for that tenant can
 * see it. A static map assigns each supported message type a batch mode. The remaining classes
 * carry log rows, per-object fix errors, run summaries and auto-fix categories between the data
 * layer and the callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using DataLayer;
using HEAT.Cache;
using SaaS.Exceptions;
using meta = MetaDataDefinition.Revisions.R1;

using System.Data.Common;
using Newtonsoft.Json;
using ServiceManager.GridData;
using JsonReadWrite;


namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class MetadataValidatorController
    {    
        /// <summary>
        /// Each controller instance creates its own log accessor, and the fix methods write their
        /// progress and errors through it.
        /// </summary>
        private ServiceManager.Logging.LogAccess _logAccess = new ServiceManager.Logging.LogAccess();

        #region Sync Objects

        /// <summary>
        /// Static, so all controller instances and requests share the same lock objects; entries
        /// are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();
        private readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

        #endregion

        /// <summary>
        /// Maps each supported validation message type to its batch mode; lookups for any other
        /// message type find no entry.
        /// </summary>
        private static readonly Dictionary<MessageEnum, BatchModeEnum> supportedMessageTypes = new Dictionary<MessageEnum, BatchModeEnum>{
                        {MessageEnum.U150264, BatchModeEnum.Locking} ,{MessageEnum.U150265, BatchModeEnum.Locking} ,{MessageEnum.U150140, BatchModeEnum.Locking}, {MessageEnum.U150106, BatchModeEnum.Locking},
                        {MessageEnum.U150119, BatchModeEnum.Locking}, {MessageEnum.U150252, BatchModeEnum.Locking} , {MessageEnum.U150253, BatchModeEnum.Locking}, {MessageEnum.U150115, BatchModeEnum.Locking},
                        {MessageEnum.U150116, BatchModeEnum.Locking}, {MessageEnum.U150117, BatchModeEnum.Locking}, {MessageEnum.U150111, BatchModeEnum.Locking},{MessageEnum.U150126, BatchModeEnum.CreateOnly},
                        {MessageEnum.U150254, BatchModeEnum.CreateOnly}, {MessageEnum.U150127, BatchModeEnum.CreateOnly},{MessageEnum.U150141, BatchModeEnum.CreateOnly},{MessageEnum.U150129, BatchModeEnum.CreateOnly},
                        {MessageEnum.U150257, BatchModeEnum.CreateOnly},{MessageEnum.U150142, BatchModeEnum.CreateOnly},{MessageEnum.U150131, BatchModeEnum.CreateOnly},{MessageEnum.U150134, BatchModeEnum.CreateOnly},
                        {MessageEnum.U150146, BatchModeEnum.AlwaysWrite}, {MessageEnum.U150385, BatchModeEnum.AlwaysWrite} };

        public MetadataValidatorController()
        {
        }

        /// <summary>
        /// Reads all auto-fix categories; ToList runs the query before the connection is disposed.
        /// Each category's AutoFixes stays the empty list set by its constructor.
        /// </summary>
        private static IEnumerable<AutoFixCategory> GetAutoFixCategories(ISessionContext sessionContext)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                Query query = new Query();
                query.Connection = connection;
                query.AddTable("Bradalin_MetadataValidation_AutoFixCategory");
                query.AddFields("Name", 
                                "DisplayName", 
                                "Description");

                return query.Select(r => new AutoFixCategory
                {
                    Name = r.tf["Name"].FetchString(),
                    DisplayName = r.tf["DisplayName"].FetchString(),
                    Description = r.tf["Description"].FetchString()
                }).ToList();
            }
        }

        /// <summary>
        /// Returns one lock object per suffix and tenant; e.g. suffix "Run" with application ID
        /// "A1" uses the key "Validator.Run.A1". GetOrAdd makes concurrent callers receive the same
        /// stored instance.
        /// </summary>
        private object GetSyncObject(string suffix, ISessionContext session)
        {
            string key = string.Format("Validator.{0}.{1}", suffix, session.ApplicationID());
            return tenantSyncObject.GetOrAdd(key, k => new object());
        }

        /// <summary>
        /// Looks up the running auto-fix name stored under this tenant's cache key.
        /// </summary>
        private static string GetRunningAutofix(ISessionContext sessionContext)
        {
            string cacheObject = new HeatCacheKey(HeatCacheItemType.SessionItem, sessionContext.ApplicationID(), RUNNING_AUTOFIX).ToString();
            return HeatCacheController.Cache.GetValue<string>(cacheObject);
        }

        /// <summary>
        /// Stores the running auto-fix name under the tenant's key and replaces any earlier value.
        /// It also ensures a lock object exists under the bare application ID, a key distinct from
        /// those GetSyncObject builds.
        /// </summary>
        private static void SetRunningAutofixCache(string autoFixName, ISessionContext sessionContext)
        {
            string cacheObject = new HeatCacheKey(HeatCacheItemType.SessionItem, sessionContext.ApplicationID(), RUNNING_AUTOFIX).ToString();
            tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(), k => new object());
            HeatCacheController.Cache.Insert(cacheObject, autoFixName);
        }

        /// <summary>
        /// Deletes the tenant's entry, so GetRunningAutofix no longer finds the stored name.
        /// </summary>
        private static void ClearRunningAutofixCache(ISessionContext sessionContext)
        {
            string cacheObject = new HeatCacheKey(HeatCacheItemType.SessionItem, sessionContext.ApplicationID(), RUNNING_AUTOFIX).ToString();
            HeatCacheController.Cache.Delete(new List<string> { cacheObject });
        }
    }

    /// <summary>
    /// The private serialization constructor lets the runtime rebuild this exception when it is
    /// deserialized.
    /// </summary>
    [Serializable]
    public class MetadataValidationException : ExceptionBase
    {
        public MetadataValidationException() { }
        public MetadataValidationException(SaaS.Shared.ExceptionMessage message) : base(message) { }
        public MetadataValidationException(SaaS.Shared.ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        private MetadataValidationException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// One validator log row; every value, including the enum columns, is kept as the string
    /// GetMetadataRunLog read.
    /// </summary>
    public class ValidatorData
    {
        public string BatchLinkRecId;
        public string TableRef;
        public string TableName;
        public string TableIdValue;
        public string JsonIdValue;
        public string BatchMode;
        public string MetadataType;
        public string MetadataSubType;
        public string MessageType;
        public string Message;
    }

    /// <summary>
    /// One failure reported by a fix. ObjectName holds the table ref, and Name holds the field,
    /// index or constraint name, or is empty for table-level errors.
    /// </summary>
    public sealed class ErrorElement
    {
        public string ObjectName;
        public string Name;
        public string Error;
        public ErrorElement(string objectName, string name, string error)
        {
            ObjectName = objectName;
            Name = name;
            Error = error;
        }
    }

    public class MetadataValidatorRunStatus
    {
        public string Message;
        public string Status;
    }

    public class ValidatorRun
    {
        public string BatchId { get; set; }
        public DateTime LastRunDate { get; set; }
        public string Status { get; set; }
        public string Progress { get; set; }
        public string FixStatus { get; set; }
        public DateTime LastFixRunDate { get; set; }
    }

    public class AutoFixCategory
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public IEnumerable<AutoFix> AutoFixes { get; set; }

        public AutoFixCategory()
        {
            // Starts as an empty list so callers can enumerate it without a null check.
            AutoFixes = new List<AutoFix>();
        }
    }

    public class AutoFix
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string LastRunDate { get; set; }
        public string Category { get; set; }
        public bool Running { get; set; }
    }
}
