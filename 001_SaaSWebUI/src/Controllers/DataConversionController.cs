/*
 * Runs a background HTML encode, decode or sanitize pass over one field of every record in a
 * business object's table, and publishes its progress to a cache entry keyed by a generated
 * conversion id. ConvertFieldData parses the method, returns the id at once and does the work on a
 * thread-pool task. Callers then poll CheckFieldDataConversion with that id. Before converting,
 * the task adds the table to a per-tenant JSON list kept in a default user option, and refuses to
 * start if the table is already listed. Continuations remove the table again on success or on a
 * failure other than that refusal, and a per-tenant lock guards each read-modify-write of the
 * list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DataLayer;
using DataLayer.Html;
using DataLayer.Security.SecurityHistory;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.Cache.InMemory.Configuration;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Exceptions;
using SaaS.Shared;
using SaaS.WebUI.ServiceAPI;
using ServiceManager.Logging;
using SubSystemID = ServiceManager.Logging.SubSystemID;

namespace SaaS.WebUI.Controllers
{
    #region Nested declarations

    internal partial class DataConversionController
    {
        /// <summary>
        /// Part of the cache key. The setter and the getter of conversion state must both build the
        /// key the same way.
        /// </summary>
        private const string DATA_CONVERSION_SUFFIX = "DataConversion";
        /// <summary>
        /// Name of the default user option whose value is a JSON array of the table refs with a
        /// conversion in progress for the tenant.
        /// </summary>
        private const string DATA_CONVERSION_OPTIONNAME = "$DataConversion$";
        /// <summary>
        /// Parsed case-insensitively from the caller's string in ConvertFieldData, so "htmlencode"
        /// selects HtmlEncode.
        /// </summary>
        private enum DataConversionMethod : byte
        {
            HtmlEncode,
            HtmlDecode,
            HtmlSanitize
        }

        /// <summary>
        /// Thrown when the table is already in the in-progress list. The fault continuation checks
        /// for this type so that it keeps the list entry owned by the running conversion.
        /// </summary>
        [Serializable]
        private sealed class ConcurrentDataConversionException : ExceptionBase
        {
            public ConcurrentDataConversionException()
            {
            }

            public ConcurrentDataConversionException(ExceptionMessage message)
                : base(message)
            {
            }

            public ConcurrentDataConversionException(ExceptionMessage message, Exception innerException)
                : base(message, innerException)
            {
            }

            public ConcurrentDataConversionException(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }
        }
        #endregion

        /// <summary>
        /// Holds one lock object per application ID, created on first use by GetOrAdd and shared by
        /// every conversion of that tenant for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Returns the latest cached state for the id. When nothing is cached yet, it returns a
        /// Pending entry at 0% with no ConversionId, which is also cached.
        /// </summary>
        public static DataConversionConfig CheckFieldDataConversion(string conversionId, ISessionContext sessionContext)
        {
            if (conversionId == null)
            {
                throw new ArgumentNullException(nameof(conversionId));
            }

            var dataChecklist = GetDataConversionCacheItem(conversionId, sessionContext);
            _logger.LogInfo(SubSystemID.SERVICE_API, LoggingContext.FromSessionContext(sessionContext), new Exception($"The Data Conversion is done for {dataChecklist.Progress}%."));

            return dataChecklist;
        }



        /// <summary>
        /// Null checks and the Enum.Parse of convMethod run synchronously, so a null or unknown
        /// method name throws to the caller before any task starts. Everything after that is
        /// reported only through the cache entry under the returned id.
        /// </summary>
        public static String ConvertFieldData(string tableRef, string fieldName, string convMethod, ISessionContext sessionContext)
        {
            if (tableRef == null)
            {
                throw new ArgumentNullException(nameof(tableRef));
            }

            if (fieldName == null)
            {
                throw new ArgumentNullException(nameof(fieldName));
            }

            var logContext = LoggingContext.FromSessionContext(sessionContext);
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            var conversionId = PrepareConversionConfigCacheItemSuffix();
            var conversionMethod = (DataConversionMethod)Enum.Parse(typeof(DataConversionMethod), convMethod, true);

            var task = Task.Run(() =>
            {
                _logger.LogInfo(SubSystemID.SERVICE_API, logContext, new Exception($"The Data Conversion for field \"{fieldName}\" of business object \"{tableMeta.TableName}\" is started."));
                // Throws if this table is already being converted. That faults the task, so the
                // Pending entry below is never written and the fault continuation records Failed
                // instead.
                BlockConcurrentDataConversionIfAny(tableRef, sessionContext);
                SetDataConversionCacheItem(DataConversionState.Pending, 0, 0, conversionId, sessionContext);

                var convertedItemsCount = AsyncConvertFieldData(tableMeta, fieldName, conversionMethod, conversionId, sessionContext);
                return convertedItemsCount;
            });

            // Runs only after a fault-free completion: it sets 100% and the total row count, then
            // frees the table for new conversions.
            task.ContinueWith(t =>
            {
                _logger.LogInfo(SubSystemID.SERVICE_API, logContext, new Exception($"The Data Conversion for field \"{fieldName}\" of business object \"{tableMeta.TableName}\" if finished."));
                SetDataConversionCacheItem(DataConversionState.Finished, 100, t.Result, conversionId, sessionContext);
                RemoveBusinessObjectFromDataConversionsList(tableRef, sessionContext);
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            task.ContinueWith(t =>
            {
                // Stays true only if every inner exception is a ConcurrentDataConversionException.
                // In that case this task never added the table to the list, so the entry belongs
                // to the conversion still running and must stay.
                var concurrentDataConversion = true;
                var conversionConfig = new DataConversionConfig
                {
                    ConversionId = conversionId,
                    State = DataConversionState.Failed,
                    Progress = 0,
                    ConvertedItemsCount = 0,
                    Errors = new List<string>()
                };

                // Handle visits each inner exception and copies its message into Errors. Returning
                // true marks them all handled, so nothing is rethrown from the continuation.
                t.Exception.Handle(ex =>
                {
                    _logger.LogError(SubSystemID.SERVICE_API, logContext, ex, $"The Data Conversion is failed: {ex.Message}");
                    conversionConfig.Errors.Add(ex.Message);
                    if ((ex is ConcurrentDataConversionException) == false)
                    {
                        concurrentDataConversion = false;
                    }

                    return true;
                });

                SetDataConversionCacheItem(conversionConfig, conversionId, sessionContext);
                if (concurrentDataConversion == false)
                {
                    RemoveBusinessObjectFromDataConversionsList(tableRef, sessionContext);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

            // May be returned before the task writes anything. A poll made that early gets the
            // default Pending entry.
            return conversionId;
        }

        private static int AsyncConvertFieldData(ITableMetaData tableMeta, String fieldName, DataConversionMethod convMethod, string conversionId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var data = GetConversionFieldData(tableMeta, fieldName, connection);
                var dataInd = 0;

                foreach (var dataItem in data)
                {
                    UpdateFieldData(tableMeta, fieldName, dataItem.Key, dataItem.Value, convMethod, connection);
                    // Progress counts the rows finished before this one. With 4 rows it reports 0,
                    // 25, 50 and 75 while the count reports 1 to 4, and the success continuation
                    // later sets 100.
                    SetDataConversionCacheItem(DataConversionState.Processing, dataInd * 100 / (double)data.Count, dataInd + 1, conversionId, sessionContext);
                    dataInd++;
                }

                // The total includes rows that UpdateFieldData left unchanged.
                return data.Count;
            }
        }

        /// <summary>
        /// Materializes the key and the field value of every record before any update, so the count
        /// is known for progress. Both values are cast to string.
        /// </summary>
        private static IList<KeyValuePair<String, String>> GetConversionFieldData(ITableMetaData tableMeta, String fieldName, IConnection connection)
        {
            var query = new Query
            {
                Connection = connection
            };

            query.AddTable(new QuerySyntax.Table(tableMeta.TableName));
            query.AddField(tableMeta.PrimaryKeyFieldRef);
            query.AddField(fieldName);

            return (from record in query select new KeyValuePair<String, String>((String)record.tf[tableMeta.PrimaryKeyFieldRef], (String)record.tf[fieldName])).ToList();
        }

        private static void UpdateFieldData(ITableMetaData tableMeta, String fieldName, String recId, String fieldValue, DataConversionMethod convMethod, IConnection connection)
        {
            // Each branch writes only when the value passes its check, so a value already in the
            // target form causes no database call.
            switch (convMethod)
            {
                case DataConversionMethod.HtmlEncode:
                    if (HtmlHelper.IsHtmlText(fieldValue))
                    {
                        UpdateFieldDataInternal(tableMeta, fieldName, recId, HtmlHelper.EncodeHtml(fieldValue), connection);
                    }

                    break;
                case DataConversionMethod.HtmlDecode:
                    if (HtmlHelper.IsHtmlEncodedText(fieldValue))
                    {
                        UpdateFieldDataInternal(tableMeta, fieldName, recId, HtmlHelper.DecodeHtml(fieldValue), connection);
                    }

                    break;
                case DataConversionMethod.HtmlSanitize:
                    if (HtmlHelper.IsHtmlText(fieldValue))
                    {
                        UpdateFieldDataInternal(tableMeta, fieldName, recId, HtmlHelper.Sanitize(fieldValue), connection);
                    }

                    break;
                default:
                    // Reached for a parsed value outside the three members, such as a numeric
                    // string like "7", which Enum.Parse accepts.
                    throw new InvalidEnumArgumentException("Unexpected convertion method.");
            }
        }

        private static String PrepareConversionConfigCacheItemSuffix()
        {
            return Guid.NewGuid().ToString("N").ToUpper();
        }

        /// <summary>
        /// Progress is rounded half away from zero, so 12.5 becomes 13 and 37.4 becomes 37.
        /// </summary>
        private static void SetDataConversionCacheItem(DataConversionState state, double progress, int convertedItemsCount, string conversionId, ISessionContext sessionContext)
        {
            // Each write replaces the whole record, so fields not set here, such as Errors, come
            // back empty.
            SetDataConversionCacheItem(new DataConversionConfig
            {
                ConversionId = conversionId,
                State = state,
                Progress = (int)Math.Round(progress, MidpointRounding.AwayFromZero),
                ConvertedItemsCount = convertedItemsCount
            }, conversionId, sessionContext);
        }

        private static void SetDataConversionCacheItem(DataConversionConfig conversionConfig, string conversionId, ISessionContext sessionContext)
        {
            // Combines the session item type, the tenant's application ID, the suffix and the
            // conversion id, the same parts GetDataConversionCacheItem uses.
            var cacheKey = new HeatCacheKey(HeatCacheItemType.Session, sessionContext.ApplicationID(), DATA_CONVERSION_SUFFIX, conversionId).ToString();
            HeatCacheController.Cache.Delete(new[] { cacheKey });
            ICacheConfiguration cacheConfiguration = new InMemoryCacheConfiguration
            {
                Expiration = DateTime.Now.AddYears(1) - DateTime.Now
            };

            HeatCacheController.Cache.Insert(cacheKey, conversionConfig, cacheConfiguration);
        }

        private static DataConversionConfig GetDataConversionCacheItem(string conversionId, ISessionContext sessionContext)
        {
            var cacheKey = new HeatCacheKey(HeatCacheItemType.Session, sessionContext.ApplicationID(), DATA_CONVERSION_SUFFIX, conversionId).ToString();
            
            // Get synchronization object for tenant
            _tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(), k => { return new Object(); });

            var dataChecklist = HeatCacheController.Cache.GetValue<DataConversionConfig>(cacheKey);
            if (dataChecklist == null)
            {
                var defDataConversionConfig = new DataConversionConfig
                {
                    State = DataConversionState.Pending,
                    Progress = 0
                };

                // Cached with the default configuration, not the one-year expiration the setter
                // uses. The task's next write replaces it.
                HeatCacheController.Cache.Insert(cacheKey, defDataConversionConfig, new DefaultCacheConfiguration());
                return defDataConversionConfig;
            }

            return dataChecklist;
        }

        /// <summary>
        /// Under the tenant lock, the list is read, tableRef is checked ordinally ignoring case,
        /// and the list is saved with tableRef appended.
        /// </summary>
        private static void BlockConcurrentDataConversionIfAny(string tableRef, ISessionContext sessionContext)
        {
            lock (_tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(), k => new Object()))
            using (var connection = new Connection(sessionContext))
            {
                var dataConversionsList = GetDataConversionsList(connection).ToList();
                if (dataConversionsList.Any(c => string.Equals(c, tableRef, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ConcurrentDataConversionException(S._E("The concurrent Data Conversion cannot be run for business object {0}.", new object[] { tableRef }));
                }

                dataConversionsList.Add(tableRef);
                SetDataConversionsList(dataConversionsList, connection);
            }
        }

        /// <summary>
        /// Under the same lock, removes the first matching entry and saves the list back even when
        /// nothing was removed.
        /// </summary>
        private static void RemoveBusinessObjectFromDataConversionsList(string tableRef, ISessionContext sessionContext)
        {
            lock (_tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(), k => new Object()))
            using (var connection = new Connection(sessionContext))
            {
                var dataConversionsList = GetDataConversionsList(connection).ToList();
                if (dataConversionsList.Any())
                {
                    dataConversionsList.Remove(tableRef);
                }

                SetDataConversionsList(dataConversionsList, connection);
            }
        }

        /// <summary>
        /// An unset or empty option yields an empty sequence. Any other value is parsed as a JSON
        /// array of strings.
        /// </summary>
        private static IEnumerable<string> GetDataConversionsList(IConnection connection)
        {
            var optValue = UserOptionController.GetDefaultOption(connection, DATA_CONVERSION_OPTIONNAME, string.Empty);
            if (string.IsNullOrEmpty(optValue) == false)
            {
                var serializer = new JavaScriptSerializer();
                return serializer.Deserialize<IEnumerable<string>>(optValue);
            }

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Overwrites the whole option, for example with ["TableA","TableB"], or with [] once the
        /// list is empty.
        /// </summary>
        private static void SetDataConversionsList(IEnumerable<string> conversionsList, IConnection connection)
        {
            var serializer = new JavaScriptSerializer();
            var serializedOptionValue = serializer.Serialize(conversionsList);

            UserOptionController.SaveDefaultOption(DATA_CONVERSION_OPTIONNAME, serializedOptionValue, connection);
        }
    }
}
